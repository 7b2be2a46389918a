/*
 * Keeps the application's settings and working folders as plain files under a folder in the user's
 * Documents directory. Every path getter rebuilds its path and creates the folder if it is
 * missing, so callers never need to prepare folders themselves. The settings file holds one "key:
 * value" line per setting, despite its .json name. Keys are matched after NormalizeKey removes
 * accents, case and outer spaces. The static constructor runs EnsureDefaultConfig once before any
 * member is used, which creates or repairs that file along with the effects and network profile
 * files. Public reads and writes go through one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Sysavan.Services
{
    /// <summary>
    /// Servicio centralizado de configuración y rutas.
    /// Todo funciona sin base de datos usando archivos locales.
    /// </summary>
    public static class ConfigService
    {
        /// <summary>
        /// Shared by EnsureDefaultConfig, UpdateConfig and ReadConfig. Monitor locks are reentrant,
        /// so ReadConfig can call EnsureDefaultConfig while already holding this lock. This field's
        /// initializer runs before the static constructor body, so the lock exists by the time
        /// EnsureDefaultConfig uses it.
        /// </summary>
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Runs on first access to any member, so the settings file already exists and has been
        /// repaired before the first ReadConfig or UpdateConfig. Failures here are caught and
        /// logged inside EnsureDefaultConfig, so they never make the type unusable.
        /// </summary>
        static ConfigService()
        {
            EnsureDefaultConfig();
        }

        /// <summary>
        /// Ruta base local: Documents\Sysavan Software
        /// </summary>
        public static string GetBaseDir()
        {
            // SpecialFolder.Personal resolves to the user's Documents folder on Windows. Every
            // other path in this class is built under the folder returned here.
            string personalDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string baseDir = Path.Combine(personalDocs, "Sysavan Software");
            
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            
            return baseDir;
        }

        /// <summary>
        /// Ruta de configuración: Documents\Sysavan Software\config
        /// </summary>
        public static string GetConfigDir()
        {
            // Each getter calls the level above it, so asking for a nested folder also creates
            // every missing parent on the way.
            string baseDir = GetBaseDir();
            string configBase = Path.Combine(baseDir, "config");
            
            if (!Directory.Exists(configBase))
            {
                Directory.CreateDirectory(configBase);
            }
            
            return configBase;
        }

        /// <summary>
        /// Carpeta output principal: Documents\Sysavan Software\output
        /// </summary>
        public static string GetOutputDir()
        {
            string baseDir = GetBaseDir();
            string outputDir = Path.Combine(baseDir, "output");
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }
            return outputDir;
        }

        /// <summary>
        /// The edited, original and function folders sit under output and are created on demand.
        /// They serve as the default targets when no other folder is configured or the configured
        /// one is missing.
        /// </summary>
        public static string GetDefaultEditedDir()
        {
            string dir = Path.Combine(GetOutputDir(), "Editado");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetDefaultOriginalDir()
        {
            string dir = Path.Combine(GetOutputDir(), "Original");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetDefaultFunctionDir()
        {
            string dir = Path.Combine(GetOutputDir(), "function");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Carpeta del sistema: Documents\Sysavan Software\system
        /// </summary>
        public static string GetSystemDir()
        {
            string baseDir = GetBaseDir();
            string systemDir = Path.Combine(baseDir, "system");
            if (!Directory.Exists(systemDir))
            {
                Directory.CreateDirectory(systemDir);
            }
            return systemDir;
        }

        /// <summary>
        /// Ruta del archivo de configuración: Documents\Sysavan Software\config\configurations.json
        /// </summary>
        public static string GetConfigFilePath()
        {
            // Only builds the path and does not create the file. EnsureDefaultConfig and
            // UpdateConfig are the callers that write it.
            string confDir = GetConfigDir();
            return Path.Combine(confDir, "configurations.json");
        }

        /// <summary>
        /// Asegura que los directorios principales existan.
        /// </summary>
        public static void EnsureDirectories()
        {
            // One try covers every step, so if one folder cannot be created, the folders after it
            // are not attempted. The error is only written to the console and never rethrown.
            try
            {
                GetBaseDir();
                GetConfigDir();
                GetOutputDir();
                GetDefaultEditedDir();
                GetDefaultOriginalDir();
                GetDefaultFunctionDir();
                GetSystemDir();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ConfigService] Error asegurando directorios base: {ex.Message}");
            }
        }

        /// <summary>
        /// Inicializa la configuración con valores por defecto si el archivo no existe.
        /// </summary>
        public static void EnsureDefaultConfig()
        {
            // Holding the lock across the whole read-repair-write sequence stops a concurrent
            // UpdateConfig from writing between the read and the rewrite, which would lose its
            // change.
            lock (_syncLock)
            {
                try
                {
                    EnsureDirectories();
                    string confFile = GetConfigFilePath();

                    // Verificar si existen carpetas de evo360 para usarlas por defecto
                    string personalDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // If this second folder tree under Documents already has Editado and Original
                    // folders, they become the default save locations. Otherwise the folders under
                    // this class's own output folder are used.
                    string oldEdit = Path.Combine(personalDocs, "Evo 360 Software", "output", "Editado");
                    string oldOrig = Path.Combine(personalDocs, "Evo 360 Software", "output", "Original");
                    string defEditPath = Directory.Exists(oldEdit) ? oldEdit : GetDefaultEditedDir();
                    string defOrigPath = Directory.Exists(oldOrig) ? oldOrig : GetDefaultOriginalDir();

                    // Case-insensitive, so lookups here match lines written with a different case.
                    // Iteration order is the order used when lines are written, and missing keys
                    // are appended in this order.
                    var defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        {"Resolución", "1080p"},
                        {"FPS", "240"},
                        {"Modelo", "Gopro 12 Hero black"},
                        {"Duración", "10"},
                        {"Duración final", "10"},
                        {"Efecto boomerang", "0"},
                        {"Compresión de video", "Más rápido, menos compresión"},
                        {"Calidad de compresión", "Normal"},
                        {"Calidad de video", "Alta"},
                        {"Codec", "libx264"},
                        {"render gpu", "no"},
                        {"Orientación video", "Vertical"},
                        {"FOV", "Wide"},
                        {"Interpolación", "Suave"},
                        {"servidor local", "no"},
                        {"sincronizar drive", "no"},
                        {"Carpeta Editados", defEditPath},
                        {"Carpeta Guardado", defOrigPath},
                        {"Audio mp3", "vacio"},
                        {"Plantilla png", "vacio"},
                        {"Plantilla video", "vacio"},
                        {"Plantilla video inicial", "vacio"},
                        {"Plantilla video final", "vacio"},
                        {"tipo de camara", "gopro"},
                        {"WiFi Password", "12345678"}
                    };

                    // A new file gets every default in "Key: Value" form, for example "FPS: 240".
                    // No repair step runs on this path.
                    if (!File.Exists(confFile))
                    {
                        // Crear archivo nuevo con valores por defecto
                        var lines = new List<string>();
                        foreach (var kv in defaults)
                        {
                            lines.Add($"{kv.Key}: {kv.Value}");
                        }
                        File.WriteAllLines(confFile, lines, Encoding.UTF8);
                    }
                    else
                    {
                        // Verificar que tenga todas las claves
                        var lines = new List<string>(File.ReadAllLines(confFile, Encoding.UTF8));
                        // Holds normalized keys, so "Duración" and "duracion" count as the same
                        // setting. A line whose first colon is at position 0, or that has no
                        // colon, is not treated as a key line.
                        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < lines.Count; i++)
                        {
                            int colon = lines[i].IndexOf(':');
                            if (colon > 0)
                            {
                                string k = lines[i].Substring(0, colon).Trim();
                                existingKeys.Add(NormalizeKey(k));
                            }
                        }

                        bool modified = false;

                        // Forzar "no" en servidor local y sincronizar drive al iniciar
                        UpdateConfigInternal(lines, "servidor local", "no", ref modified);
                        // Each call either rewrites the existing line or appends a new one, and
                        // always sets modified. As a result, an existing file is always rewritten
                        // on startup, with local server and drive sync switched off.
                        UpdateConfigInternal(lines, "sincronizar drive", "no", ref modified);

                        // Verificar si las carpetas de guardado existen. Si no, reescribimos las rutas correctas.
                        string currentEdit = ReadConfigFromLines(lines, "Carpeta Editados");
                        // A saved folder that is blank or no longer exists is replaced by the
                        // default chosen above, so later writers always get a folder that existed
                        // at startup.
                        if (string.IsNullOrWhiteSpace(currentEdit) || !Directory.Exists(currentEdit))
                        {
                            UpdateConfigInternal(lines, "Carpeta Editados", defEditPath, ref modified);
                        }

                        string currentOrig = ReadConfigFromLines(lines, "Carpeta Guardado");
                        if (string.IsNullOrWhiteSpace(currentOrig) || !Directory.Exists(currentOrig))
                        {
                            UpdateConfigInternal(lines, "Carpeta Guardado", defOrigPath, ref modified);
                        }

                        // The key set is rebuilt because the updates above may have appended
                        // lines. Without this rebuild, those keys would be appended a second time
                        // in the next loop.
                        existingKeys.Clear();
                        for (int i = 0; i < lines.Count; i++)
                        {
                            int colon = lines[i].IndexOf(':');
                            if (colon > 0)
                            {
                                string k = lines[i].Substring(0, colon).Trim();
                                existingKeys.Add(NormalizeKey(k));
                            }
                        }

                        // Adds only defaults that are still missing, leaving every existing value
                        // as it is. A file written with fewer keys picks up new settings this way.
                        foreach (var kv in defaults)
                        {
                            if (!existingKeys.Contains(NormalizeKey(kv.Key)))
                            {
                                lines.Add($"{kv.Key}: {kv.Value}");
                                existingKeys.Add(NormalizeKey(kv.Key));
                                modified = true;
                            }
                        }

                        // Eliminar claves duplicadas y líneas vacías que puedan quedar en el archivo
                        var cleanedLines = new List<string>();
                        // Keeps the first line for each normalized key and drops later ones.
                        // Because UpdateConfigInternal rewrites the first match, the kept line is
                        // the one that was just updated. Blank lines are dropped, and other
                        // non-key text is kept.
                        var finalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < lines.Count; i++)
                        {
                            int colon = lines[i].IndexOf(':');
                            if (colon > 0)
                            {
                                string k = lines[i].Substring(0, colon).Trim();
                                string normalizedK = NormalizeKey(k);
                                if (!finalKeys.Contains(normalizedK))
                                {
                                    finalKeys.Add(normalizedK);
                                    cleanedLines.Add(lines[i]);
                                }
                                else
                                {
                                    modified = true; // Se eliminó un duplicado
                                }
                            }
                            else
                            {
                                if (!string.IsNullOrWhiteSpace(lines[i]))
                                {
                                    cleanedLines.Add(lines[i]);
                                }
                            }
                        }
                        lines = cleanedLines;

                        // Lines are always written as UTF-8, which keeps accented keys such as
                        // "Resolución" readable on the next startup.
                        if (modified)
                        {
                            File.WriteAllLines(confFile, lines, Encoding.UTF8);
                        }
                    }

                    // These two run only when the settings step did not throw, since an exception
                    // above jumps straight to the catch.
                    EnsureDefaultEfectosJson();
                    EnsureDefaultLanXml();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ConfigService] Error en EnsureDefaultConfig: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Each effects line holds three numbers separated by whitespace. LoadEffectsSpeeds reads
        /// only the third one, as the speed for that segment. An existing file is never touched.
        /// </summary>
        private static void EnsureDefaultEfectosJson()
        {
            try
            {
                string efPath = Path.Combine(GetConfigDir(), "efectos.json");
                if (!File.Exists(efPath))
                {
                    // Copiar desde el antiguo si existe
                    string personalDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string oldPath = Path.Combine(personalDocs, "Evo 360 Software", "config", "efectos.json");
                    // Copying keeps the effect speeds from the other folder tree instead of
                    // replacing them with the uniform defaults below.
                    if (File.Exists(oldPath))
                    {
                        File.Copy(oldPath, efPath, true);
                    }
                    else
                    {
                        // Generar predeterminados
                        string[] defaultEffects = new string[]
                        {
                            "0.0 0.1 1.00",
                            "0.1 0.2 1.00",
                            "0.2 0.3 1.00",
                            "0.3 0.4 1.00",
                            "0.4 0.5 1.00",
                            "0.5 0.6 1.00",
                            "0.6 0.7 1.00",
                            "0.7 0.8 1.00",
                            "0.8 0.9 1.00",
                            "0.9 1.0 1.00"
                        };
                        // Ten segments at speed 1.00 leave the estimated final length equal to the
                        // target duration. Any failure here is swallowed, and the caller carries
                        // on.
                        File.WriteAllLines(efPath, defaultEffects, Encoding.UTF8);
                    }
                }
            }
            catch { }
        }

        private static void EnsureDefaultLanXml()
        {
            try
            {
                // Writes a wireless network profile in XML only when none exists yet, so edits to
                // the file are kept. Errors are swallowed.
                string lanPath = Path.Combine(GetConfigDir(), "lan.xml");
                if (!File.Exists(lanPath))
                {
                    string defaultLan = "<?xml version=\"1.0\"?>\n" +
                        "<WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\">\n" +
                        "\t<name>Sysavan_HOTSPOT</name>\n" +
                        "\t<SSIDConfig>\n" +
                        "\t\t<SSID>\n" +
                        "\t\t\t<name>Sysavan_HOTSPOT</name>\n" +
                        "\t\t</SSID>\n" +
                        "\t</SSIDConfig>\n" +
                        "\t<connectionType>ESS</connectionType>\n" +
                        "\t<connectionMode>manual</connectionMode>\n" +
                        "\t<MSM>\n" +
                        "\t\t<security>\n" +
                        "\t\t\t<authEncryption>\n" +
                        "\t\t\t\t<authentication>WPA2PSK</authentication>\n" +
                        "\t\t\t\t<encryption>AES</encryption>\n" +
                        "\t\t\t\t<useOneX>false</useOneX>\n" +
                        "\t\t\t</authEncryption>\n" +
                        "\t\t\t<sharedKey>\n" +
                        "\t\t\t\t<keyType>passPhrase</keyType>\n" +
                        "\t\t\t\t<protected>false</protected>\n" +
                        "\t\t\t\t<keyMaterial>12345678</keyMaterial>\n" +
                        "\t\t\t</sharedKey>\n" +
                        "\t\t</security>\n" +
                        "\t</MSM>\n" +
                        "</WLANProfile>";
                    File.WriteAllText(lanPath, defaultLan, Encoding.UTF8);
                }
            }
            catch { }
        }

        /// <summary>
        /// Actualiza o crea una clave en el archivo configurations.json
        /// </summary>
        public static void UpdateConfig(string key, string value)
        {
            // Unlike EnsureDefaultConfig, this method does not catch, so read and write errors
            // reach the caller.
            lock (_syncLock)
            {
                string confFile = GetConfigFilePath();
                string dir = Path.GetDirectoryName(confFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // A missing file is handled as an empty list, so the first update produces a file
                // holding just that one key.
                var lines = File.Exists(confFile) ? new List<string>(File.ReadAllLines(confFile, Encoding.UTF8)) : new List<string>();
                bool modified = false;
                UpdateConfigInternal(lines, key, value, ref modified);

                // In practice modified is always true after UpdateConfigInternal, so every call
                // rewrites the file.
                if (modified || !File.Exists(confFile))
                {
                    File.WriteAllLines(confFile, lines, Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Finds the first line whose normalized key matches and replaces the whole line. The key
        /// is written exactly as the caller passed it, so the stored spelling can change, for
        /// example from "duracion" to "Duración". If nothing matches, a new line is appended. The
        /// modified flag is set even when the value is unchanged.
        /// </summary>
        private static void UpdateConfigInternal(List<string> lines, string key, string value, ref bool modified)
        {
            string normalizedKey = NormalizeKey(key);
            bool found = false;
            for (int i = 0; i < lines.Count; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    string cKey = lines[i].Substring(0, colon).Trim();
                    if (string.Equals(NormalizeKey(cKey), normalizedKey, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = $"{key}: {value}";
                        found = true;
                        modified = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                lines.Add($"{key}: {value}");
                modified = true;
            }
        }

        /// <summary>
        /// Lee el valor de una clave en configurations.json
        /// </summary>
        public static string ReadConfig(string key)
        {
            // If the file is missing, defaults are rebuilt under the same lock, because the lock
            // is reentrant. Null is returned only when the file still does not exist afterwards.
            lock (_syncLock)
            {
                string confFile = GetConfigFilePath();
                if (!File.Exists(confFile))
                {
                    EnsureDefaultConfig();
                    if (!File.Exists(confFile)) return null;
                }

                var lines = File.ReadAllLines(confFile, Encoding.UTF8);
                return ReadConfigFromLines(lines, key);
            }
        }

        /// <summary>
        /// The line is split at its first colon, so values may contain colons. For example,
        /// "Carpeta Editados: D:\Videos" yields the key "Carpeta Editados" and the value
        /// "D:\Videos". Returns the trimmed value of the first match, or null if no line matches.
        /// </summary>
        private static string ReadConfigFromLines(IEnumerable<string> lines, string key)
        {
            string normalizedKey = NormalizeKey(key);
            foreach (var line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    string cKey = line.Substring(0, colon).Trim();
                    if (string.Equals(NormalizeKey(cKey), normalizedKey, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(colon + 1).Trim();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Null or empty input gives an empty string, which never matches a real key. For example,
        /// " Duración " becomes "duracion", so keys that differ only in accents, case or outer
        /// spaces are treated as one setting.
        /// </summary>
        private static string NormalizeKey(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // 1. Normalizar a forma de descomposición (separa la "o" de los acentos)
            var normalized = text.Normalize(NormalizationForm.FormD);
            // 2. Eliminar caracteres diacríticos (acentos, diéresis)
            var sb = new StringBuilder();
            foreach (var c in normalized)
            {
                // FormD splits an accented letter into a base letter followed by NonSpacingMark
                // characters. Dropping those marks leaves only the base letter, so "ó" turns into
                // "o".
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            // 3. Volver a forma compuesta, a minúsculas y sin espacios extra
            return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant().Trim();
        }

        /// <summary>
        /// Calcula la duración teórica del video final basado en la configuración actual
        /// de duración objetivo y velocidades de los efectos activos.
        /// </summary>
        public static double GetDuracionFinalVideoEstimada()
        {
            // Any exception returns 10.0. Every other path returns a value rounded to one decimal
            // place.
            try
            {
                // 1. Valor guardado, usado como respaldo si el cálculo no es válido
                string duracionFinalCalculada = ReadConfig("Duración final");
                
                // 2. Leer la duración objetivo general
                string durObj = ReadConfig("Duración") ?? "10";
                // Values are parsed with the invariant culture and no thousands separator, so "7,5"
                // is unreadable. A non-positive or unreadable value falls back to 10.
                if (!double.TryParse(durObj, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double targetDuration) || targetDuration <= 0)
                    targetDuration = 10.0;

                // 3. Cargar velocidades de los efectos activos
                double[] speeds = LoadEffectsSpeeds();
                // The target length is split into ten equal segments, one per effects line. Each
                // segment lasts segment / speed. For example, with a target of 10, every speed at
                // 1.0 except one at 0.5 gives 9 × 1 + 1 / 0.5 = 11.
                double segment = targetDuration / 10.0;
                double totalCalc = 0.0;

                for (int i = 0; i < 10; i++)
                {
                    // A missing array, a missing index or a non-positive speed counts as 1.0,
                    // which also prevents division by zero.
                    double s = (speeds != null && i < speeds.Length && speeds[i] > 0) ? speeds[i] : 1.0;
                    totalCalc += segment / s;
                }

                // 4. Multiplicar si tiene efecto Boomerang activo
                if (ReadConfig("Efecto boomerang") == "1")
                {
                    // Reached only when the stored value is exactly "1" after trimming, compared
                    // ordinally. The doubling turns 11 into 22 in the example above.
                    totalCalc *= 2.0;
                }

                // With a positive target and positive speeds, the total is positive. The stored
                // "Duración final" and then the target duration are the fallbacks for a total of
                // zero or less.
                if (totalCalc <= 0)
                {
                    // Fallback a parsing directo del valor guardado
                    if (double.TryParse(duracionFinalCalculada, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double parsedVal) && parsedVal > 0)
                    {
                        return Math.Round(parsedVal, 1);
                    }

                    return Math.Round(targetDuration, 1);
                }

                // Si el cálculo dinámico es válido, devolverlo redondeado
                return Math.Round(totalCalc, 1);
            }
            catch
            {
                return 10.0;
            }
        }

        /// <summary>
        /// Lee las 10 velocidades de efectos.json activo (compatible con el legacy de evo360).
        /// </summary>
        public static double[] LoadEffectsSpeeds()
        {
            // Starts at ten speeds of 1.0, so a missing file, a short file or a bad line leaves
            // that segment unchanged. The array always has length 10.
            double[] speeds = new double[10];
            for (int i = 0; i < 10; i++) speeds[i] = 1.0;

            try
            {
                // The file in this class's config folder comes first. The same file in the other
                // Documents folder tree is used only when this one is missing.
                string efPath = Path.Combine(GetConfigDir(), "efectos.json");
                if (!File.Exists(efPath))
                {
                    // Fallback a carpeta legacy de Evo360
                    string personalDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string oldPath = Path.Combine(personalDocs, "Evo 360 Software", "config", "efectos.json");
                    if (File.Exists(oldPath))
                    {
                        efPath = oldPath;
                    }
                }

                if (File.Exists(efPath))
                {
                    string[] lines = File.ReadAllLines(efPath);
                    // Line index maps directly to segment index, so a blank line still uses up a
                    // segment slot and keeps that segment at 1.0. Lines after the tenth are
                    // ignored.
                    for (int i = 0; i < lines.Length && i < 10; i++)
                    {
                        string line = lines[i].Trim();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 3)
                        {
                            // Parsed with the invariant culture, so "1.50" is read as 1.5.
                            // Unparsable or non-positive values keep the default 1.0.
                            if (double.TryParse(parts[2], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s))
                            {
                                if (s > 0) speeds[i] = s;
                            }
                        }
                    }
                }
            }
            catch { }

            return speeds;
        }
    }
}
