/*
 * Integration tests for HttpHelper that run a real HttpListener on a free loopback port. Each test
 * starts a one-shot responder task before making its request, then awaits that task to inspect the
 * request the server actually received. Shared fixtures supply a form with its expected encoded
 * body and a session cookie.
 */
namespace BrineNix.ToolBox.Tests
{
    #region

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using BrineNix.ToolBox.Https;
    using Xunit;

    #endregion

    public class HttpHelperTests
    {
        #region

        /// <summary>
        /// Each value tests encoding: the space should become '+', ü its percent-encoded UTF-8
        /// bytes, and '&amp;' and '=' must be escaped so they do not split fields.
        /// </summary>
        private static readonly Dictionary<string, string> Form = new Dictionary<string, string>
        {
            { "name", "Ann Lee" },
            { "city", "Zürich" },
            { "note", "a&b=c" }
        };

        /// <summary>
        /// Fields appear in Form's enumeration order, so the assertions require the helper to emit
        /// them in that order.
        /// </summary>
        private const string EncodedForm = "name=Ann+Lee&city=Z%C3%BCrich&note=a%26b%3Dc";

        private static CookieCollection Cookies()
        {
            return new CookieCollection { new Cookie("session", "s42", "/", "127.0.0.1") };
        }

        private static HttpListener Start(out string url)
        {
            // Binding to port 0 lets the OS choose a free port. The probe is stopped before
            // HttpListener registers a prefix on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        /// <summary>
        /// Accepts exactly one request, reads its whole body, replies with the given text and an
        /// explicit content length, and returns the request together with its body.
        /// </summary>
        private static async Task<(HttpListenerRequest Request, string Body)> Answer(HttpListener listener, string reply)
        {
            var context = await listener.GetContextAsync();
            string body;
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                body = await reader.ReadToEndAsync();
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing completes the response, so the client can finish reading it.
            context.Response.Close();
            return (context.Request, body);
        }

        #endregion

        #region

        [Fact]
        public async Task GetHttpResponse_SendsGetWithUserAgentCookiesAndHeader()
        {
            using (var listener = Start(out var url))
            {
                // This task is awaited only after the request, so the listener is already waiting
                // while the synchronous call runs.
                var served = Answer(listener, "item 7");
                using (var response = HttpHelper.GetHttpResponse(url + "items?id=7", 5000, "Tester/2.0", Cookies()))
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    Assert.Equal("item 7", reader.ReadToEnd());
                }
                var (request, _) = await served;
                Assert.Equal("GET", request.HttpMethod);
                Assert.Equal("/items?id=7", request.Url.PathAndQuery);
                Assert.Equal("Tester/2.0", request.UserAgent);
                Assert.Equal("s42", request.Cookies["session"]?.Value);
                Assert.Equal("HttpAgent/1.1.0.$(ProjectRevision)", request.Headers["x-request-from"]);
            }
        }

        [Fact]
        public async Task PostHttpResponse_SendsUtf8UrlEncodedForm()
        {
            using (var listener = Start(out var url))
            {
                var served = Answer(listener, "saved");
                using (var response = HttpHelper.PostHttpResponse(url + "form", 5000, Form, "Tester/2.0", null))
                {
                    Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                }
                var (request, body) = await served;
                Assert.Equal("POST", request.HttpMethod);
                Assert.Equal("application/x-www-form-urlencoded", request.ContentType);
                Assert.Equal(EncodedForm, body);
            }
        }

        [Fact]
        public void GetHttpResponse_ErrorPaths()
        {
            // Both invalid URLs must raise a plain Exception whose message names the failing step:
            // EchoHttpResponse for an empty string and CreateWebRequest for a non-HTTP scheme.
            var empty = Assert.Throws<Exception>(() => HttpHelper.GetHttpResponse("", 5000, null, null));
            Assert.Contains("EchoHttpResponse", empty.Message);
            var notHttp = Assert.Throws<Exception>(() => HttpHelper.GetHttpResponse("file:///tmp/nothing", 5000, null, null));
            Assert.Contains("CreateWebRequest", notHttp.Message);
            using (var listener = Start(out var url))
            {
                // No responder is started, so the request is never answered, and the 300 ms
                // timeout must surface as a WebException with Timeout status.
                var silent = Assert.Throws<WebException>(() => HttpHelper.GetHttpResponse(url, 300, null, null));
                Assert.Equal(WebExceptionStatus.Timeout, silent.Status);
            }
        }

        [Fact]
        public async Task Post_SendsFormUserAgentAndCookies_ReturnsBody()
        {
            using (var listener = Start(out var url))
            {
                var served = Answer(listener, "async saved");
                Assert.Equal("async saved", await HttpHelper.Post(url + "async", Form, 5000, "Tester/3.0", Encoding.UTF8, Cookies()));
                var (request, body) = await served;
                Assert.Equal("POST", request.HttpMethod);
                Assert.Equal(EncodedForm, body);
                Assert.Equal("Tester/3.0", request.UserAgent);
                Assert.Equal("s42", request.Cookies["session"]?.Value);
                // A second responder reuses the same listener. Passing null for timeout, user
                // agent and cookies checks that the call still returns the body without them.
                served = Answer(listener, "no timeout");
                Assert.Equal("no timeout", await HttpHelper.Post(url, Form, null, null, Encoding.UTF8, null));
            }
        }

        #endregion
    }
}
