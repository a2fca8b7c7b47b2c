/*
 * Runs CCUtil's HTTP calls against OneReply, a one-shot server on a loopback port that the system
 * picks. The constructor starts listening and then starts a task that accepts one connection. The
 * task reads the headers up to the blank line, reads Content-Length characters of body, writes the
 * canned raw response, and returns the body. Body blocks until that task ends. One test checks
 * that a form-encoded XML setting survives the round trip, and the other checks that a 500 reply
 * with an error message becomes an IngenicoException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using TellaVex;
using Xunit;

namespace PanPad.Tests
{
    /// <summary>CCUtil's requests to the payment server, against a server that answers once.</summary>
    public class ServerTests
    {
        /// <summary>Takes one request, keeps its body and sends the given raw response.</summary>
        private sealed class OneReply : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port; the real port is read back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Task<string> body;
            public readonly string Url;

            public OneReply(string response)
            {
                listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                // The task starts in the constructor so that the listener is already accepting
                // before the test sends its request.
                body = Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        int length = 0;
                        string line;
                        while ((line = reader.ReadLine()) != "")
                        {
                            // Substring(15) cuts "Content-Length:", and int.Parse accepts the
                            // leading space, so "Content-Length: 42" gives 42; with no such header
                            // the length stays 0 and the body is empty.
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                length = int.Parse(line.Substring(15));
                        }
                        char[] chars = new char[length];
                        // The body is read through the same reader because its buffer may already
                        // hold body bytes past the headers; ASCII keeps one character per byte.
                        reader.ReadBlock(chars, 0, length);
                        byte[] reply = Encoding.ASCII.GetBytes(response);
                        stream.Write(reply, 0, reply.Length);
                        return new string(chars);
                    }
                });
            }

            public string Body
            {
                // Result waits for the task and rethrows any failure inside it wrapped in an
                // AggregateException.
                get { return body.Result; }
            }

            public void Dispose()
            {
                // Stopping the listener makes an accept that is still waiting fail inside the
                // task, which only shows if Body is read.
                listener.Stop();
            }
        }

        [Fact]
        public void PostsTheSettingsXmlIntact()
        {
            // The quote, %, &, = and + characters all carry meaning in form encoding, so the check
            // below passes only if each is escaped and decoded back.
            string prefs = "<prefs tip=\"10%\">A&B=C+D</prefs>";
            using (OneReply server = new OneReply("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nOK"))
            {
                // "OK" is the two-byte body of the canned response, as its Content-Length says.
                Assert.Equal("OK", CCUtil.SendPostRequest(server.Url, null, "POSServer", "REQ", prefs, "<perm/>", null, "AUTH", 5, null));
                // ParseQueryString decodes the captured body as application/x-www-form-urlencoded.
                Assert.Equal(prefs, HttpUtility.ParseQueryString(server.Body)["prefsXML"]);
            }
        }

        [Fact]
        public void ServerErrorWithoutACodeGivesItsMessage()
        {
            string error = "<error><message>Declined</message></error>";
            // ASCII makes error.Length equal to the byte count that Content-Length needs.
            using (OneReply server = new OneReply("HTTP/1.1 500 Error\r\nContent-Length: " + error.Length + "\r\nConnection: close\r\n\r\n" + error))
                Assert.Equal("Declined", Assert.Throws<IngenicoException>(() => CCUtil.DownloadBytes(null, server.Url, "AUTH")).Message);
        }
    }
}
