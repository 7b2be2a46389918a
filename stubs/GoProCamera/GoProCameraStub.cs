// Stand-in for a GoPro HERO camera's Wi-Fi HTTP API, for tests: gpControl commands on port 80
// (mode, settings, shutter) and the media list and video files on port 8080, on a loopback
// address. It keeps the settings it is sent, and each shutter stop adds a one-second clip made
// by ffmpeg from its test source to folder 100GOPRO.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Sysavan.Stubs
{
    public sealed class GoProCameraStub : IDisposable
    {
        private readonly TcpListener _commands;
        private readonly TcpListener _media;
        private readonly string _clipDir;
        private readonly List<string> _clips = new List<string>();

        /// <summary>Setting ID to value code, as last sent through /gp/gpControl/setting.</summary>
        public ConcurrentDictionary<string, string> Settings { get; } = new ConcurrentDictionary<string, string>();
        public string Mode { get; private set; }
        public bool Recording { get; private set; }
        /// <summary>Full paths of the clips on the camera, oldest first.</summary>
        public string[] Clips { get { lock (_clips) return _clips.ToArray(); } }

        public GoProCameraStub(string address)
        {
            _clipDir = Path.Combine(Path.GetTempPath(), "gopro-stub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_clipDir);
            _commands = Listen(address, 80, false);
            _media = Listen(address, 8080, true);
        }

        private TcpListener Listen(string address, int port, bool media)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Handle(client, media));
                }
            });
            return listener;
        }

        private void Handle(TcpClient client, bool media)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                string target = reader.ReadLine()?.Split(' ')[1] ?? "";
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }

                if (!media)
                {
                    HandleCommand(target);
                    Respond(stream, "200 OK", "{}");
                }
                else if (target == "/gp/gpMediaList")
                {
                    string files = string.Join(",", Clips.Select(c => "{\"n\":\"" + Path.GetFileName(c) + "\"}"));
                    // Each file entry here carries only its name "n" and the list id is fixed at
                    // "1", whereas the camera's own media list also gives fields such as size and
                    // modification time.
                    Respond(stream, "200 OK", "{\"id\":\"1\",\"media\":[{\"d\":\"100GOPRO\",\"fs\":[" + files + "]}]}");
                }
                else
                {
                    string clip = Clips.FirstOrDefault(c => target == "/videos/DCIM/100GOPRO/" + Path.GetFileName(c));
                    if (clip == null)
                    {
                        Respond(stream, "404 Not Found", "");
                        return;
                    }
                    byte[] data = File.ReadAllBytes(clip);
                    WriteHead(stream, "200 OK", "video/mp4", data.Length);
                    stream.Write(data, 0, data.Length);
                }
            }
        }

        private void HandleCommand(string target)
        {
            const string setting = "/gp/gpControl/setting/";
            if (target.StartsWith(setting))
            {
                string[] parts = target.Substring(setting.Length).Split('/');
                Settings[parts[0]] = parts[1];
            }
            else if (target.StartsWith("/gp/gpControl/command/mode?p="))
            {
                Mode = target.Substring(target.IndexOf('=') + 1);
            }
            else if (target == "/gp/gpControl/command/shutter?p=1")
            {
                Recording = true;
            }
            else if (target == "/gp/gpControl/command/shutter?p=0" && Recording)
            {
                Recording = false;
                AddClip();
            }
        }

        private void AddClip()
        {
            lock (_clips)
            {
                string path = Path.Combine(_clipDir, "GOPR" + (_clips.Count + 1).ToString("0000") + ".MP4");
                var psi = new ProcessStartInfo("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=duration=1:size=320x240:rate=30 -pix_fmt yuv420p \"" + path + "\"")
                {
                    UseShellExecute = false
                };
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                }
                _clips.Add(path);
            }
        }

        private static void Respond(Stream stream, string status, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            WriteHead(stream, status, "application/json", data.Length);
            stream.Write(data, 0, data.Length);
        }

        private static void WriteHead(Stream stream, string status, string type, long length)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
        }

        public void Dispose()
        {
            _commands.Stop();
            _media.Stop();
            Directory.Delete(_clipDir, true);
        }
    }
}
