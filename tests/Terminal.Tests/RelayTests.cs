/*
 * Tests TerminalIntegration's HTTP and TCP relays against throwaway servers on the loopback
 * address. HttpRelay starts an HttpListener on a free port and serves exactly one request on a
 * background task while the relay call runs, then turns the outcome into a string. The TCP test
 * plays a pad that answers with a short wait chunk followed by a reply split in two. It then
 * checks a refused connection and a pad that hangs up right after the wait chunk.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QUAVONIX.Shell.Terminal;
using Xunit;

namespace Terminal.Tests
{
    public class RelayTests
    {
        private static int FreePort()
        {
            // Port 0 makes the system pick a free port. The listener is stopped at once so the
            // caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers one HTTP request with the method, content type and body it got, or with an
        /// empty body when asked for /empty.
        /// </summary>
        private static string HttpRelay(string path, string method, string data)
        {
            var prefix = $"http://127.0.0.1:{FreePort()}/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                var served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Echoing the method, content type and body lets the assertions see how the
                    // relay shaped the request. A request for /empty gets no bytes at all.
                    var reply = context.Request.Url.AbsolutePath == "/empty" ? "" : $"{context.Request.HttpMethod} {context.Request.ContentType} {body}";
                    var bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                var response = TerminalIntegration.SendHTTPRequestToPinPad(prefix + path, method, data);
                // The wait result is ignored. A relay call that never reached the server shows up
                // in the returned text instead.
                served.Wait(TimeSpan.FromSeconds(10));
                return response.IsSuccessful ? response.Response : "unsuccessful: " + response.ErrorMessage;
            }
        }

        [Fact]
        public void HttpRelayGetsAndPostsJson()
        {
            // A mixed-case method must go out upper-cased. With no data there is no content type
            // and no body, which leaves the two spaces.
            Assert.Equal("GET  ", HttpRelay("status", "Get", null));
            // Posted data must be sent as UTF-8 JSON.
            Assert.Equal("POST application/json; charset=utf-8 {\"amount\":1.5}", HttpRelay("pay", "post", "{\"amount\":1.5}"));
            // An empty reply body must count as a failure with an empty error message.
            Assert.Equal("unsuccessful: ", HttpRelay("empty", "GET", null));
        }

        [Fact]
        public void TcpRelayLeavesOutTheWaitChunk()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var request = new byte[100];
                    var count = stream.Read(request, 0, request.Length);
                    // The pad first sends the four-byte wait chunk. It then sends the real reply
                    // in two writes with pauses between them, so the relay must drop the chunk and
                    // keep reading until the reply is complete.
                    stream.Write(Encoding.ASCII.GetBytes("108\x04"), 0, 4);
                    Thread.Sleep(300);
                    // The reply comes in two pieces, a moment apart.
                    stream.Write(Encoding.ASCII.GetBytes("reply to "), 0, 9);
                    Thread.Sleep(200);
                    stream.Write(request, 0, count);
                    // The connection stays open a little longer before the pad closes it.
                    Thread.Sleep(300);
                }
            });

            var response = TerminalIntegration.SendToPinPad("127.0.0.1", port, "ping");
            received.Wait(TimeSpan.FromSeconds(10));
            listener.Stop();

            Assert.True(response.IsSuccessful);
            // The expected text shows the wait chunk removed and the two pieces joined.
            Assert.Equal("reply to ping", response.Response);

            // Nothing listens there now.
            Assert.False(TerminalIntegration.SendToPinPad("127.0.0.1", port, "ping").IsSuccessful);

            // A pad that sends only the wait chunk and hangs up ends the call with no reply.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                    client.GetStream().Write(Encoding.ASCII.GetBytes("108\x04"), 0, 4);
            });
            var call = Task.Run(() => TerminalIntegration.SendToPinPad("127.0.0.1", port, "ping"));
            // The call runs on its own task, so a relay that keeps waiting fails the test after 10
            // s instead of hanging it.
            Assert.True(call.Wait(TimeSpan.FromSeconds(10)), "the relay kept waiting");
            listener.Stop();
            Assert.False(call.Result.IsSuccessful);
        }
    }
}
