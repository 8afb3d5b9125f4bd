using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using TorneDex;
using Xunit;

namespace AllaLia.Tests
{
    /// <summary>The sign-in listener's request handling, over a real loopback socket.</summary>
    public class ListenerTests
    {
        private static string Read(string request, out string pathAndQuery)
        {
            // Port 0 lets the system pick a free port, so no fixed port can clash with another
            // listener.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TcpClient browser = new TcpClient())
                {
                    browser.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    // The request is written before the accept. The connection already sits in the
                    // backlog and the bytes wait in the socket buffer, so one thread does both
                    // ends without blocking.
                    byte[] bytes = Encoding.UTF8.GetBytes(request);
                    browser.GetStream().Write(bytes, 0, bytes.Length);
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        // The second slot receives the out parameter. Reflection writes it back
                        // into this array, which is why it is read from args[1] afterwards.
                        object[] args = { client.GetStream(), null };
                        string payload = (string)typeof(MainForm).GetMethod("ReadHttpPayload", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
                        pathAndQuery = (string)args[1];
                        return payload;
                    }
                }
            }
            finally
            {
                // Runs even when the reflected call throws, so the port is always released.
                listener.Stop();
            }
        }

        /// <summary>
        /// Cases: a GET yields its query, or "" with no query. A POST body is cut at
        /// Content-Length: 19 bytes ends on the "%", left undecoded, and the header name is
        /// lowercase. A POST without a body yields its query.
        /// </summary>
        [Theory]
        [InlineData("GET /auth-callback?state=ab&cancelled=1 HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n", "/auth-callback?state=ab&cancelled=1", "state=ab&cancelled=1")]
        [InlineData("GET /favicon.ico HTTP/1.1\r\n\r\n", "/favicon.ico", "")]
        [InlineData("POST /auth-callback HTTP/1.1\r\ncontent-length: 19\r\n\r\nstate=ab&idToken=t%2Bextra", "/auth-callback", "state=ab&idToken=t%")]
        [InlineData("POST /auth-callback?state=q HTTP/1.1\r\n\r\n", "/auth-callback?state=q", "state=q")]
        public void ReadsThePathAndTheFields(string request, string path, string payload)
        {
            string pathAndQuery;
            Assert.Equal(payload, Read(request, out pathAndQuery));
            Assert.Equal(path, pathAndQuery);
        }

        [Fact]
        public void ParsesFormFieldsAndEscapesJson()
        {
            // Empty pairs and a key without "=" are dropped, the later "a" wins, "+" becomes a
            // space and %21 becomes "!".
            Dictionary<string, string> fields = (Dictionary<string, string>)Run.Call(typeof(MainForm), "ParseFormEncoded", "a=1&&b=x+y%21&flag&a=2");
            Assert.Equal(new Dictionary<string, string> { { "a", "2" }, { "b", "x y!" } }, fields);

            // Wrapped in an array so the params slot gets one null argument rather than a null
            // array. Null comes back as the bare JSON literal.
            Assert.Equal("null", Run.Call(typeof(MainForm), "EscapeJsonString", new object[] { null }));
            // Quote, backslash, CR, LF and tab are escaped, while the non-ASCII letter passes
            // through as is.
            Assert.Equal("\"a\\\"b\\\\c\\r\\n\\t\u00e9\"", Run.Call(typeof(MainForm), "EscapeJsonString", "a\"b\\c\r\n\t\u00e9"));
        }

        [Theory]
        [InlineData(false, "SIGNED IN", "#4ade80")]
        [InlineData(true, "CANCELLED", "#f87171")]
        public void CallbackPageSaysHowSignInEnded(bool cancelled, string badge, string color)
        {
            // Title and message are HTML-encoded into the page.
            string html = (string)Run.Call(typeof(MainForm), "BuildBrowserCallbackHtml", cancelled, "<b>Title</b>", "Back & forth");
            Assert.Contains(badge, html);
            Assert.Contains("color:" + color, html);
            Assert.Contains("<h1>&lt;b&gt;Title&lt;/b&gt;</h1>", html);
            Assert.Contains("<p>Back &amp; forth</p>", html);
            Assert.Contains("href='allalia://focus'", html);
        }
    }
}
