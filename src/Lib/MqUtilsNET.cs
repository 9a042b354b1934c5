/*
 * Shared helpers for the census code: install folders from application settings, an append-only
 * text event log and a process-wide key/value store. There are also null-tolerant conversions used
 * throughout the data classes, JSON and URI helpers, and a way to save an uploaded request body to
 * disk. The log depends on the folder helpers: each log write resolves ServerFolder again and
 * creates its Logs folder if needed.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Web;
using Newtonsoft.Json;

namespace MqUtilsNET
{
    /// <summary>Install folders, from the appSettings ServerFolder and WebTemplatesFolder, relative to the application's base folder.</summary>
    public static class BRAVOVIOInstallationPaths
    {
        public static string ServerFolder() => Folder("ServerFolder");

        public static string WebTemplatesFolder() => Folder("WebTemplatesFolder");

        /// <summary>
        /// A missing setting gives the base folder itself. An absolute setting replaces the base,
        /// because Path.Combine keeps it, and GetFullPath resolves any ".." parts.
        /// </summary>
        static string Folder(string setting) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[setting] ?? ""));
    }

    /// <summary>The census event log: one line per event in ServerFolder()/Logs/census.log.</summary>
    public static class MqEventLog
    {
        /// <summary>
        /// The level is only written into each line; no level is filtered out.
        /// </summary>
        public enum EventLogLevel { Basic, Minor, Detailed, Debug, VerboseDebug1 }

        /// <summary>
        /// Serializes appends across the threads of this process so that log lines do not
        /// interleave.
        /// </summary>
        static readonly object _lock = new object();

        public static void LogError(Exception ex) => Write("ERROR", ex.ToString(), EventLogLevel.Basic);
        public static void LogError(string message) => Write("ERROR", message, EventLogLevel.Basic);
        public static void LogError(string message, EventLogLevel level) => Write("ERROR", message, level);
        public static void LogWarning(string message) => Write("WARNING", message, EventLogLevel.Basic);
        public static void LogWarning(string message, EventLogLevel level) => Write("WARNING", message, level);
        public static void LogInformation(string message) => Write("INFO", message, EventLogLevel.Basic);
        public static void LogInformation(string message, EventLogLevel level) => Write("INFO", message, level);
        /// <summary>
        /// The method name prefixes the message, so "started" from Open is logged as "Open:
        /// started".
        /// </summary>
        public static void LogInformation(string message, EventLogLevel level, string method, string sourcePath) => Write("INFO", method + ": " + message, level);

        static void Write(string kind, string message, EventLogLevel level)
        {
            try
            {
                string folder = Path.Combine(BRAVOVIOInstallationPaths.ServerFolder(), "Logs");
                lock (_lock)
                {
                    Directory.CreateDirectory(folder);
                    // Each event is one line: local time, kind, level in brackets and the message,
                    // such as "ERROR [Basic] text" after the timestamp.
                    File.AppendAllText(Path.Combine(folder, "census.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
        }
    }

    /// <summary>Application-wide values, filled at start from the census settings.</summary>
    public static class GlobalVariables
    {
        static readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// A null value is stored as empty, so Get never returns null.
        /// </summary>
        public static void Set(string key, string value) => _values[key] = value ?? "";
        public static void Set(string key, int value) => Set(key, value.ToString());
        /// <summary>
        /// An unknown key reads as empty, and GetL then reads it as 0.
        /// </summary>
        public static string Get(string key) => _values.TryGetValue(key, out string value) ? value : "";
        public static int GetL(string key) => Get(key).IfNullL();
    }

    public static class MqCenUtils
    {
        /// <summary>
        /// DBNull counts as null, so database NULLs read as empty text.
        /// </summary>
        public static string IfNull(this object value) => value == null || value is DBNull ? "" : value.ToString();

        /// <summary>The value as an integer; 0 when it is empty or not a number.</summary>
        public static int IfNullL(this object value) => int.TryParse(value.IfNull().Trim(), out int result) ? result : 0;

        /// <summary>
        /// Parses as a double under the current culture, so "1.5" and "1e3" count as numeric even
        /// though IfNullL reads them as 0. Find("1.5") therefore looks up field ID 0. A null value
        /// gives false.
        /// </summary>
        public static bool IsNumeric(this string value) => double.TryParse(value, out _);
    }

    public static class VNString
    {
        public static string JSON_Serialize(object value) => JsonConvert.SerializeObject(value);
    }

    public static class URI
    {
        /// <summary>
        /// Exactly one slash joins the parts, so "base/" and "/a" give "base/a".
        /// </summary>
        public static string Combine(string baseUri, string path) => baseUri.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    public static class HTTPFileUpload
    {
        /// <summary>Saves the posted file, or the request body when no file is posted, as folder/fileName.</summary>
        public static string SaveToFile(HttpRequestBase request, string fileName, string folder)
        {
            // The folder is created if needed, and File.Create overwrites any existing file of
            // that name.
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, fileName);
            // Only the first posted file is saved; when no file is posted, the raw request body is
            // copied instead.
            Stream source = request.Files.Count > 0 ? request.Files[0].InputStream : request.InputStream;
            using (FileStream target = File.Create(path))
            {
                source.CopyTo(target);
            }
            return path;
        }
    }
}
