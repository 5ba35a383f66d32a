using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Answers the first request on 127.0.0.1 with one status and body, sent in the chunks given,
    /// each flushed on its own, so a test can give a client any answer a service might; keeps the
    /// request's body.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public StubServer(int status, params string[] chunks)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            _listener.Prefixes.Add(Address + "/");
            _listener.Start();
            // A thread of its own, so that each chunk is sent while the editor loop waits for it.
            new Thread(() =>
            {
                try
                {
                    var context = _listener.GetContext();
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Request = reader.ReadToEnd();
                    var response = context.Response;
                    response.StatusCode = status;
                    response.SendChunked = true;
                    foreach (var chunk in chunks)
                    {
                        var bytes = Encoding.UTF8.GetBytes(chunk);
                        response.OutputStream.Write(bytes);
                        response.OutputStream.Flush();
                        Thread.Sleep(30);
                    }

                    response.Close();
                }
                catch (HttpListenerException)
                {
                    // The client stopped the request, as it does once it has failed, or none came.
                }
            }) { IsBackground = true }.Start();
        }

        public string Address { get; }
        public string Request { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
