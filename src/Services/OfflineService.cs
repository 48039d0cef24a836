/*
 * Stores JSON files in a per-user folder under roaming application data: cached master data keyed
 * by centre or matricule, the COM port setting, and a queue of records waiting for the server. All
 * reads and writes go through Write and Read, which swallow I/O and JSON errors unless called in
 * strict mode. Only the queue's add and remove use strict mode, so a failed update throws instead
 * of silently losing records. IsNetworkError lets callers decide whether a failed API call should
 * be queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SerialPortWPF.Models;

namespace SerialPortWPF.Services
{
    /// <summary>
    /// Local persistence (%AppData%\ZammalBascula):
    ///  1) A CACHE of the master data (suppliers, chauffeurs, totals) and the
    ///     saved COM port, so a later outage doesn't lose them.
    ///  2) An OFFLINE QUEUE of records waiting to be pushed back to the server
    ///     when the connection returns.
    /// </summary>
    public static class OfflineService
    {
        private static readonly string _dir;

        static OfflineService()
        {
            // A failure to create the folder is ignored; later non-strict writes then fail
            // silently and reads return null.
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxvetraBascula");
            try
            {
                if (!Directory.Exists(_dir)) Directory.CreateDirectory(_dir);
            }
            catch { }
        }

        /// <summary>
        /// Each name maps to one file, so "totals_" + centre C1 gives totals_C1.json; the key is
        /// used as is in the file name.
        /// </summary>
        private static string CachePath(string name) => Path.Combine(_dir, name + ".json");
        private const string QueueFile = "pending_queue";
        private const string SettingsFile = "settings";

        // strict: a failure reaches the caller (the queue), else it is ignored (cache, settings).
        private static void Write<T>(string name, T data, bool strict = false)
        {
            // The exception filter lets strict callers see the error, while other callers lose the
            // write without notice.
            try { File.WriteAllText(CachePath(name), JsonConvert.SerializeObject(data, Formatting.Indented)); }
            catch when (!strict) { }
        }

        private static T Read<T>(string name, bool strict = false) where T : class
        {
            try
            {
                string p = CachePath(name);
                // A missing file gives null, not an empty object, and a file containing JSON null
                // also deserializes to null.
                return File.Exists(p) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(p)) : null;
            }
            catch when (!strict) { return null; }
        }

        // ----------------------------------------------------------------
        // Cache: set-up data
        // ----------------------------------------------------------------
        public static void SaveFournisseurs(string centre, List<Fournisseur> list) =>
            Write("fournisseurs_" + centre, list);
        public static List<Fournisseur> LoadFournisseurs(string centre) =>
            Read<List<Fournisseur>>("fournisseurs_" + centre);

        public static void SaveChauffeurs(string matricule, List<ChauffeurVehicule> list) =>
            Write("chauffeurs_" + matricule, list);
        public static List<ChauffeurVehicule> LoadChauffeurs(string matricule) =>
            Read<List<ChauffeurVehicule>>("chauffeurs_" + matricule);

        public static void SaveTotals(string centre, TotalQte totals) =>
            Write("totals_" + centre, totals);
        public static TotalQte LoadTotals(string centre) =>
            Read<TotalQte>("totals_" + centre);

        // ----------------------------------------------------------------
        // Offline queue
        // ----------------------------------------------------------------
        public static int PendingCount => LoadQueue().Count;

        /// <summary>
        /// Never returns null; a missing queue, or in non-strict mode an unreadable one, yields an
        /// empty list.
        /// </summary>
        public static List<PendingRecord> LoadQueue(bool strict = false)
        {
            var q = Read<List<PendingRecord>>(QueueFile, strict);
            return q ?? new List<PendingRecord>();
        }

        /// <summary>Throws when the queue file can't be read or written: it is then left as it was.</summary>
        public static void Enqueue(PendingRecord record)
        {
            // Rewrites the whole file; if the strict read fails, it throws before anything is
            // written.
            var q = LoadQueue(true);
            q.Add(record);
            Write(QueueFile, q, true);
        }

        public static void RemoveFromQueue(string id)
        {
            var q = LoadQueue(true);
            // Removes every record with that Id; an unknown Id still rewrites the file unchanged.
            q.RemoveAll(r => r.Id == id);
            Write(QueueFile, q, true);
        }

        /// <summary>
        /// This call is not strict, so a failed clear is silent and the old queue stays.
        /// </summary>
        public static void ClearQueue() => Write(QueueFile, new List<PendingRecord>());

        // ----------------------------------------------------------------
        // Persisted scale settings (COM port survives restarts)
        // ----------------------------------------------------------------
        public static string LoadComPort() =>
            (Read<AppSettings>(SettingsFile) ?? new AppSettings()).ComPort ?? "";

        public static void SaveComPort(string port)
        {
            // A missing or unreadable settings file starts from a new AppSettings, and a null port
            // is stored as an empty string.
            var s = Read<AppSettings>(SettingsFile) ?? new AppSettings();
            s.ComPort = port ?? "";
            Write(SettingsFile, s);
        }

        /// <summary>True when the exception is a connectivity failure
        /// (no network / server unreachable / timeout) rather than an
        /// application error.</summary>
        public static bool IsNetworkError(Exception ex)
        {
            if (ex == null) return false;
            if (ex is System.Net.Http.HttpRequestException ||
                ex is System.Threading.Tasks.TaskCanceledException ||
                ex is System.Net.WebException)
                return true;
            // Walks the InnerException chain, so an exception wrapping an HttpRequestException two
            // levels down still returns true. TaskCanceledException is included because HttpClient
            // reports its timeout that way.
            return ex.InnerException != null && IsNetworkError(ex.InnerException);
        }

        private class AppSettings
        {
            public string ComPort { get; set; } = "";
        }
    }
}
