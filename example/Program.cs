/*
 * Sends a GET to the URL in the first argument, or a POST form when name=value arguments follow,
 * with a 10-second timeout, and prints the status code and body. When there is a form, it is
 * posted a second time through the asynchronous helper and that result is printed too.
 */
namespace BrineNix.ToolBox.Example
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using BrineNix.ToolBox.Https;

    #endregion

    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = args[0];
            var parameters = new Dictionary<string, string>();
            for (var i = 1; i < args.Length; i++)
            {
                // The split limit of 2 keeps any later '=' in the value, so "a=b=c" gives key a
                // and value "b=c". An argument with no '=' gets an empty value, and a repeated key
                // keeps its last value.
                var pair = args[i].Split('=', 2);
                parameters[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }
            using (var response = 0 == parameters.Count
                       ? HttpHelper.GetHttpResponse(url, 10000, null, null)
                       : HttpHelper.PostHttpResponse(url, 10000, parameters, null, null))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Console.WriteLine((int)response.StatusCode);
                Console.WriteLine(reader.ReadToEnd());
            }
            if (0 != parameters.Count)
            {
                Console.WriteLine(HttpHelper.Post(url, parameters, 10000, null, Encoding.UTF8, null).Result);
            }
        }
    }
}
