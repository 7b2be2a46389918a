using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Sysavan.Services
{
    /// <summary>
    /// Lee metadatos de video y renderiza el video final con el ffmpeg que trae el programa
    /// (resources\ffmpeg\ffmpeg.exe bajo la carpeta del programa).
    /// </summary>
    public class FFmpegService
    {
        private const int OutputFps = 30;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string FFmpegPath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "ffmpeg", "ffmpeg.exe");

        /// <summary>
        /// Seconds from the "Duration: hh:mm:ss.xx" line of ffmpeg's report, or 0 when absent.
        /// </summary>
        public double GetVideoDuration(string file)
        {
            return ParseDuration(ReadInfo(file));
        }

        /// <summary>
        /// The "NN fps" of the first video stream, or 0 when absent.
        /// </summary>
        public double GetVideoFps(string file)
        {
            var m = Regex.Match(VideoLine(ReadInfo(file)), @"(\d+(?:\.\d+)?)\s*fps");
            return m.Success ? double.Parse(m.Groups[1].Value, Inv) : 0;
        }

        /// <summary>
        /// The "WxH" of the first video stream, or (0, 0) when absent.
        /// </summary>
        public (int, int) GetVideoResolution(string file)
        {
            var m = Regex.Match(VideoLine(ReadInfo(file)), @"\b(\d{2,5})x(\d{2,5})\b");
            return m.Success ? (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : (0, 0);
        }

        /// <summary>
        /// Renders cp_NAME.mp4 into "Carpeta Editados" from the saved settings, off the caller's
        /// thread. Reports ("Progreso", "NN%") while ffmpeg runs; on failure reports ("Error",
        /// ffmpeg's detail) and returns without calling onComplete.
        /// </summary>
        public Task RenderizarVideoAsync(string inputVideo, Action<string, string> progress, Action onComplete)
        {
            return Task.Run(() =>
            {
                bool ok = false;
                try
                {
                    ok = Renderizar(inputVideo, progress);
                }
                catch (Exception ex)
                {
                    LogService.LogError("Error renderizando " + inputVideo, ex);
                    progress?.Invoke("Error", ex.Message);
                }
                if (ok) onComplete?.Invoke();
            });
        }

        private bool Renderizar(string inputVideo, Action<string, string> progress)
        {
            string info = ReadInfo(inputVideo);
            double clipDur = ParseDuration(info);
            if (clipDur <= 0)
            {
                progress?.Invoke("Error", Detalle(info, "No se pudo leer la duración de " + inputVideo));
                return false;
            }

            bool vertical = (ConfigService.ReadConfig("Orientación video") ?? "Vertical").Equals("Vertical", StringComparison.OrdinalIgnoreCase);
            int cw = vertical ? 1080 : 1920;
            int ch = vertical ? 1920 : 1080;
            bool suave = ConfigService.ReadConfig("Interpolación") != "Ninguna";
            bool boomerang = ConfigService.ReadConfig("Efecto boomerang") == "1";
            double[] speeds = ConfigService.LoadEffectsSpeeds();

            var inputs = new StringBuilder();
            int nInputs = 0;
            int AddInput(string opts, string path)
            {
                inputs.Append(opts).Append("-i \"").Append(path).Append("\" ");
                return nInputs++;
            }
            AddInput(ConfigService.ReadConfig("render gpu") == "si" ? "-hwaccel auto " : "", inputVideo);

            // Curva de velocidad: diez partes iguales, cada una a su velocidad y llevada a 30 fps.
            var fc = new StringBuilder("[0:v]split=10");
            for (int i = 0; i < 10; i++) fc.Append("[s" + i + "]");
            fc.Append(';');
            double mainDur = 0;
            for (int i = 0; i < 10; i++)
            {
                double s = speeds[i];
                mainDur += clipDur / 10.0 / s;
                // The last part runs to the clip's end, so a rounded Duration cannot drop frames.
                string end = i < 9 ? ":end=" + Num(clipDur * (i + 1) / 10.0) : "";
                string rate = suave && s < 1 ? "framerate=fps=" + OutputFps : "fps=" + OutputFps;
                fc.Append($"[s{i}]trim=start={Num(clipDur * i / 10.0)}{end},setpts=(PTS-STARTPTS)/{Num(s)},{rate}[p{i}];");
            }
            for (int i = 0; i < 10; i++) fc.Append("[p" + i + "]");
            fc.Append($"concat=n=10:v=1:a=0,scale={cw}:{ch}:force_original_aspect_ratio=increase,crop={cw}:{ch},setsar=1,format=yuv420p");
            if (boomerang)
            {
                fc.Append(",split[fw][bw];[bw]reverse[rv];[fw][rv]concat=n=2:v=1:a=0");
                mainDur *= 2;
            }
            fc.Append("[clip];");
            string main = "[clip]";

            string png = Configurado("Plantilla png");
            if (png != null)
            {
                int p = AddInput("", png);
                // Same rule as WatermarkEditorWindow: a saved size and position when all four
                // read and W > 0, otherwise fitted inside the canvas and centred.
                if (TryNum("Png W", out double w) && TryNum("Png H", out double h) &&
                    TryNum("Png X", out double x) && TryNum("Png Y", out double y) && w > 0)
                {
                    fc.Append($"[{p}:v]scale={Num(Math.Round(w))}:{Num(Math.Round(h))}[wm];{main}[wm]overlay={Num(Math.Round(x))}:{Num(Math.Round(y))}[marco];");
                }
                else
                {
                    fc.Append($"[{p}:v]scale={cw}:{ch}:force_original_aspect_ratio=decrease[wm];{main}[wm]overlay=(W-w)/2:(H-h)/2[marco];");
                }
                main = "[marco]";
            }

            // Intro y cierre: ajustados dentro del lienzo, centrados, a 30 fps.
            double total = mainDur;
            string Plantilla(string path)
            {
                int t = AddInput("", path);
                total += GetVideoDuration(path);
                fc.Append($"[{t}:v]scale={cw}:{ch}:force_original_aspect_ratio=decrease,pad={cw}:{ch}:(ow-iw)/2:(oh-ih)/2,setsar=1,fps={OutputFps},format=yuv420p[t{t}];");
                return $"[t{t}]";
            }
            var partes = new List<string>();
            string intro = Configurado("Plantilla video inicial") ?? Configurado("Plantilla video");
            string outro = Configurado("Plantilla video final");
            if (intro != null) partes.Add(Plantilla(intro));
            partes.Add(main);
            if (outro != null) partes.Add(Plantilla(outro));
            fc.Append(string.Concat(partes)).Append($"concat=n={partes.Count}:v=1:a=0[vout]");

            string maps = "-map \"[vout]\"";
            string mp3 = Configurado("Audio mp3");
            if (mp3 != null)
            {
                TryNum("Mp3 Start", out double start);
                TryNum("Mp3 End", out double fin);
                string opts = "-ss " + Num(start) + " " + (fin > start ? "-t " + Num(fin - start) + " " : "");
                int a = AddInput(opts, mp3);
                fc.Append($";[{a}:a]atrim=duration={Num(total)},apad=whole_dur={Num(total)}[aout]");
                maps += " -map \"[aout]\" -c:a aac -b:a 192k";
            }

            string dir = ConfigService.ReadConfig("Carpeta Editados");
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) dir = ConfigService.GetDefaultEditedDir();
            string name = "cp_" + Path.GetFileNameWithoutExtension(inputVideo);
            string temp = Path.Combine(dir, name + "_temp.mp4");
            string final = Path.Combine(dir, name + ".mp4");

            string args = $"-y -hide_banner -nostdin {inputs}-filter_complex \"{fc}\" {maps} {EncoderArgs()} -movflags +faststart \"{temp}\"";

            int lastPct = -1;
            var (code, output) = Run(args, line =>
            {
                if (!line.Contains("time=")) return;
                double secs = ParseTime(line, "time=");
                int pct = (int)Math.Min(100, secs * 100 / total);
                if (pct == lastPct) return;
                lastPct = pct;
                progress?.Invoke("Progreso", pct + "%");
            });

            if (code != 0)
            {
                if (File.Exists(temp)) File.Delete(temp);
                progress?.Invoke("Error", Detalle(output, "ffmpeg terminó con código " + code));
                return false;
            }

            if (File.Exists(final)) File.Delete(final);
            File.Move(temp, final);
            Console.WriteLine("[FFmpegService] Video renderizado: " + final);
            return true;
        }

        /// <summary>
        /// Encoder options from "Codec", "Compresión de video" (preset), "Calidad de compresión"
        /// (CRF, libx264 only) and "Calidad de video" (bitrate), as EfectosView spells them.
        /// </summary>
        private static string EncoderArgs()
        {
            string comp = ConfigService.ReadConfig("Compresión de video") ?? "";
            // StartsWith also covers "Más rápido / Menos compresión", the default older
            // settings files still hold.
            int nivel = comp.StartsWith("Más rápido", StringComparison.Ordinal) ? 0 : comp == "Más lento, mejor compresión" ? 2 : 1;

            int mbps;
            switch (ConfigService.ReadConfig("Calidad de video"))
            {
                case "Extrema": mbps = 40; break;
                case "Muy alta": mbps = 30; break;
                case "Buena": mbps = 15; break;
                case "Media": mbps = 10; break;
                case "Baja": mbps = 6; break;
                case "Muy baja": mbps = 3; break;
                default: mbps = 20; break; // Alta
            }

            switch (ConfigService.ReadConfig("Codec"))
            {
                case "h264_nvenc":
                    return $"-c:v h264_nvenc -preset {new[] { "fast", "medium", "slow" }[nivel]} -b:v {mbps}M";
                case "h264_qsv":
                    return $"-c:v h264_qsv -preset {new[] { "veryfast", "medium", "slow" }[nivel]} -b:v {mbps}M";
                case "h264_amf":
                    return $"-c:v h264_amf -quality {new[] { "speed", "balanced", "quality" }[nivel]} -b:v {mbps}M";
            }

            int crf;
            switch (ConfigService.ReadConfig("Calidad de compresión"))
            {
                case "Muy alta": crf = 16; break;
                case "Alta": crf = 18; break;
                case "Media": crf = 23; break;
                case "Baja": crf = 26; break;
                case "Muy baja": crf = 30; break;
                default: crf = 20; break; // Normal
            }
            return $"-c:v libx264 -preset {new[] { "veryfast", "medium", "slow" }[nivel]} -crf {crf} -maxrate {mbps}M -bufsize {mbps * 2}M";
        }

        /// <summary>
        /// ffmpeg's report on the file (stderr of a run with no real output), or "" if ffmpeg
        /// could not be started.
        /// </summary>
        private static string ReadInfo(string file)
        {
            try
            {
                return Run($"-hide_banner -nostdin -i \"{file}\" -t 0 -f null -", null).Item2;
            }
            catch (Exception ex)
            {
                LogService.LogError("No se pudo ejecutar ffmpeg para leer " + file, ex);
                return "";
            }
        }

        /// <summary>
        /// Runs ffmpeg, passing each stderr line to onLine, and logs the run. The returned output
        /// leaves out the progress lines.
        /// </summary>
        private static (int, string) Run(string args, Action<string> onLine)
        {
            var output = new StringBuilder();
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo
                {
                    FileName = FFmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    StandardErrorEncoding = Encoding.UTF8
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null) return;
                    onLine?.Invoke(e.Data);
                    if (!e.Data.StartsWith("frame=", StringComparison.Ordinal) && !e.Data.StartsWith("size=", StringComparison.Ordinal))
                    {
                        lock (output) output.AppendLine(e.Data);
                    }
                };
                p.Start();
                p.BeginErrorReadLine();
                p.WaitForExit();
                string text;
                lock (output) text = output.ToString();
                LogService.LogFFmpeg(args, text, p.ExitCode);
                return (p.ExitCode, text);
            }
        }

        private static double ParseDuration(string info)
        {
            return ParseTime(info, "Duration:");
        }

        /// <summary>
        /// Seconds from the first "label hh:mm:ss.xx" in the text, or 0 when there is none.
        /// </summary>
        private static double ParseTime(string text, string label)
        {
            var m = Regex.Match(text, Regex.Escape(label) + @"\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!m.Success) return 0;
            return int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, Inv);
        }

        private static string VideoLine(string info)
        {
            return info.Split('\n').FirstOrDefault(l => l.Contains("Video:")) ?? "";
        }

        /// <summary>
        /// The last three meaningful lines of ffmpeg's output, or the fallback when there are none.
        /// </summary>
        private static string Detalle(string output, string fallback)
        {
            var lines = output.Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("Press [q]") && !l.StartsWith("Output file is empty"))
                .ToList();
            return lines.Count == 0 ? fallback : string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 3)));
        }

        /// <summary>
        /// The configured path, or null when the key is missing, empty or "vacio".
        /// </summary>
        private static string Configurado(string key)
        {
            string v = ConfigService.ReadConfig(key);
            return string.IsNullOrWhiteSpace(v) || v.Equals("vacio", StringComparison.OrdinalIgnoreCase) ? null : v;
        }

        private static bool TryNum(string key, out double value)
        {
            return double.TryParse(ConfigService.ReadConfig(key), NumberStyles.Any, Inv, out value);
        }

        private static string Num(double v)
        {
            return v.ToString("0.####", Inv);
        }
    }
}
