// Stand-in for the central server: its routes, its seed data and what it keeps in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ApiServer
{
    public sealed class StubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefix;
        private readonly SeedData _data;
        private readonly List<Delivery> _deliveries = new List<Delivery>();
        private readonly Dictionary<string, List<DriverTruck>> _drivers = new Dictionary<string, List<DriverTruck>>();
        private readonly Dictionary<string, Func<NameValueCollection, object>> _routes;
        private int _lastBon;

        private StubServer(string prefix, SeedData data)
        {
            _prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _data = data;
            _routes = new Dictionary<string, Func<NameValueCollection, object>>(StringComparer.OrdinalIgnoreCase)
            {
                ["api/uc/Ping"] = q => true,
                ["api/uc/LoginCentre"] = Login,
                ["api/uc/GetWorkScheduleForCentre"] = q => CentreOf(q["centre"]).WorkSchedule,
                ["api/uc/GetVersion"] = q => new
                {
                    _data.Version.LatestVersion,
                    _data.Version.MinimumVersion,
                    DownloadUrl = _prefix + _data.Version.DownloadPath
                },
                ["api/uc/GetFournisseurListCentre"] = q => CentreOf(q["centre"]).Fournisseurs,
                ["api/uc/GetChauffeurListForEmp"] = q => DriversOf(SupplierOf(q["id"]).Matricule),
                ["api/uc/SaveChauffeurCamion"] = SaveDriver,
                ["api/uc/SaveAndPrintSerial"] = SaveDelivery,
                ["api/uc/GetTotalQteCentre"] = q => Sums(DeliveriesOf(q["centre"], q["date"])),
                ["api/uc/GetDailyDelivery"] = q => DailyRows(q["centre"], q["date"]),
                ["api/uc/GetDailyDeliveryPdf"] = DailyPdf,
                ["api/uc/GetAnalyseList"] = q => DeliveriesOf(q["centre"], null).Select(AnalyseRow).ToList(),
                ["api/uc/GetReportPdf"] = ReportPdf,
                [_data.Version.DownloadPath] = q => Encoding.ASCII.GetBytes(
                    "Stand-in installer for version " + _data.Version.LatestVersion + "\n" + new string('.', 200000))
            };
        }

        public static StubServer Start(string prefix, string dataPath)
        {
            var server = new StubServer(prefix, JsonConvert.DeserializeObject<SeedData>(File.ReadAllText(dataPath)));
            server._listener.Prefixes.Add(server._prefix);
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true, Name = "StubServer" }.Start();
            return server;
        }

        public void Dispose() => _listener.Close();

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try { Answer(ctx); }
                catch { }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            int status = 200;
            byte[] body;
            try
            {
                string route = ctx.Request.Url.AbsolutePath.Trim('/');
                if (!_routes.TryGetValue(route, out var handler)) throw new HttpError(404, "no route " + route);
                object result = handler(ctx.Request.QueryString);
                body = result as byte[] ?? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(result));
                res.ContentType = result is byte[] ? "application/octet-stream" : "application/json; charset=utf-8";
            }
            catch (HttpError e)
            {
                status = e.Status;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { e.Message }));
                res.ContentType = "application/json; charset=utf-8";
            }
            res.StatusCode = status;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }

        // ---------------- routes ----------------

        private object Login(NameValueCollection q)
        {
            var c = _data.Centres.FirstOrDefault(x => x.Code == q["code"]);
            if (c == null || c.Password != q["password"])
                return new { Success = false, Message = "رمز المركز أو كلمة المرور غير صحيحة" };
            return new { Success = true, Message = "", CentreId = c.Code, UserName = c.Name };
        }

        private object SaveDriver(NameValueCollection q)
        {
            var s = FindSupplier(q["matriculeEmp"]);
            if (s == null) return 0;
            var list = DriversOf(s.Matricule);
            if (list.Any(d => d.Chauffeur == q["chauffeur"] && d.Camion == q["camion"])) return 2;
            list.Add(new DriverTruck { Chauffeur = q["chauffeur"], Camion = q["camion"] });
            return 1;
        }

        private object SaveDelivery(NameValueCollection q)
        {
            var c = CentreOf(q["centre"]);
            var s = c.Fournisseurs.FirstOrDefault(x => x.Matricule == q["codeEmp"])
                    ?? throw new HttpError(404, "unknown supplier " + q["codeEmp"]);
            if (!double.TryParse(q["qte"], NumberStyles.Float, CultureInfo.InvariantCulture, out double qte))
                throw new HttpError(400, "bad quantity " + q["qte"]);
            var d = new Delivery
            {
                Centre = c.Code, Matricule = s.Matricule, Nom = q["nomEmp"] ?? s.Nom, Qte = qte,
                Chauffeur = q["chauffeur"], Camion = q["camion"], At = DateTime.Now,
                n_bonc = (++_lastBon).ToString(CultureInfo.InvariantCulture),
                Densite = q["densite"], MG = q["mg"], Acidite = q["acidite"], PH = q["ph"], MP = q["mp"], H2O = q["h2o"]
            };
            d.ID = "A" + d.n_bonc;
            _deliveries.Add(d);
            return new { d.n_bonc, Pdf = Pdf(DeliveryLines("Ticket", d)) };
        }

        private object DailyRows(string centre, string date) =>
            DeliveriesOf(centre, date).GroupBy(d => d.Matricule).Select(Sums).ToList();

        private object DailyPdf(NameValueCollection q)
        {
            var lines = new List<string> { "Daily delivery " + q["centre"] + " " + q["date"], "Morning / Evening / Total" };
            foreach (var g in DeliveriesOf(q["centre"], q["date"]).GroupBy(d => d.Matricule))
            {
                var sums = Sums(g);
                lines.Add(g.Key + " " + g.First().Nom + ": " + sums.Qte_matin + " / " + sums.Qte_Soir + " / " + sums.Somme);
            }
            return Pdf(lines);
        }

        private object ReportPdf(NameValueCollection q)
        {
            var d = DeliveriesOf(q["centre"], null).FirstOrDefault(x => x.ID == q["analyseId"] && x.n_bonc == q["nBonc"])
                    ?? throw new HttpError(404, "unknown delivery " + q["nBonc"]);
            return Pdf(DeliveryLines("Analysis report", d));
        }

        // ---------------- data ----------------

        private Centre CentreOf(string code) =>
            _data.Centres.FirstOrDefault(c => c.Code == code) ?? throw new HttpError(404, "unknown centre " + code);

        private Supplier FindSupplier(string matricule) =>
            _data.Centres.SelectMany(c => c.Fournisseurs).FirstOrDefault(s => s.Matricule == matricule);

        private Supplier SupplierOf(string matricule) =>
            FindSupplier(matricule) ?? throw new HttpError(404, "unknown supplier " + matricule);

        private List<DriverTruck> DriversOf(string matricule)
        {
            if (!_drivers.TryGetValue(matricule, out var list)) _drivers[matricule] = list = new List<DriverTruck>();
            return list;
        }

        /// <summary>The centre's deliveries, of one day ("dd/MM/yyyy") or of all days when date is null.</summary>
        private IEnumerable<Delivery> DeliveriesOf(string centre, string date)
        {
            CentreOf(centre);
            return _deliveries.Where(d => d.Centre == centre &&
                (date == null || d.At.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) == date));
        }

        /// <summary>Morning is before noon, evening from noon on.</summary>
        private static Totals Sums(IEnumerable<Delivery> deliveries)
        {
            double matin = deliveries.Where(d => d.At.Hour < 12).Sum(d => d.Qte);
            double soir = deliveries.Where(d => d.At.Hour >= 12).Sum(d => d.Qte);
            return new Totals { Qte_matin = Num(matin), Qte_Soir = Num(soir), Somme = Num(matin + soir) };
        }

        private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        private static object AnalyseRow(Delivery d) => new
        {
            Matricule_emp = d.Matricule, d.Nom, Qte = Num(d.Qte), d.n_bonc, d.ID,
            d.Densite, d.MG, d.Acidite, d.PH, d.MP, d.H2O
        };

        private static List<string> DeliveryLines(string title, Delivery d) => new List<string>
        {
            title + " - n. " + d.n_bonc, "Centre: " + d.Centre, "Date: " + d.At.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
            "Supplier: " + d.Matricule + " - " + d.Nom, "Quantity: " + Num(d.Qte),
            "Driver: " + d.Chauffeur + "  Truck: " + d.Camion,
            "Density: " + d.Densite + "  MG: " + d.MG + "  Acidity: " + d.Acidite,
            "PH: " + d.PH + "  MP: " + d.MP + "  H2O: " + d.H2O
        };

        /// <summary>The server's renderer is not here: a one-page PDF of plain text lines, base64 as the routes send it.</summary>
        private static string Pdf(IEnumerable<string> lines)
        {
            var text = new StringBuilder("BT /F1 12 Tf 50 790 Td 16 TL\n");
            foreach (var line in lines)
            {
                var safe = new string(line.Select(ch => ch < 32 || ch > 126 ? '?' : ch).ToArray());
                text.Append('(').Append(safe.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            text.Append("ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n")
               .Append(xref).Append("\n%%EOF\n");
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private sealed class HttpError : Exception
        {
            public int Status { get; }
            public HttpError(int status, string message) : base(message) { Status = status; }
        }
    }

    // ---------------- the stand-in's own types; JSON names meet SerialPortWPF's models ----------------

    public class SeedData
    {
        public List<Centre> Centres { get; set; }
        public VersionSeed Version { get; set; }
    }

    public class Centre
    {
        public string Code { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public List<Supplier> Fournisseurs { get; set; }
        public List<ScheduleRow> WorkSchedule { get; set; }
    }

    public class Supplier
    {
        public string Matricule { get; set; }
        public string Nom { get; set; }
    }

    public class ScheduleRow
    {
        public int Jour { get; set; }
        public string HeureDebut { get; set; }
        public string HeureFin { get; set; }
    }

    public class VersionSeed
    {
        public string LatestVersion { get; set; }
        public string MinimumVersion { get; set; }
        public string DownloadPath { get; set; }
    }

    public class DriverTruck
    {
        public string Chauffeur { get; set; }
        public string Camion { get; set; }
    }

    public class Totals
    {
        public string Qte_matin { get; set; }
        public string Qte_Soir { get; set; }
        public string Somme { get; set; }
    }

    public class Delivery
    {
        public string Centre, Matricule, Nom, Chauffeur, Camion, n_bonc, ID;
        public string Densite, MG, Acidite, PH, MP, H2O;
        public double Qte;
        public DateTime At;
    }
}
