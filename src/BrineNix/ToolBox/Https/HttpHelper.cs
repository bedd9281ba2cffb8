/*
 * Sends HTTP GET requests and form-encoded POST requests. On the synchronous path, GetHttpResponse
 * and PostHttpResponse hand off to EchoHttpResponse. It builds a configured HttpWebRequest through
 * CreateWebRequest, writes the form body for POST and returns the raw HttpWebResponse. The
 * asynchronous Post builds a fresh HttpClient on each call and returns the response body as a
 * string. Both paths send the same x-request-from header and fall back to the same default user
 * agent.
 */
namespace BrineNix.ToolBox.Https
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading.Tasks;

    #endregion

    public class HttpHelper
    {
        #region
        private static readonly string RequestFrom = "HttpAgent/1.1.0.$(ProjectRevision)";
        private static int SingletonLock = 0;
        private static string DefaultUserAgent = "HttpAgent/1.1.0.$(ProjectRevision)";
        /// <summary>
        /// Timeout is in milliseconds, and null keeps the request's default. The caller owns the
        /// returned response and must dispose it.
        /// </summary>
        public static HttpWebResponse GetHttpResponse(string url, int? timeout, string userAgent, CookieCollection cookies)
        {
            return EchoHttpResponse(url, RequestMethod.GET, null, timeout, userAgent, Encoding.UTF8, cookies);
        }
        /// <summary>
        /// Parameters are sent as a UTF-8 form body. Null or empty parameters still send a POST,
        /// with a zero-length body.
        /// </summary>
        public static HttpWebResponse PostHttpResponse(string url, int? timeout, IDictionary<string, string> parameters, string userAgent, CookieCollection cookies)
        {
            return EchoHttpResponse(url, RequestMethod.POST, parameters, timeout, userAgent, Encoding.UTF8, cookies);
        }
        private static HttpWebResponse EchoHttpResponse(string url, RequestMethod method, IDictionary<string, string> parameters, int? timeout, string userAgent,
            Encoding requestEncoding, CookieCollection cookies)
        {
            // An empty or null url is rejected before any request object or global callback is set
            // up.
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception("Throw new Exception at `HttpHelper.EchoHttpResponse()`.");
            }
            var request = CreateWebRequest(url, timeout, userAgent, requestEncoding, cookies);
            if (method == RequestMethod.POST)
            {
                request.Method = RequestMethod.POST.ToString();
                request.ContentType = "application/x-www-form-urlencoded";
                // Zero is set first so that a POST with no parameters still declares an empty
                // body.
                request.ContentLength = 0;
                if (parameters != null && parameters.Count > 0)
                {
                    // ContentLength must be the byte count, not the character count. For example,
                    // "é" is one character but two UTF-8 bytes.
                    var formDataBytes = requestEncoding.GetBytes(ToFormUrlEncodedContent(parameters));
                    request.ContentLength = formDataBytes.Length;
                    // The body has to be written and the stream closed before GetResponse, which
                    // completes the request.
                    var requestStream = request.GetRequestStream();
                    requestStream.Write(formDataBytes, 0, formDataBytes.Length);
                    requestStream.Close();
                }
            }
            else
            {
                request.Method = RequestMethod.GET.ToString();
            }
            // GetResponse throws WebException for error status codes, so the fallback here only
            // covers a response of some other type.
            return request.GetResponse() as HttpWebResponse
                   ?? throw new Exception("Throw new Exception at `HttpHelper.EchoHttpResponse()`.");
        }
        private static HttpWebRequest CreateWebRequest(string url, int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // This assigns a static callback, so it applies to every ServicePointManager-based
            // request in the process, not only this one.
            ServicePointManager.ServerCertificateValidationCallback = CheckValidationResult;
            var request = WebRequest.Create(url) as HttpWebRequest;
            if (null == request)
            {
                throw new Exception("Throw new Exception at `HttpHelper.CreateWebRequest()`.");
            }
            request.AutomaticDecompression = DecompressionMethods.GZip;
            // With this off, the POST body is sent without waiting for a 100 Continue reply.
            request.ServicePoint.Expect100Continue = false;
            request.ServicePoint.UseNagleAlgorithm = true;
            request.ServicePoint.MaxIdleTime = 60000;
            request.ServicePoint.ConnectionLimit = 256000;
            // These repeat the settings above, and the later values take effect, so the idle time
            // ends at 64000 ms.
            request.ServicePoint.UseNagleAlgorithm = true;
            request.ServicePoint.MaxIdleTime = 64000;
            request.ServicePoint.ConnectionLimit = 256000;
            request.KeepAlive = true;
            // CacheIfAvailable lets a cached response be served instead of contacting the server.
            request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.CacheIfAvailable);
            request.MaximumResponseHeadersLength = 256000;
            request.MaximumAutomaticRedirections = 256000;
            request.Headers.Add("x-request-from", RequestFrom);
            request.UserAgent = userAgent ?? DefaultUserAgent;
            // The current process identity's credentials are sent if the server asks for
            // authentication.
            request.UseDefaultCredentials = true;
            if (null != timeout)
            {
                request.Timeout = timeout.Value;
            }
            if (null != cookies)
            {
                // A container is created only when cookies are passed.
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(cookies);
            }
            return request;
        }
        /// <summary>
        /// Accepts a server certificate only when no SSL policy error is reported.
        /// </summary>
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Joins pairs in dictionary order. For example, {a:"1 2", b:"x&amp;y"} gives
        /// "a=1+2&amp;b=x%26y", because WebUtility.UrlEncode turns spaces into '+'.
        /// </summary>
        private static string ToFormUrlEncodedContent(IDictionary<string, string> parameters)
        {
            var buffer = new StringBuilder();
            if (parameters != null && parameters.Count > 0)
            {
                var i = 0;
                foreach (var item in parameters)
                {
                    // The separator goes before every pair except the first, so there is no
                    // trailing '&'.
                    if (i > 0)
                        buffer.Append("&");
                    buffer.AppendFormat("{0}={1}",
                        System.Net.WebUtility.UrlEncode(item.Key),
                        System.Net.WebUtility.UrlEncode(item.Value));
                    i++;
                }
            }
            return buffer.ToString();
        }
        #endregion

        #region

        /// <summary>
        ///     Send an HTTP POST request.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="timeout">The timeout.</param>
        /// <param name="userAgent">The user agent.</param>
        /// <param name="requestEncoding">The request encoding.</param>
        /// <param name="cookies">The cookies.</param>
        /// <returns>A task with the string value of the response.</returns>
        public static async Task<string> Post(string url, IDictionary<string, string> parameters,
            int? timeout, string userAgent, Encoding requestEncoding, CookieCollection cookies)
        {
            // The handler is disposed along with the client when the using block ends, so no
            // connection state carries over between calls.
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip,
                MaxAutomaticRedirections = 256000,
                UseDefaultCredentials = true
            };
            if (null != cookies)
            {
                handler.CookieContainer.Add(cookies);
            }
            using (var client = new HttpClient(handler))
            {
                client.BaseAddress = new Uri(url);
                if (null != timeout)
                {
                    client.Timeout = TimeSpan.FromMilliseconds(timeout.Value);
                }
                client.DefaultRequestHeaders.Add(@"x-request-from", RequestFrom);
                // TryAddWithoutValidation accepts user agent strings that would fail header
                // parsing.
                client.DefaultRequestHeaders.TryAddWithoutValidation(@"User-Agent", userAgent ?? DefaultUserAgent);
                var formContent = new FormUrlEncodedContent(parameters);
                // The full url is passed again, so BaseAddress has no effect on the target. The
                // body is read whatever the status code is, so error responses also come back as
                // strings.
                var response = await client.PostAsync(url, formContent);
                return await response.Content.ReadAsStringAsync();
            }
        }

        #endregion
    }
}
