/*
 * Integration tests that run ApiService against the in-process stub server started by
 * ServerFixture. xUnit creates the fixture once for the test class and disposes it afterwards.
 * Each test checks one area end to end: login, ping and the success event, the work schedule, the
 * version answer and installer download, driver saving, and a saved delivery showing in totals,
 * daily rows, analysis and PDFs. The tests share the stub's in-memory data, so they compare
 * against values read before a change, or use unique names, rather than assume an empty state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using SerialPortWPF.Services;
using Xunit;

namespace SerialPortWPF.Tests
{
    /// <summary>Starts the central server's stand-in where the tests' App.config points ApiService.</summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// The listener prefix is the ApiBaseUrl setting, so the server answers where the test
        /// configuration points. data.json is read from the test output folder.
        /// </summary>
        private readonly ApiServer.StubServer _server = ApiServer.StubServer.Start(
            ConfigurationManager.AppSettings["ApiBaseUrl"],
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));

        // Made once, first: under Mono, the first HttpUtility.UrlEncode that has something to
        // escape swaps in System.Web's configuration, and appSettings reads empty after it.
        public ApiService Api { get; } = new ApiService();

        public void Dispose() => _server.Dispose();
    }

    public class ApiServiceTests : IClassFixture<ServerFixture>
    {
        private readonly ApiService _api;

        public ApiServiceTests(ServerFixture server) { _api = server.Api; }

        /// <summary>
        /// Checks only the first five bytes for the PDF header; an array shorter than five bytes
        /// throws rather than returning false.
        /// </summary>
        private static bool IsPdf(byte[] bytes) =>
            bytes != null && Encoding.ASCII.GetString(bytes, 0, 5) == "%PDF-";

        [Fact]
        public async Task Login_gives_the_centre_and_refuses_a_wrong_password()
        {
            var ok = await _api.LoginCentreAsync("C01", "1234");
            Assert.True(ok.Success);
            Assert.Equal("C01", ok.CentreId);
            Assert.False(string.IsNullOrEmpty(ok.UserName));

            var refused = await _api.LoginCentreAsync("C01", "wrong");
            Assert.False(refused.Success);
            Assert.False(string.IsNullOrEmpty(refused.Message));
        }

        [Fact]
        public async Task Ping_answers_and_a_call_raises_ApiCallSucceeded()
        {
            // ForceReconnectAsync must return true, which needs the stub to answer its Ping route.
            Assert.True(await _api.ForceReconnectAsync());

            int raised = 0;
            Action onSuccess = () => raised++;
            // ApiCallSucceeded is static, so the handler is removed in finally and later tests
            // don't count into it.
            ApiService.ApiCallSucceeded += onSuccess;
            try { await _api.GetWorkScheduleForCentreAsync("C01"); }
            finally { ApiService.ApiCallSucceeded -= onSuccess; }
            Assert.True(raised > 0);
        }

        [Fact]
        public async Task Work_schedule_of_the_centre()
        {
            var rows = await _api.GetWorkScheduleForCentreAsync("C01");
            // Expects exactly the days 0 through 6, in that order, each starting at 00:00.
            Assert.Equal(Enumerable.Range(0, 7), rows.Select(r => r.Jour));
            Assert.All(rows, r => Assert.Equal("00:00", r.HeureDebut));
        }

        [Fact]
        public async Task Version_answer_and_the_installer_download()
        {
            var info = await _api.CheckVersionAsync();
            Assert.False(string.IsNullOrEmpty(info.LatestVersion));

            var reported = new List<double>();
            // SyncProgress is used instead of Progress<T> so every report is recorded before the
            // await ends, and the last one can be checked as 1.0.
            string path = await UpdateService.DownloadInstallerAsync(info.DownloadUrl, new SyncProgress(reported.Add));
            Assert.True(new FileInfo(path).Length > 0);
            Assert.Equal(1.0, reported.Last());
        }

        [Fact]
        public async Task Driver_and_truck_are_saved_once_for_a_supplier()
        {
            var supplier = (await _api.GetFournisseurListAsync("C01")).First();
            // A GUID in the name keeps this driver unique, since the stub's driver lists persist
            // in memory across tests.
            string driver = "Driver " + Guid.NewGuid().ToString("N");

            // 1 means added, 2 means the same driver and truck pair already exists, and 0 means an
            // unknown supplier, as the stub's SaveDriver returns.
            Assert.Equal(1, await _api.SaveChauffeurCamionAsync(supplier.Matricule, driver, "123 TU 4567"));
            Assert.Equal(2, await _api.SaveChauffeurCamionAsync(supplier.Matricule, driver, "123 TU 4567"));
            Assert.Equal(0, await _api.SaveChauffeurCamionAsync("no-such-supplier", driver, "123 TU 4567"));

            var drivers = await _api.GetChauffeurListAsync(supplier.Matricule);
            Assert.Equal("123 TU 4567", drivers.Single(d => d.Chauffeur == driver).Camion);
        }

        [Fact]
        public async Task Saved_delivery_shows_in_totals_daily_rows_analysis_and_reports()
        {
            // Read first because other runs may already have added deliveries to this centre's
            // totals.
            double before = double.Parse((await _api.GetTotalQteCentreAsync("C01")).Somme);

            // The quantity "012345" has a leading zero, and it must still count as 12345 in the
            // sums.
            var saved = await _api.SaveAndPrintSerialAsync("C01", "F002", "Salah Trabelsi", "012345",
                "Karim", "55 TU 100", "1.030", "3.4", "16", "6.7", "3.1", "0");
            Assert.True(IsPdf(Convert.FromBase64String(saved.Pdf)));

            Assert.Equal(before + 12345, double.Parse((await _api.GetTotalQteCentreAsync("C01")).Somme));
            var culture = CultureInfo.CurrentCulture;
            // Only the synchronous start of the call runs under ar-SA, where any date formatted
            // with the current culture uses a Hijri calendar. The total must still match, and the
            // await happens after the culture is restored.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");   // a Hijri calendar
            Task<Models.TotalQte> hijri;
            try { hijri = _api.GetTotalQteCentreAsync("C01"); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(before + 12345, double.Parse((await hijri).Somme));
            // The check is >= because the stub's daily row sums all of the supplier's deliveries
            // that day, not just this one.
            Assert.Contains(await _api.GetDailyDeliveryAsync("C01"), r => double.Parse(r.Somme) >= 12345);
            var row = (await _api.GetAnalyseListAsync("C01")).Single(r => r.n_bonc == saved.n_bonc);
            Assert.Equal("F002", row.Matricule_emp);
            Assert.Equal("3.4", row.MG);
            Assert.True(row.HasAnalyse);

            // The ID and n_bonc pair selects the delivery in the stub's ReportPdf. An unknown pair
            // gets a 404, which GetReportPdfAsync must turn into null, as the last assert checks.
            Assert.True(IsPdf(await _api.GetReportPdfAsync(row.Matricule_emp, row.Nom, row.Qte, row.n_bonc, row.ID, "C01")));
            Assert.True(IsPdf(await _api.GetDailyDeliveryPdfAsync("C01")));
            Assert.Null(await _api.GetReportPdfAsync("F002", "x", "1", "999999", "A999999", "C01"));
        }

        /// <summary>Progress&lt;T&gt; reports on the thread pool; this one reports in line.</summary>
        private sealed class SyncProgress : IProgress<double>
        {
            /// <summary>
            /// Reports go straight to the callback on the calling thread, with no context capture.
            /// </summary>
            private readonly Action<double> _report;
            public SyncProgress(Action<double> report) { _report = report; }
            public void Report(double value) => _report(value);
        }
    }
}
