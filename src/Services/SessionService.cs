/*
 * Keeps session data as JSON in the user's roaming application data folder and holds the last
 * loaded or saved value in Current.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SerialPortWPF.Models;

namespace SerialPortWPF.Services
{
    public static class SessionService
    {
        private static readonly string _path =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SerialPortWPF", "session.json");

        public static SessionData Current { get; private set; }

        public static SessionData Load()
        {
            try
            {
                if (File.Exists(_path))
                {
                    var json = File.ReadAllText(_path);
                    // Current changes only on a successful read; a missing or unreadable file
                    // returns null and leaves Current as it was.
                    Current = JsonConvert.DeserializeObject<SessionData>(json);
                    return Current;
                }
            }
            catch { }
            return null;
        }

        public static void Save(SessionData data)
        {
            // Set before writing, so the in-memory session remains even if the write fails; file
            // errors are ignored.
            Current = data;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JsonConvert.SerializeObject(data, Formatting.Indented));
            }
            catch { }
        }

        public static void Clear()
        {
            Current = null;
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }
    }
}
