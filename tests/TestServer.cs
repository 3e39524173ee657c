/*
 * Serves fixed bytes for HTTP requests on a free local port until disposed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace QuaviNo.Tests
{
    /// <summary>
    /// A server on 127.0.0.1 for the tests: a request for a path in files gets that file, any
    /// other request gets the reply text.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly string URL;
        public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        public string reply = "";

        public TestServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            URL = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener.Prefixes.Add(URL + "/");
            listener.Start();
            // The loop runs unawaited for the server's whole lifetime.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Matching uses the path alone, so query strings are ignored.
                byte[] body = files.TryGetValue(context.Request.Url!.AbsolutePath, out byte[]? file)
                    ? file
                    : Encoding.UTF8.GetBytes(reply);
                // Setting the length before writing sends the body without chunked encoding.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
