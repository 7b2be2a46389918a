// Stand-in for the program's licence server, for tests. It listens on a loopback port and, as a
// stand-in must, refuses every request: 403 with {"message": RefusalMessage}. It never accepts a
// licence. It keeps the path and body of the last request it received.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Sysavan.Stubs
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        public const string RefusalMessage = "Licencia no válida: el servidor de prueba rechaza todas las solicitudes.";

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>Address to give the program as "url licencias".</summary>
        public string Url { get; }

        public string LastPath { get; private set; }
        public string LastBody { get; private set; }

        public LicenseServerStandIn()
        {
            _listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/api";
            _ = AcceptLoopAsync();
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = HandleAsync(client);
            }
        }

        private async Task HandleAsync(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // Read the headers, then as many body bytes as Content-Length says.
                var received = new MemoryStream();
                var chunk = new byte[4096];
                int headerEnd = -1;
                int contentLength = 0;
                while (headerEnd < 0 || received.Length < headerEnd + 4 + contentLength)
                {
                    int n = await stream.ReadAsync(chunk, 0, chunk.Length);
                    if (n == 0) return;
                    received.Write(chunk, 0, n);
                    if (headerEnd < 0)
                    {
                        headerEnd = Encoding.ASCII.GetString(received.ToArray()).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (headerEnd >= 0)
                        {
                            foreach (string line in Encoding.ASCII.GetString(received.ToArray(), 0, headerEnd).Split("\r\n"))
                            {
                                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                                {
                                    contentLength = int.Parse(line.Substring(15).Trim());
                                }
                            }
                        }
                    }
                }

                byte[] all = received.ToArray();
                string requestLine = Encoding.ASCII.GetString(all, 0, headerEnd).Split("\r\n")[0];
                LastPath = requestLine.Split(' ')[1];
                LastBody = Encoding.UTF8.GetString(all, headerEnd + 4, contentLength);

                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { message = RefusalMessage }));
                string head = "HTTP/1.1 403 Forbidden\r\nContent-Type: application/json; charset=utf-8\r\n" +
                              "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                byte[] headBytes = Encoding.ASCII.GetBytes(head);
                await stream.WriteAsync(headBytes, 0, headBytes.Length);
                await stream.WriteAsync(body, 0, body.Length);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
