/*
 * Tests OfflineService's static, file-backed state: the per-centre cache of suppliers and drivers,
 * the queue of pending records, the saved COM port, and how errors are sorted into network and
 * application faults. The service keeps its files in shared application data, so tests either use
 * a fresh GUID key, compare counts against what was already there, or save and restore what they
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using SerialPortWPF.Models;
using SerialPortWPF.Services;
using Xunit;

namespace SerialPortWPF.Tests
{
    public class OfflineServiceTests
    {
        [Fact]
        public void Cache_round_trip_and_missing_entry()
        {
            // A fresh key per run keeps this cache entry apart from earlier runs and real data,
            // and makes "none" plus the key surely absent, for which null is expected rather than
            // an empty list.
            string centre = "T" + Guid.NewGuid().ToString("N");
            OfflineService.SaveFournisseurs(centre, new List<Fournisseur> { new Fournisseur { Matricule = "F1", Nom = "Ali" } });

            // Fournisseur's text form is expected as matricule, dash, name: F1 and Ali give "F1 -
            // Ali".
            Assert.Equal("F1 - Ali", Assert.Single(OfflineService.LoadFournisseurs(centre)).ToString());
            Assert.Null(OfflineService.LoadChauffeurs("none" + centre));
        }

        [Fact]
        public void Queue_keeps_records_until_removed()
        {
            string id = Guid.NewGuid().ToString("N");
            // Other records may already be queued, so the count is checked relative to this value,
            // not against one.
            int before = OfflineService.PendingCount;

            OfflineService.Enqueue(new PendingRecord { Id = id, CodeEmp = "F1", Qte = "120" });
            Assert.Equal(before + 1, OfflineService.PendingCount);
            // Reading the record back by Id shows that its fields, not only the count, survive the
            // round trip.
            Assert.Equal("120", OfflineService.LoadQueue().Single(r => r.Id == id).Qte);

            OfflineService.RemoveFromQueue(id);
            Assert.Equal(before, OfflineService.PendingCount);
        }

        [Fact]
        public void Queue_that_cannot_be_read_or_written_is_kept_and_the_record_refused()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxvetraBascula", "pending_queue.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Holds any existing queue so the finally block can put it back.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            // A JSON array cut off before it closes, so it cannot be parsed.
            const string cutShort = "[{\"Id\":\"a\",\"Qte\":\"120\"";
            try
            {
                File.WriteAllText(path, cutShort);
                Assert.ThrowsAny<Exception>(() => OfflineService.Enqueue(new PendingRecord { Id = "b" }));
                Assert.ThrowsAny<Exception>(() => OfflineService.RemoveFromQueue("a"));
                // Both calls must fail rather than treat the file as empty and overwrite it; the
                // unchanged text shows no queued record was lost.
                Assert.Equal(cutShort, File.ReadAllText(path));

                File.Delete(path);
                // A directory in place of the file makes the write itself fail.
                Directory.CreateDirectory(path);
                Assert.ThrowsAny<Exception>(() => OfflineService.Enqueue(new PendingRecord { Id = "b" }));
            }
            finally
            {
                // The directory must go first, or neither restoring nor deleting the file at that
                // path can succeed.
                if (Directory.Exists(path)) Directory.Delete(path);
                if (saved != null) File.WriteAllText(path, saved);
                else File.Delete(path);
            }
        }

        [Fact]
        public void Com_port_is_kept()
        {
            string old = OfflineService.LoadComPort();
            try
            {
                OfflineService.SaveComPort("COM7");
                Assert.Equal("COM7", OfflineService.LoadComPort());
            }
            finally { OfflineService.SaveComPort(old); }
        }

        [Fact]
        public void Network_errors_are_told_from_application_errors()
        {
            // The HTTP failure is wrapped in an AggregateException, so the check is expected to
            // look at inner exceptions.
            Assert.True(OfflineService.IsNetworkError(new AggregateException(new HttpRequestException("down"))));
            Assert.False(OfflineService.IsNetworkError(new InvalidOperationException("bad data")));
        }
    }
}
