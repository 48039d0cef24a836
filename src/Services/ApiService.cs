/*
 * Wraps the server's HTTP API for the application. Every call is a GET built from a base URL read
 * from app settings, a route and URL-encoded query parameters; it goes through one static
 * HttpClient and the reply is deserialized from JSON. A static constructor tunes the process-wide
 * ServicePointManager, creates the clients and starts a background ping. PingServerAsync later
 * reuses that ping, so connectivity checks share one in-flight request guarded by a lock. OS
 * network-change events drop pooled connections to the API host, restart the ping and raise
 * NetworkChanged, while each successful data call raises ApiCallSucceeded. The PDF methods decode
 * a base64 body and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using SerialPortWPF.Models;

namespace SerialPortWPF.Services
{
    /// <summary>
    /// Instances only hold the base URL; the HttpClients, the ping state and the events are static
    /// and shared by every instance in the process.
    /// </summary>
    public class ApiService
    {
        // A SINGLE shared HttpClient for all API calls.
        private static readonly HttpClient _http;

        /// <summary>
        /// Runs once, before the first use of ApiService. The _pingGate initializer is a static
        /// field initializer and has already run, so the locks below are valid even though the
        /// field is declared later.
        /// </summary>
        static ApiService()
        {
            // These ServicePointManager settings are process-wide on the .NET Framework stack and
            // also reach any other HttpWebRequest-based code in the application.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

            // This is the default cap per host for hosts without their own setting; the API host
            // is lowered to 5 further down.
            ServicePointManager.DefaultConnectionLimit = 20;
            ServicePointManager.Expect100Continue = false;
            // Redirects are followed up to five hops, and UseProxy false sends requests directly,
            // ignoring any system proxy.
            _http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
                UseProxy = false
            });
            // Short per-request timeout -> a dead/stale connection fails fast
            // instead of hanging.
            _http.Timeout = TimeSpan.FromSeconds(30);

            // ---- Separate client for the background ping to the SAME host as the API ----
            // The ping is what the app uses to tell "yes/no internet" (offline screen);
            // it is fired once at startup, then renewed on every network change.
            _pingHttp = new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                AllowAutoRedirect = false   // lightest request: no redirect logic
            });
            _pingHttp.Timeout = TimeSpan.FromSeconds(25);   // a hung ping ends, so the next one starts afresh

            // Uses the same key and fallback as the instance constructor, so the ping reaches the
            // host the data calls use; a trailing slash is trimmed before the route is appended.
            string apiBase = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://api.example";
            _pingUrl = apiBase.TrimEnd('/') + "/api/uc/Ping";

            // Any failure here, such as a malformed configured URL, is ignored and the defaults
            // above remain.
            try
            {
                // The service point is keyed by scheme, host and port, so these limits apply to
                // the API calls too, not only to the ping.
                var sp = ServicePointManager.FindServicePoint(new Uri(_pingUrl));
                // The lease timeout closes even busy connections after 60 s, so long sessions
                // regularly open fresh sockets; idle connections close after 2 minutes.
                sp.ConnectionLeaseTimeout = 60000;  // 60s
                sp.MaxIdleTime = 120000;            // 2 min
                sp.ConnectionLimit = 5;
            }
            catch { }

            // Fire the warmup ping in the background right away.
            FirePingInBackground();

            // React to network changes (WiFi up/down, adapter swap): immediately
            // re-establish connectivity.
            NetworkChange.NetworkAddressChanged += (s, e) => OnNetworkMayHaveChanged();
            // Each event clears _pingTask before firing, so one adapter change that raises both
            // events starts two ping requests and raises NetworkChanged twice; the handlers may
            // run on a background thread.
            NetworkChange.NetworkAvailabilityChanged += (s, e) => OnNetworkMayHaveChanged();
        }

        /// <summary>Raised after connectivity changes: pools were reset and a fresh ping started.</summary>
        public static event Action NetworkChanged;

        /// <summary>The OS reported a network change: drop the OLD connection and open a new one.</summary>
        private static void OnNetworkMayHaveChanged()
        {
            // Drop every pooled connection to OUR API host so the next request
            // can't reuse a socket that died with the previous network.
            try { ServicePointManager.FindServicePoint(new Uri(_pingUrl)).CloseConnectionGroup(string.Empty); }
            catch { }

            // Forget the old background ping result and start a fresh one.
            lock (_pingGate) _pingTask = null;
            // Runs after the pools are closed, so the new ping opens a connection on the current
            // network.
            FirePingInBackground();

            // Subscribers are invoked on the thread that delivered the OS notification, so UI
            // subscribers need to switch to their dispatcher.
            NetworkChanged?.Invoke();
        }

        private static readonly HttpClient _pingHttp;
        private static readonly string _pingUrl;
        /// <summary>
        /// The one shared ping, either running or last finished. It is null when none was started
        /// or the last one was discarded, and it is read and replaced only under _pingGate.
        /// </summary>
        private static Task<HttpResponseMessage> _pingTask;
        private static readonly object _pingGate = new object();

        /// <summary>
        /// Starts a background ping unless one is already running.
        /// </summary>
        private static void FirePingInBackground()
        {
            lock (_pingGate)
            {
                // A running ping is reused, so bursts of calls never stack requests. A finished
                // one, whether it succeeded, faulted or timed out, is replaced by a new request.
                // The result is not awaited here; PingServerAsync picks it up.
                if (_pingTask == null || _pingTask.IsCompleted)
                    _pingTask = _pingHttp.GetAsync(_pingUrl, HttpCompletionOption.ResponseHeadersRead);
            }
        }
        /// <summary>
        /// Holds the base URL without a trailing slash; Url appends '/' and then the route.
        /// </summary>
        private readonly string _base;

        public ApiService()
        {
            _base = (ConfigurationManager.AppSettings["ApiBaseUrl"] ?? "https://api.example").TrimEnd('/');
        }

        /// <summary>
        /// Builds base/route with an optional query string. For example, route api/uc/SaveStock
        /// with centre "C 1" and qte "12.5" yields base +
        /// /api/uc/SaveStock?centre=C+1&amp;qte=12.5, because UrlEncode turns a space into '+'.
        /// Pairs follow the dictionary's enumeration order.
        /// </summary>
        private string Url(string route, Dictionary<string, string> qs = null)
        {
            var sb = new StringBuilder(_base + "/" + route);
            // A null or empty dictionary adds no '?'.
            if (qs != null && qs.Count > 0)
            {
                sb.Append('?');
                foreach (var kv in qs)
                    sb.Append(HttpUtility.UrlEncode(kv.Key) + "=" + HttpUtility.UrlEncode(kv.Value) + "&");
                // Removes the '&' left after the last pair; this branch runs only when the loop
                // added at least one pair.
                sb.Length--;
            }
            return sb.ToString();
        }

        /// <summary>The server's date format: dd/MM/yyyy in the Gregorian calendar, whatever the user's culture.</summary>
        private static string ServerDate(DateTime date) =>
            date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Raised every time a request SUCCEEDS.
        /// </summary>
        public static event Action ApiCallSucceeded;

        /// <summary>
        /// Throws whatever GetStringAsync throws, including HttpRequestException for a non-success
        /// status and TaskCanceledException after the 30 s timeout; nothing is caught here.
        /// </summary>
        private async Task<T> GetAsync<T>(string route, Dictionary<string, string> qs = null)
        {
            string json = await _http.GetStringAsync(Url(route, qs)).ConfigureAwait(false);
            // Raised before deserializing, so a reply that then fails to parse still counts as the
            // server being reachable.
            ApiCallSucceeded?.Invoke();          // server answered → goes back online
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Serves endpoints whose reply is read as raw text. Trim('"') removes only the surrounding
        /// quote characters, so a reply of "B12" in quotes becomes B12, and escape sequences inside
        /// are left unchanged.
        /// </summary>
        private async Task<string> GetStringAsync(string route, Dictionary<string, string> qs = null)
        {
            string s = await _http.GetStringAsync(Url(route, qs)).ConfigureAwait(false);
            ApiCallSucceeded?.Invoke();          // server answered → goes back online
            return s.Trim('"');
        }

        /// <summary>
        /// Ping the server. Used to detect when the connection comes back up.
        /// True if the backend answered with any 2xx-4xx response (reachable),
        /// false on any network/timeout error.
        /// </summary>
        public async Task<bool> PingServerAsync()
        {
            // The task is captured inside the lock, so a concurrent reset cannot swap it between
            // choosing it and awaiting it; several callers can await the same request.
            Task<HttpResponseMessage> task;
            lock (_pingGate)
            {
                if (_pingTask == null || _pingTask.IsCompleted)
                    _pingTask = _pingHttp.GetAsync(_pingUrl, HttpCompletionOption.ResponseHeadersRead);
                task = _pingTask;
            }

            // When the 25 s limit runs out, the method returns false but leaves _pingTask running,
            // so the next call waits on the same request. Once _pingHttp's own 25 s timeout fails
            // that request, the next caller's catch clears it.
            try
            {
                // Give a slow network up to 25s to answer.
                if (await Task.WhenAny(task, Task.Delay(25000)).ConfigureAwait(false) != task)
                    return false;

                // Any HTTP answer below 500 counts as reachable: 200 or 404 gives true, while 502
                // or 503 gives false.
                using (var resp = await task.ConfigureAwait(false))
                    return resp.IsSuccessStatusCode || (int)resp.StatusCode < 500;
            }
            catch
            {
                // Failed probe: drop it so the next one starts a fresh connection.
                lock (_pingGate) _pingTask = null;
                // Covers connection failures and the client's timeout cancellation alike.
                return false;
            }
        }

        /// <summary>
        /// Drop the current ping and start a new one, then test it.
        /// </summary>
        public async Task<bool> ForceReconnectAsync()
        {
            // Clearing first makes PingServerAsync always issue a new request, even if one is
            // still running; that older request is left to finish unobserved.
            lock (_pingGate) _pingTask = null;
            return await PingServerAsync().ConfigureAwait(false);
        }



        /// <summary>
        /// All the endpoint wrappers below are GETs with their arguments in the query string. Their
        /// errors propagate unhandled from GetAsync or GetStringAsync, so callers decide between
        /// offline handling and reporting.
        /// </summary>
        public Task<LoginResult> LoginCentreAsync(string code, string password) =>
            GetAsync<LoginResult>("api/uc/LoginCentre", new Dictionary<string, string>
            { ["code"] = code, ["password"] = password });

        public Task<bool> CheckAccessServerAsync(string sessionId) =>
            GetAsync<bool>("api/uc/CheckAccessServer", new Dictionary<string, string>
            { ["sessionid"] = sessionId });

        public Task<List<WorkScheduleRow>> GetWorkScheduleAsync() =>
            GetAsync<List<WorkScheduleRow>>("api/uc/GetWorkSchedule");

        public Task<List<WorkScheduleRow>> GetWorkScheduleForCentreAsync(string centre) =>
            GetAsync<List<WorkScheduleRow>>("api/uc/GetWorkScheduleForCentre",
                new Dictionary<string, string> { ["centre"] = centre });

        /// <summary>
        /// The date sent is the local machine's current date at call time, in ServerDate's format.
        /// </summary>
        public Task<TotalQte> GetTotalQteCentreAsync(string centre) =>
            GetAsync<TotalQte>("api/uc/GetTotalQteCentre", new Dictionary<string, string>
            { ["date"] = ServerDate(DateTime.Today), ["centre"] = centre });

        public Task<List<Fournisseur>> GetFournisseurListAsync(string centre) =>
            GetAsync<List<Fournisseur>>("api/uc/GetFournisseurListCentre",
                new Dictionary<string, string> { ["centre"] = centre });

        public Task<List<ChauffeurVehicule>> GetChauffeurListAsync(string id) =>
            GetAsync<List<ChauffeurVehicule>>("api/uc/GetChauffeurListForEmp",
                new Dictionary<string, string> { ["id"] = id });

        /// <summary>
        /// The result is read as raw text with its quotes stripped rather than deserialized.
        /// </summary>
        public Task<string> GetVehiculeForChauffeurAsync(string chauffeur) =>
            GetStringAsync("api/uc/GetVehiculeForChauffeur",
                new Dictionary<string, string> { ["chauffeur"] = chauffeur });

        public Task<string> GetPourcentageSaisieAsync(string code) =>
            GetStringAsync("api/uc/GetPourcentageSaisie",
                new Dictionary<string, string> { ["code"] = code });

        public Task<int> SaveChauffeurCamionAsync(string matriculeEmp, string chauffeur, string camion) =>
            GetAsync<int>("api/uc/SaveChauffeurCamion", new Dictionary<string, string>
            { ["matriculeEmp"] = matriculeEmp, ["chauffeur"] = chauffeur, ["camion"] = camion });

        public Task<bool> CheckAndCreateBonsAsync(string centre) =>
            GetAsync<bool>("api/uc/CheckAndCreateBons", new Dictionary<string, string>
            { ["centre"] = centre });

        /// <summary>
        /// Only chauffeur and camion are replaced by an empty string when null; the measurement
        /// values are sent exactly as the caller formatted them.
        /// </summary>
        public Task<SaveSerialResult> SaveAndPrintSerialAsync(
            string centre, string codeEmp, string nomEmp, string qte,
            string chauffeur, string camion, string densite,
            string mg, string acidite, string ph, string mp, string h2o) =>
            GetAsync<SaveSerialResult>("api/uc/SaveAndPrintSerial", new Dictionary<string, string>
            {
                ["centre"]   = centre,
                ["codeEmp"]  = codeEmp,
                ["nomEmp"]   = nomEmp,
                ["qte"]      = qte,
                ["chauffeur"]= chauffeur ?? "",
                ["camion"]   = camion ?? "",
                ["densite"]  = densite,
                ["mg"]       = mg,
                ["acidite"]  = acidite,
                ["ph"]       = ph,
                ["mp"]       = mp,
                ["h2o"]      = h2o
            });

        public Task<VersionInfo> CheckVersionAsync() =>
            GetAsync<VersionInfo>("api/uc/GetVersion");

        public Task<bool> LogSpikeAlertAsync(string centre, string codeFournisseur,
            string nomFournisseur, string periode, string valPrecedente,
            string valActuelle, string delta) =>
            GetAsync<bool>("api/uc/LogSpikeAlert", new Dictionary<string, string>
            {
                ["centre"]         = centre,
                ["codeFournisseur"]= codeFournisseur,
                ["nomFournisseur"] = nomFournisseur,
                ["periode"]        = periode,
                ["valPrecedente"]  = valPrecedente,
                ["valActuelle"]    = valActuelle,
                ["delta"]          = delta
            });

        // ---------- التوصيل اليومي ----------
        public Task<List<DailyDeliveryRow>> GetDailyDeliveryAsync(string centre) =>
            GetAsync<List<DailyDeliveryRow>>("api/uc/GetDailyDelivery", new Dictionary<string, string>
            { ["centre"] = centre,
              ["date"]   = ServerDate(DateTime.Today) });

        /// <summary>
        /// Server-rendered PDF for today's delivery. Returns the decoded PDF
        /// bytes — null on ANY failure.
        /// </summary>
        public async Task<byte[]> GetDailyDeliveryPdfAsync(string centre)
        {
            // Every failure ends as null, whether it is a network error, a non-success status or
            // malformed base64. The request goes straight through _http, so success here does not
            // raise ApiCallSucceeded.
            try
            {
                string url = Url("api/uc/GetDailyDeliveryPdf", new Dictionary<string, string>
                {
                    ["centre"] = centre,
                    ["date"]   = ServerDate(DateTime.Today)
                });
                var resp = await _http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return null;
                string b64 = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Whitespace is trimmed first and then the quotes of a JSON string, so a quoted
                // body ending in a newline still yields bare base64 text.
                b64 = b64.Trim().Trim('"');
                // An empty body gives null, never an empty array.
                return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
            }
            catch
            {
                return null;
            }
        }

        // ------ جدول التحاليل ------
        public Task<List<AnalyseRow>> GetAnalyseListAsync(string centre) =>
            GetAsync<List<AnalyseRow>>("api/uc/GetAnalyseList", new Dictionary<string, string> { ["centre"] = centre });

        /// <summary>
        /// Follows the same download and decoding rules as GetDailyDeliveryPdfAsync; every
        /// parameter except codeEmp is sent as an empty string when null.
        /// </summary>
        public async Task<byte[]> GetReportPdfAsync(string codeEmp, string nomEmp, string qte,
                                                    string nBonc, string analyseId, string centre)
        {
            try
            {
                string url = Url("api/uc/GetReportPdf", new Dictionary<string, string>
                {
                    ["codeEmp"]    = codeEmp,
                    ["nomEmp"]     = nomEmp    ?? "",
                    ["qte"]        = qte       ?? "",
                    ["nBonc"]      = nBonc     ?? "",
                    ["analyseId"]  = analyseId ?? "",
                    ["centre"]     = centre    ?? ""
                });
                var resp = await _http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                string b64 = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                b64 = b64.Trim().Trim('"');
                return string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
            }
            catch { return null; }
        }


        /// <summary>Save analysis data for a delivery note.</summary>
        public Task<bool> SaveAnalyseRowAsync(string nBonc, string matriculeEmp, string qte,
            string densite, string mg, string acidite, string ph, string mp, string h2o) =>
            GetAsync<bool>("api/uc/SaveAnalyseRow", new Dictionary<string, string>
            {
                ["nBonc"]        = nBonc,
                ["matriculeEmp"] = matriculeEmp,
                ["qte"]          = qte,
                ["densite"]      = densite,
                ["mg"]           = mg,
                ["acidite"]      = acidite,
                ["ph"]           = ph,
                ["mp"]           = mp,
                ["h2o"]          = h2o
            });

        /// <summary>
        /// Today's stock state for this centre.
        /// </summary>
        public Task<StockDuJour> GetStockDuJourAsync(string centre) =>
            GetAsync<StockDuJour>("api/uc/GetStockDuJour", new Dictionary<string, string>
            { ["centre"] = centre });

        /// <summary>
        /// Record the stock quantity for the centre.
        /// </summary>
        public Task<bool> SaveStockAsync(string centre, DateTime date, double qte) =>
            GetAsync<bool>("api/uc/SaveStock", new Dictionary<string, string>
            {
                ["centre"] = centre,
                ["date"]   = ServerDate(date),
                ["qte"]    = qte.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });

        /// <summary>
        /// Peek the configured delivery note number.
        /// </summary>
        public Task<string> PeekBonNumberAsync() => GetStringAsync("api/uc/PeekBonNumber");

        public Task<List<CentreItem>> GetCentreListAsync() =>
            GetAsync<List<CentreItem>>("api/uc/GetCentreList");

        public Task<List<ClientItem>> GetClientListAsync() =>
            GetAsync<List<ClientItem>>("api/uc/GetClientList");

        public Task<SaveLivraisonResult> SaveLivraisonCentreAsync(string numBon, string centre, string qteReception, string qteLivraison) =>
            GetAsync<SaveLivraisonResult>("api/uc/SaveLivraisonCentre", new Dictionary<string, string>
            {
                ["numBon"]       = numBon,
                ["centre"]       = centre,
                ["qteReception"] = qteReception,
                ["qteLivraison"] = qteLivraison
            });

        /// <summary>
        /// user is sent as an empty string when null; the quantities go as the caller formatted
        /// them.
        /// </summary>
        public Task<SaveLivraisonResult> SaveLivraisonClientAsync(string numBon, string codeClient, string qte, string user) =>
            GetAsync<SaveLivraisonResult>("api/uc/SaveLivraisonClient", new Dictionary<string, string>
            {
                ["numBon"]    = numBon,
                ["codeClient"]= codeClient,
                ["qte"]       = qte,
                ["user"]      = user ?? ""
            });

    }
}
