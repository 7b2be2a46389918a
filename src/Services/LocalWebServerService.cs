/*
 * Runs a minimal HTTP/1.1 server on a raw TcpListener. It serves an auto-refreshing HTML gallery
 * of .mp4 files from the output folder and streams those files with single byte-range support.
 * StartServer binds the port and starts an accept loop. Each connection is handled on its own
 * task: the header is read, the request line and Range value are parsed, and the request is routed
 * to the gallery, a video, or a 404 or 405 reply. Every response carries Connection: close and
 * each connection serves one request. The listener and cancellation source are shared static state
 * guarded by one lock, and the token is passed down so StopServer ends the loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sysavan.Services
{
    public static class LocalWebServerService
    {
        /// <summary>
        /// Non-null exactly while the server is running: StartServer sets it, and StopServer or a
        /// failed start resets it to null.
        /// </summary>
        private static TcpListener _tcpListener;
        /// <summary>
        /// Cancellation source for the current run. Its token is checked by the accept loop, header
        /// reads and video writes.
        /// </summary>
        private static CancellationTokenSource _cts;
        /// <summary>
        /// Guards _tcpListener and _cts so Start, Stop and IsRunning always see a consistent pair.
        /// </summary>
        private static readonly object _lock = new object();

        public static bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return _tcpListener != null;
                }
            }
        }

        /// <summary>
        /// Inicia el servidor HTTP local en segundo plano de manera asíncrona en el puerto indicado
        /// usando TcpListener nativo de alto rendimiento.
        /// </summary>
        /// <param name="port">Puerto de escucha (por defecto 8000).</param>
        public static void StartServer(int port = 8000)
        {
            // The running check and the assignment happen under the same lock, so two concurrent
            // callers cannot both bind the port.
            lock (_lock)
            {
                if (_tcpListener != null) return; // Ya se está ejecutando

                try
                {
                    _cts = new CancellationTokenSource();
                    // Escuchar en 0.0.0.0 (IPAddress.Any) de forma directa, garantizando alcance local IPv4 perfecto.
                    _tcpListener = new TcpListener(IPAddress.Any, port);
                    // ReuseAddress is set before Start so a restart can bind the port while
                    // sockets from the previous run linger in TIME_WAIT.
                    _tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    _tcpListener.Start();
                    // The accept loop below runs on a pool thread and is not awaited, so
                    // StartServer returns as soon as the port is bound.
                    Console.WriteLine($"[LocalWebServer] Escuchando en 0.0.0.0:{port} (IPAddress.Any)");

                    // Lanzar bucle de aceptación asíncrono
                    Task.Run(() => AcceptClientsAsync(_tcpListener, _cts.Token));
                }
                catch (Exception ex)
                {
                    // Bind failures, such as the port already being in use, are only printed. The
                    // state is rolled back so IsRunning stays false and a later call can retry.
                    Console.WriteLine($"[LocalWebServer] Error iniciando servidor en puerto {port}: {ex.Message}");
                    _tcpListener?.Stop();
                    _tcpListener = null;
                    _cts.Dispose();
                    _cts = null;
                }
            }
        }

        /// <summary>
        /// Detiene el servidor HTTP local y libera los recursos del puerto.
        /// </summary>
        public static void StopServer()
        {
            lock (_lock)
            {
                if (_tcpListener == null) return;

                try
                {
                    // Cancelling first means that when Stop makes the pending accept fail, the
                    // loop exits through either the ObjectDisposedException catch or the
                    // cancellation check.
                    _cts?.Cancel();
                    _tcpListener.Stop();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[LocalWebServer] Error deteniendo servidor: {ex.Message}");
                }
                finally
                {
                    // State is cleared even if Stop threw, so afterwards the service reports
                    // stopped and can be started again.
                    _tcpListener = null;
                    _cts = null;
                    Console.WriteLine($"[LocalWebServer] Servidor detenido");
                }
            }
        }

        /// <summary>
        /// Accepts connections until the token is cancelled or the listener is disposed. Each
        /// client is handed to its own task without awaiting it, so a long download does not hold
        /// up new connections.
        /// </summary>
        private static async Task AcceptClientsAsync(TcpListener listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client = null;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                    // Delegar la atención del cliente entrante a un Task asíncrono concurrente
                    _ = Task.Run(() => ProcessClientAsync(client, token), token);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other accept errors are logged and retried after 100 ms, which keeps a
                    // persistent error from spinning the loop. Once cancellation is requested they
                    // end the loop instead.
                    if (token.IsCancellationRequested) break;
                    Console.WriteLine($"[LocalWebServer] Error en Accept: {ex.Message}");
                    await Task.Delay(100, token);
                }
            }
        }

        /// <summary>
        /// Handles exactly one request: the client is disposed when this returns, which matches the
        /// Connection: close header sent on every response.
        /// </summary>
        private static async Task ProcessClientAsync(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                // Timeouts are in milliseconds: 10 s to receive and 30 s to send.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 30000; // Generoso para la transferencia de videos de gigabytes

                try
                {
                    using (var stream = client.GetStream())
                    {
                        // 1. Leer Peticion HTTP
                        string requestHeader = await ReadHttpHeaderAsync(stream, token);
                        // An empty header means the client closed before sending anything, so the
                        // connection is dropped without a reply.
                        if (string.IsNullOrWhiteSpace(requestHeader)) return;

                        // Splitting on both CRLF and LF and dropping empty entries leaves the
                        // request line first and the header lines after it.
                        string[] lines = requestHeader.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        if (lines.Length == 0) return;

                        // The request line has the form METHOD PATH VERSION. Only the first two
                        // pieces are used, and a line with fewer pieces is dropped silently.
                        string[] parts = lines[0].Split(' ');
                        if (parts.Length < 2) return;

                        string method = parts[0].ToUpperInvariant();
                        string path = parts[1];

                        // Only GET and HEAD are served; any other method gets a 405 with a short
                        // text body.
                        if (method != "GET" && method != "HEAD")
                        {
                            await SendResponseAsync(stream, 405, "Method Not Allowed", "text/plain", Encoding.UTF8.GetBytes("Solo GET/HEAD"));
                            return;
                        }

                        // Limpiar query part (?p=1) de la ruta
                        string cleanPath = path.Split('?')[0];
                        // Decoding happens after the query is cut off, so an encoded '?' stays
                        // part of the name. For example, '/video/a%20b.mp4?x=1' becomes '/video/a
                        // b.mp4'.
                        cleanPath = Uri.UnescapeDataString(cleanPath);

                        // 2. Parsear encabezado Range si se solicitó streaming por trozos
                        long? rangeStart = null;
                        long? rangeEnd = null;
                        // Only the first Range line is used. The header name is matched
                        // case-insensitively, and the value after 'Range:' is trimmed before
                        // parsing.
                        foreach (var line in lines)
                        {
                            if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                            {
                                ParseRangeHeader(line.Substring(6).Trim(), out rangeStart, out rangeEnd);
                                break;
                            }
                        }

                        // 3. Enrutamiento
                        if (cleanPath == "/" || cleanPath.Equals("/index.html", StringComparison.OrdinalIgnoreCase) || cleanPath.Equals("/function/index.html", StringComparison.OrdinalIgnoreCase) || cleanPath.Equals("/function", StringComparison.OrdinalIgnoreCase))
                        {
                            // The gallery receives the raw path with its query because pagination
                            // reads '?p=' from it. Four paths lead here: '/', '/index.html',
                            // '/function' and '/function/index.html'.
                            await ServeGalleryHtmlAsync(stream, method == "HEAD", path);
                        }
                        else if (cleanPath.StartsWith("/video/", StringComparison.OrdinalIgnoreCase))
                        {
                            // Everything after '/video/' is taken as the file name;
                            // ServeVideoAsync strips any directory parts from it.
                            string fileName = cleanPath.Substring(7);
                            await ServeVideoAsync(stream, fileName, rangeStart, rangeEnd, method == "HEAD", token);
                        }
                        else
                        {
                            await SendResponseAsync(stream, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("Recurso no encontrado"));
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignorar errores de conexión cerradas por el cliente subitamente (Broken Pipe, Connection Reset)
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the blank line that ends the headers is taken
        /// from the stream. It stops at CRLFCRLF, when the client closes, on cancellation, or once
        /// more than 8192 bytes have arrived, and returns whatever was read as ASCII.
        /// </summary>
        private static async Task<string> ReadHttpHeaderAsync(NetworkStream stream, CancellationToken token)
        {
            var buffer = new byte[1];
            var headerBytes = new List<byte>(1024);
            
            while (!token.IsCancellationRequested)
            {
                int read = await stream.ReadAsync(buffer, 0, 1, token);
                if (read == 0) break; // Cliente cerró la conexión

                headerBytes.Add(buffer[0]);
                int count = headerBytes.Count;

                if (count >= 4 &&
                    headerBytes[count - 4] == (byte)'\r' &&
                    headerBytes[count - 3] == (byte)'\n' &&
                    headerBytes[count - 2] == (byte)'\r' &&
                    headerBytes[count - 1] == (byte)'\n')
                {
                    break;
                }

                // The size is checked after adding each byte, so at most 8193 bytes are kept, and
                // a cut-off header is still parsed as it is.
                if (count > 8192) break; // Evitar Buffer Overflow (Cabecera maliciosa > 8KB)
            }

            return Encoding.ASCII.GetString(headerBytes.ToArray());
        }

        /// <summary>
        /// Parses 'bytes=START-END' into nullable bounds, either of which may be missing.
        /// 'bytes=100-199' gives 100 and 199, 'bytes=100-' gives only a start, and 'bytes=-500'
        /// gives only an end, which ServeVideoAsync treats as a suffix length. A value without the
        /// 'bytes=' prefix leaves both null, so the whole file is sent with 200.
        /// </summary>
        private static void ParseRangeHeader(string rangeValue, out long? start, out long? end)
        {
            start = null;
            end = null;

            try
            {
                if (rangeValue.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
                {
                    string[] ranges = rangeValue.Substring(6).Split('-');
                    if (long.TryParse(ranges[0], out long parsedStart))
                    {
                        start = parsedStart;
                    }
                    if (ranges.Length > 1 && long.TryParse(ranges[1], out long parsedEnd))
                    {
                        end = parsedEnd;
                    }
                }
            }
            catch { /* Ignorar rango malformado */ }
        }

        /// <summary>
        /// Builds the gallery page, 12 videos per page with the newest first, and sends it as one
        /// response.
        /// </summary>
        private static async Task ServeGalleryHtmlAsync(NetworkStream stream, bool headOnly, string rawUrl = "/")
        {
            // ═══ PARSEAR PAGINACIÓN (?p=N) ═══
            int page = 1;
            int itemsPerPage = 12;
            if (rawUrl.Contains("?"))
            {
                string[] qParts = rawUrl.Split('?')[1].Split('&');
                foreach (var p in qParts)
                {
                    // The last 'p=' in the query wins. A non-numeric value makes TryParse set page
                    // to 0, which is then raised to 1.
                    if (p.StartsWith("p="))
                    {
                        int.TryParse(p.Substring(2), out page);
                        if (page < 1) page = 1;
                    }
                }
            }

            // Obtener la carpeta de salida de procesados configurada
            string dir = ConfigService.ReadConfig("Carpeta Editados");
            // The folder is chosen in this order: the configured 'Carpeta Editados' folder if it
            // exists, then two Documents subfolders. ServeVideoAsync repeats this order, so both
            // copies must change together for gallery links to resolve.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                string defaultDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string sysavanOut = Path.Combine(defaultDocs, "Sysavan Software", "output", "Editado");
                if (Directory.Exists(sysavanOut))
                {
                    dir = sysavanOut;
                }
                else
                {
                    string evo360Out = Path.Combine(defaultDocs, "Evo 360 Software", "output", "Editado");
                    if (Directory.Exists(evo360Out))
                    {
                        dir = evo360Out;
                    }
                }
            }

            // Obtener y ordenar videos .mp4
            var files = new List<FileInfo>();
            // If no folder was found, the file list stays empty and the page shows the empty-state
            // message.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // Only top-level .mp4 files are listed, sorted by newest creation time first.
                files = Directory.GetFiles(dir, "*.mp4")
                                 .Select(f => new FileInfo(f))
                                 .OrderByDescending(f => f.CreationTime)
                                 .ToList();
            }

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang='es'>");
            sb.AppendLine("<head>");
            sb.AppendLine("<meta charset='UTF-8'>");
            sb.AppendLine("<meta name='viewport' content='width=device-width, initial-scale=1.0'>");
            // The page reloads itself every 15 seconds, so new videos appear without any user
            // action.
            sb.AppendLine("<meta http-equiv='refresh' content='15'>");
            sb.AppendLine("<meta http-equiv='Cache-Control' content='no-cache, no-store, must-revalidate'>");
            sb.AppendLine("<title>Galería 360°</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("* { box-sizing: border-box; }");
            sb.AppendLine("body { background-color: #121212; color: #FFFFFF; font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; margin: 0; padding: 20px; }");
            sb.AppendLine(".header { text-align: center; margin-bottom: 25px; }");
            sb.AppendLine(".logo { font-size: 26px; font-weight: 700; color: #00A3FF; margin-bottom: 6px; }");
            sb.AppendLine(".subtitle { font-size: 14px; color: #888888; margin: 0; }");
            sb.AppendLine(".grid { display: grid; grid-template-columns: repeat(auto-fill, minmax(280px, 1fr)); gap: 24px; max-width: 1200px; margin: 0 auto; }");
            sb.AppendLine(".card { background: #1E1E1E; border-radius: 14px; overflow: hidden; box-shadow: 0 4px 12px rgba(0,0,0,0.5); border: 1px solid #2A2A2A; display: flex; flex-direction: column; }");
            sb.AppendLine("video { width: 100%; max-height: 400px; background: #000; outline: none; }");
            sb.AppendLine(".card-body { padding: 16px; text-align: center; display: flex; flex-direction: column; gap: 12px; }");
            sb.AppendLine(".btn-download { display: block; background: #00A3FF; color: #FFFFFF; text-decoration: none; padding: 12px 20px; border-radius: 8px; font-weight: 700; font-size: 15px; transition: background 0.2s; }");
            sb.AppendLine(".btn-download:hover { background: #0077CC; }");
            sb.AppendLine(".empty { text-align: center; padding: 60px 20px; color: #666666; font-size: 15px; font-weight: 400; }");
            sb.AppendLine(".pagination { display: flex; justify-content: center; gap: 15px; margin-top: 40px; margin-bottom: 20px; align-items: center; }");
            sb.AppendLine(".pagination a { background: #1E1E1E; color: #FFFFFF; text-decoration: none; padding: 10px 20px; border-radius: 8px; border: 1px solid #2A2A2A; font-weight: 600; transition: background 0.2s; }");
            sb.AppendLine(".pagination a:hover { background: #2A2A2A; }");
            sb.AppendLine(".pagination .page-info { color: #888888; font-size: 15px; text-align: center; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class='header'>");
            sb.AppendLine("<div class='logo'>Galería 360° de Videos ✨</div>");
            sb.AppendLine("<p class='subtitle'>Busca y descarga tus videos 📸</p>");
            sb.AppendLine("</div>");
            sb.AppendLine("<hr style='border: none; border-top: 1px solid #333333; max-width: 1200px; margin: 0 auto 30px auto;'>");

            if (files.Count == 0)
            {
                sb.AppendLine("<div class='empty'>No hay videos disponibles</div>");
            }
            else
            {
                // For example, 30 files give ceil(30/12) = 3 pages. A request for p=5 is clamped
                // to 3, which skips 24 files and shows the remaining 6.
                int totalPages = (int)Math.Ceiling((double)files.Count / itemsPerPage);
                if (page > totalPages && totalPages > 0) page = totalPages;

                var pageFiles = files.Skip((page - 1) * itemsPerPage).Take(itemsPerPage).ToList();

                sb.AppendLine("<div class='grid'>");
                foreach (var file in pageFiles)
                {
                    // The name is percent-encoded for the URLs and HTML-encoded for the download
                    // attribute. On the request side, UnescapeDataString decodes it again.
                    string encodedName = Uri.EscapeDataString(file.Name);

                    sb.AppendLine("<div class='card'>");
                    // Browsers fetching media may send Range requests, which ServeVideoAsync
                    // answers with 206 responses.
                    sb.AppendLine($"<video controls playsinline preload='metadata' src='/video/{encodedName}'></video>");
                    sb.AppendLine($"<div class='card-body'>");
                    sb.AppendLine($"<a class='btn-download' href='/video/{encodedName}' download='{WebUtility.HtmlEncode(file.Name)}'>Descargar Video</a>");
                    sb.AppendLine("</div>");
                    sb.AppendLine("</div>");
                }
                sb.AppendLine("</div>");

                // Navigation links appear only when there is more than one page. Previous is left
                // out on the first page and Next on the last.
                if (totalPages > 1)
                {
                    sb.AppendLine("<div class='pagination'>");
                    if (page > 1)
                    {
                        sb.AppendLine($"<a href='/?p={page - 1}'>Anterior</a>");
                    }
                    sb.AppendLine($"<div class='page-info'>Página<br/>{page} de {totalPages}</div>");
                    if (page < totalPages)
                    {
                        sb.AppendLine($"<a href='/?p={page + 1}'>Siguiente</a>");
                    }
                    sb.AppendLine("</div>");
                }
            }
            sb.AppendLine("</body></html>");

            byte[] htmlBytes = Encoding.UTF8.GetBytes(sb.ToString());
            // For HEAD the body is null, but the explicit length keeps Content-Length equal to
            // what GET would send.
            await SendResponseAsync(stream, 200, "OK", "text/html; charset=utf-8", (headOnly ? null : htmlBytes), htmlBytes.Length);
        }

        /// <summary>
        /// Streams one file from the output folder, serving at most one byte range. It answers 404
        /// when the file is missing and 416 when the range is reversed.
        /// </summary>
        private static async Task ServeVideoAsync(NetworkStream stream, string fileName, long? rangeStart, long? rangeEnd, bool headOnly, CancellationToken token)
        {
            string dir = ConfigService.ReadConfig("Carpeta Editados");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                string defaultDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string sysavanOut = Path.Combine(defaultDocs, "Sysavan Software", "output", "Editado");
                if (Directory.Exists(sysavanOut))
                {
                    dir = sysavanOut;
                }
                else
                {
                    string evo360Out = Path.Combine(defaultDocs, "Evo 360 Software", "output", "Editado");
                    if (Directory.Exists(evo360Out))
                    {
                        dir = evo360Out;
                    }
                }
            }

            // Path.GetFileName drops any directory parts, so '/video/sub/x.mp4' looks up 'x.mp4'
            // directly inside the folder.
            string filePath = Path.Combine(dir ?? "", Path.GetFileName(fileName));
            if (!File.Exists(filePath))
            {
                await SendResponseAsync(stream, 404, "Not Found", "text/plain", Encoding.UTF8.GetBytes("Video no encontrado"));
                return;
            }

            var fileInfo = new FileInfo(filePath);
            long totalFileSize = fileInfo.Length;

            // Calcular rangos de envío; "bytes=-N" pide los últimos N bytes
            if (rangeStart == null && rangeEnd != null)
            {
                // Suffix range example: 'bytes=-500' on a 2000-byte file becomes start 1500 with
                // an open end, which serves bytes 1500-1999. A suffix larger than the file starts
                // at 0.
                rangeStart = Math.Max(0L, totalFileSize - rangeEnd.Value);
                rangeEnd = null;
            }
            long start = rangeStart ?? 0L;
            long end = rangeEnd ?? totalFileSize - 1L;

            // A start beyond the file falls back to 0 and an end beyond it is clamped. For
            // example, 'bytes=500-99999' on a 1000-byte file serves 500-999 with Content-Range
            // 'bytes 500-999/1000'.
            if (start >= totalFileSize) start = 0L;
            if (end >= totalFileSize) end = totalFileSize - 1L;

            long contentLength = (end - start) + 1;
            // Any parsed Range bound makes this a 206 response, even after clamping. Only a
            // request with no usable bounds gets 200.
            bool isPartialContent = rangeStart != null || rangeEnd != null;
            // A reversed range such as 'bytes=500-100' gets 416. A partial request on an empty
            // file also ends here, because end becomes -1 while start is 0.
            if (isPartialContent && end < start)
            {
                await SendResponseAsync(stream, 416, "Range Not Satisfiable", "text/plain", Encoding.UTF8.GetBytes("Rango no válido"));
                return;
            }

            // Construir Cabecera HTTP de Respuesta
            var sb = new StringBuilder();
            int statusCode = isPartialContent ? 206 : 200;
            string statusText = isPartialContent ? "Partial Content" : "OK";

            sb.Append($"HTTP/1.1 {statusCode} {statusText}\r\n");
            sb.Append($"Content-Type: video/mp4\r\n");
            sb.Append($"Content-Length: {contentLength}\r\n");
            sb.Append($"Accept-Ranges: bytes\r\n");
            // Because the disposition is attachment, opening the URL directly downloads the file.
            sb.Append($"Content-Disposition: attachment; filename=\"{fileInfo.Name}\"\r\n");
            sb.Append($"Connection: close\r\n");
            
            if (isPartialContent)
            {
                sb.Append($"Content-Range: bytes {start}-{end}/{totalFileSize}\r\n");
            }
            sb.Append("\r\n");

            byte[] responseHeader = Encoding.ASCII.GetBytes(sb.ToString());
            // The header block is written on its own before any file data is sent.
            await stream.WriteAsync(responseHeader, 0, responseHeader.Length, token);

            // Si es HEAD, ya está listo
            if (headOnly) return;

            // Transmisión eficiente del video en fragmentos de 64KB
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (start > 0)
                {
                    fs.Seek(start, SeekOrigin.Begin);
                }

                byte[] buffer = new byte[65536]; // 64KB
                long remainingToRead = contentLength;

                while (remainingToRead > 0 && !token.IsCancellationRequested)
                {
                    // Each pass reads at most 64 KB and never more than what remains. A
                    // 100,000-byte range therefore takes one 65,536-byte chunk and then 34,464
                    // bytes.
                    int bytesToRead = (int)Math.Min(buffer.Length, remainingToRead);
                    int read = await fs.ReadAsync(buffer, 0, bytesToRead, token);
                    // A zero-byte read means the file ended early, so the loop stops instead of
                    // spinning.
                    if (read == 0) break;

                    await stream.WriteAsync(buffer, 0, read, token);
                    remainingToRead -= read;
                }
            }
        }

        /// <summary>
        /// Writes a complete, non-streamed response in two writes: the header block, then the body
        /// if it is non-empty. Content-Length comes from explicitContentLength when given,
        /// otherwise from the body length, otherwise 0. These writes take no cancellation token.
        /// </summary>
        private static async Task SendResponseAsync(NetworkStream stream, int statusCode, string statusText, 
            string contentType, byte[] body, int? explicitContentLength = null)
        {
            int contentLength = explicitContentLength ?? (body != null ? body.Length : 0);
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {statusCode} {statusText}\r\n");
            sb.Append($"Content-Type: {contentType}\r\n");
            sb.Append($"Content-Length: {contentLength}\r\n");
            sb.Append("Connection: close\r\n");
            sb.Append("\r\n");

            byte[] header = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(header, 0, header.Length);

            if (body != null && body.Length > 0)
            {
                await stream.WriteAsync(body, 0, body.Length);
            }
        }
    }
}
