/*
 * Main shell window that registers itself with NavigationService, then either restores a saved
 * session or shows the login page. Three dispatcher timers run on the UI thread: a one-second
 * clock that also re-checks the centre's work schedule, a 15-second server ping, and a 60-second
 * schedule refresh. Ping results, network changes and any successful API call drive a status dot.
 * The dot turns red only after three consecutive failures, and an offline-to-online change
 * triggers the dashboard's pending sync. After loading, the app version is compared with the
 * server's minimum and latest versions to force or offer an update.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SerialPortWPF.Models;
using SerialPortWPF.Pages;
using SerialPortWPF.Services;

namespace SerialPortWPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null means logged out; the out-of-work-time panel is then hidden and the schedule
        /// refresh does nothing.
        /// </summary>
        private SessionData? _session;
        private readonly ApiService _api = new ApiService();
        private readonly System.Windows.Threading.DispatcherTimer _clockTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly System.Windows.Threading.DispatcherTimer _serverTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        private readonly System.Windows.Threading.DispatcherTimer _sessionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        /// <summary>
        /// Last confirmed server state; only a change from false to true triggers SyncPendingAsync
        /// on the dashboard.
        /// </summary>
        private bool _wasServerOnline;
        private const int FAILURES_BEFORE_OFFLINE = 3;
        /// <summary>
        /// Counts pings that failed in a row. Any success resets it to 0; the first and second
        /// failures leave the indicator as it was, and the third turns it red.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// Read once from app settings; if the key is missing, "1.0.0" is used for display and for
        /// every version comparison.
        /// </summary>
        private static readonly string APP_VERSION = System.Configuration.ConfigurationManager.AppSettings["AppVersion"] ?? "1.0.0";

        public MainWindow()
        {
            InitializeComponent();

            // NavigationService needs the host and this shell before any navigation, because
            // Window_Loaded and logout navigate through it.
            NavigationService.Host = MAIN_Content;
            NavigationService.Shell = this;

            // عرض رقم الإصدار
            TXT_AppVersion.Text = "v" + APP_VERSION;

            // A failed icon load is ignored so window construction continues.
            try
            {
                Icon = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/app.ico"));
            }
            catch { }

            _clockTimer.Tick += (s, e) =>
            {
                TXT_Clock.Text = DateTime.Now.ToString("HH:mm:ss");
                EvaluateWorkTime();
            };
            _clockTimer.Start();
            // Set now so the clock isn't blank during the second before the first tick.
            TXT_Clock.Text = DateTime.Now.ToString("HH:mm:ss");

            // Starts grey (unknown) until a ping result arrives.
            SetServerStatus(null);
            _serverTimer.Tick += async (s, e) => await PingServerAsync();
            _serverTimer.Start();

            _sessionTimer.Tick += async (s, e) => await RefreshWorkScheduleAsync();
            _sessionTimer.Start();

            // عند تغير الشبكة: دائرة فورية + إعادة محاولة (الانترنت يرجع وييقى الخادم يردّ بعد ثانيتين)
            ApiService.NetworkChanged += () => Dispatcher.InvokeAsync(async () =>
            {
                // After a network change, up to three pings run 2 seconds apart and stop at the
                // first one that marks the server online. The handler is dispatched, so the UI
                // fields are only touched on the UI thread.
                for (int retry = 0; retry < 3; retry++)
                {
                    if (retry > 0) await Task.Delay(2000);
                    await PingServerAsync();
                    if (_wasServerOnline) break;
                }
            });

            // أي نداء API ناجح = الخادم يردّ فعلاً (يشمل رفع الملف) → فكّ فوري
            ApiService.ApiCallSucceeded += () => Dispatcher.InvokeAsync(() =>
            {
                // Captured before the flags change, so the dashboard sync runs only on an
                // offline-to-online transition and not on every successful call.
                bool wasOffline = !_wasServerOnline;
                _consecutiveFailures = 0;
                SetServerStatus(true);
                _wasServerOnline = true;
                // Fire-and-forget; if no dashboard exists there is nothing to sync.
                if (wasOffline) _ = NavigationService.Dashboard?.SyncPendingAsync();
            });
        }

        // ══════════════════════════════════════════════════════════
        //  Loaded — يقرأ جلسة حفظة، بدون حفظة → تسجيل دخول
        // ══════════════════════════════════════════════════════════
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // A saved session counts only if it carries a CentreId; otherwise the login page
                // is shown.
                var saved = SessionService.Load();
                if (saved != null && !string.IsNullOrEmpty(saved.CentreId))
                {
                    SetSession(saved);
                    NavigationService.StartSession(saved);
                }
                else
                {
                    NavigationService.Navigate(new LoginPage());
                }
            }
            catch (Exception ex)
            {
                // لا يُسقط البرنامج حتى لو خطأ غير متوقع في الجلسة
                MessageBox.Show("خطأ عند التشغيل:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Any startup error still ends on the login page, so the content host is never
                // left empty.
                NavigationService.Navigate(new LoginPage());
            }

            // ping أولي سريع
            _ = PingThenRetryAsync();
            // The ping above is not awaited, so the version check runs at the same time as the
            // first connectivity check.
            await CheckVersionAsync();
        }

        private async Task PingThenRetryAsync()
        {
            // محاولة أولى
            await PingServerAsync();

            // إن فشلت أول مرة: إما الخادم ما وصلش لسا، أو الخط يطلع بعد ثوانٍ.. ني محاولة ثانية بعد 5س
            if (!_wasServerOnline)
            {
                // A second try runs only if the first didn't succeed. One failure only raises the
                // counter to 1, so the dot stays grey rather than turning red.
                await Task.Delay(5000);
                await PingServerAsync();
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Closing
        // ══════════════════════════════════════════════════════════
        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Timers are stopped first so no tick touches the UI during shutdown; EndSession is
            // called here and again in App.OnExit.
            _clockTimer.Stop();
            _serverTimer.Stop();
            _sessionTimer.Stop();
            NavigationService.EndSession();
            Application.Current.Shutdown();
        }

        // ══════════════════════════════════════════════════════════
        //  الجلسة — تُحدَّث من MainWindow
        // ══════════════════════════════════════════════════════════
        public void SetSession(SessionData session)
        {
            _session = session;
            TXT_UserName.Text = session?.UserName ?? "";
            TXT_UserName.Visibility = Visibility.Visible;
            BTN_Logout.Visibility  = Visibility.Visible;
            // Applies the cached schedule at once, then refreshes it from the server without
            // waiting.
            EvaluateWorkTime();
            _ = RefreshWorkScheduleAsync();
        }

        public void ClearSession()
        {
            // Resets only in-memory and header state; the stored session is removed separately in
            // DoLogout.
            _session = null;
            TXT_UserName.Text = "";
            TXT_UserName.Visibility = Visibility.Collapsed;
            BTN_Logout.Visibility   = Visibility.Collapsed;
        }

        private void BTN_Logout_Click(object sender, RoutedEventArgs e)
        {
            var res = MessageBox.Show("هل تريد تسجيل الخروج؟", "خروج",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes) DoLogout();
        }

        public void DoLogout()
        {
            // Ends navigation, deletes the saved session so the next launch shows login, resets
            // the header, then navigates to login.
            NavigationService.EndSession();
            SessionService.Clear();
            ClearSession();
            NavigationService.Navigate(new LoginPage());
        }

        // ══════════════════════════════════════════════════════════
        //  فحص الخادم
        // ══════════════════════════════════════════════════════════
        private void SetServerStatus(bool? online)
        {
            // null gives grey "unknown", true gives green "connected", false gives red
            // "disconnected".
            if (!online.HasValue)
            {
                DOT_Server.Fill = new SolidColorBrush(Color.FromRgb(150, 150, 150));
                TXT_ServerStatus.Text = "...  المركز ";
            }
            else if (online.Value)
            {
                DOT_Server.Fill = Brushes.LimeGreen;
                TXT_ServerStatus.Text = "المركز : متصل";
            }
            else
            {
                DOT_Server.Fill = new SolidColorBrush(Color.FromRgb(220, 53, 69));
                TXT_ServerStatus.Text = "المركز : غير متصل";
            }
        }

        private async void BTN_RetryConnection_Click(object sender, RoutedEventArgs e)
        {
            BTN_RetryConnection.IsEnabled = false;
            try
            {
                // A manual retry sets the indicator from this single result and skips the
                // three-failure threshold.
                bool ok = await _api.ForceReconnectAsync();
                SetServerStatus(ok);
                if (ok)
                {
                    _consecutiveFailures = 0;
                    // Read before _wasServerOnline is updated below, so the sync runs only when
                    // the state was offline.
                    if (!_wasServerOnline)
                    {
                        var dashboard = NavigationService.Dashboard;
                        if (dashboard != null) await dashboard.SyncPendingAsync();
                    }
                }
                _wasServerOnline = ok;
            }
            catch
            {
                SetServerStatus(false);
                _wasServerOnline = false;
            }
            finally { BTN_RetryConnection.IsEnabled = true; }
        }

        private async Task PingServerAsync()
        {
            bool ok;
            // An exception from the ping counts as a failure.
            try { ok = await _api.PingServerAsync(); }
            catch { ok = false; }
            ApplyConnectivityResult(ok);
        }

        private async void ApplyConnectivityResult(bool ok)
        {
            if (ok)
            {
                _consecutiveFailures = 0;
                SetServerStatus(true);
                if (!_wasServerOnline)
                {
                    var dashboard = NavigationService.Dashboard;
                    if (dashboard != null) await dashboard.SyncPendingAsync();
                }
                _wasServerOnline = true;
                return;
            }
            // A failure below the threshold leaves both the indicator and _wasServerOnline
            // unchanged.
            _consecutiveFailures++;
            if (_consecutiveFailures >= FAILURES_BEFORE_OFFLINE)
            {
                SetServerStatus(false);
                _wasServerOnline = false;
            }
        }

        // ══════════════════════════════════════════════════════════
        //  تحكّم بالوقت المسموح لكل مركز
        // ══════════════════════════════════════════════════════════
        private void EvaluateWorkTime()
        {
            // With no logged-in centre there is nothing to restrict, so the panel is hidden.
            if (_session == null || string.IsNullOrEmpty(_session.CentreId))
            {
                PNL_OutOfWorkTime.Visibility = Visibility.Collapsed;
                return;
            }
            // A missing or empty schedule means every time is allowed.
            if (_session.WorkSchedule == null || _session.WorkSchedule.Count == 0)
            {
                // كل وقت مسموح
                PNL_OutOfWorkTime.Visibility = Visibility.Collapsed;
                return;
            }
            // The panel shows only when no schedule row is active now; for example, with two rows
            // and neither one active, it is visible.
            bool active = _session.WorkSchedule.Any(r => r.IsCurrentlyActive());
            PNL_OutOfWorkTime.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        }

        private async Task RefreshWorkScheduleAsync()
        {
            if (_session == null || string.IsNullOrEmpty(_session.CentreId)) return;
            try
            {
                var rows = await _api.GetWorkScheduleForCentreAsync(_session.CentreId);
                // A null or empty result keeps the previous schedule, so a failed or empty fetch
                // does not lift existing time limits.
                if (rows != null && rows.Count > 0) _session.WorkSchedule = rows;
            }
            catch { }
            // The schedule is re-evaluated even when the fetch threw, using the schedule already
            // held.
            EvaluateWorkTime();
        }

        // ══════════════════════════════════════════════════════════
        //  فحص تحديث البرنامج
        // ══════════════════════════════════════════════════════════
        private async Task CheckVersionAsync()
        {
            try
            {
                var info = await _api.CheckVersionAsync();
                if (info == null) return;

                // A missing minimum counts as 0.0.0 and never forces an update; a missing latest
                // counts as the current version and never notifies.
                int cmpMin = CompareVersions(APP_VERSION, info.MinimumVersion ?? "0.0.0");
                int cmpLatest = CompareVersions(APP_VERSION, info.LatestVersion ?? APP_VERSION);

                // Without a download link, a newer version only adds the bell marker; there is no
                // prompt and no forced update.
                if (string.IsNullOrEmpty(info.DownloadUrl))
                {
                    if (cmpLatest < 0)
                    {
                        TXT_AppVersion.Text = "v" + APP_VERSION + "  🔔";
                        TXT_AppVersion.Foreground = new SolidColorBrush(
                            Color.FromRgb(255, 193, 7));
                    }
                    return;
                }

                // Below the minimum version the update is mandatory, and the user can only press
                // OK.
                if (cmpMin < 0)
                {
                    MessageBox.Show(
                        "إصدارك الحالي  (" + APP_VERSION + ")  لم يعد مدعوماً.\n" +
                        "سيتم الآن تحديث التطبيق إلى الإصدار  " + info.LatestVersion + "  تلقائياً.",
                        "تحديث إلزامي", MessageBoxButton.OK, MessageBoxImage.Information);
                    StartAutoUpdate(info.DownloadUrl, info.LatestVersion!);
                    return;
                }

                // A newer optional version shows the bell marker and asks Yes or No.
                if (cmpLatest < 0)
                {
                    TXT_AppVersion.Text = "v" + APP_VERSION + "  🔔";
                    TXT_AppVersion.Foreground = new SolidColorBrush(
                        Color.FromRgb(255, 193, 7));
                    var answer = MessageBox.Show(
                        "يوجد إصدار جديد  (" + info.LatestVersion + ")  متاح!\n\n" +
                        "هل تريد تحديث التطبيق الآن؟",
                        "تحديث متاح", MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (answer == MessageBoxResult.Yes)
                        StartAutoUpdate(info.DownloadUrl, info.LatestVersion!);
                }
            }
            catch { }
        }

        private void StartAutoUpdate(string downloadUrl, string newVersion)
        {
            try
            {
                // Shown modally with this window as owner, so the main window is blocked until it
                // closes.
                var win = new Windows.UpdateWindow(downloadUrl, newVersion) { Owner = this };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر بدء التحديث:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static int CompareVersions(string v1, string v2)
        {
            try
            {
                // Each dotted part is parsed as an int, and missing parts count as 0. So "1.2"
                // equals "1.2.0", and "1.10.0" against "1.9.5" compares 10 with 9 and returns 1.
                // Any non-numeric part makes the result 0 (equal), which neither forces nor offers
                // an update.
                var a = Array.ConvertAll(v1.Trim().Split('.'), int.Parse);
                var b = Array.ConvertAll(v2.Trim().Split('.'), int.Parse);
                int len = Math.Max(a.Length, b.Length);
                for (int i = 0; i < len; i++)
                {
                    int x = i < a.Length ? a[i] : 0;
                    int y = i < b.Length ? b[i] : 0;
                    if (x != y) return x.CompareTo(y);
                }
                return 0;
            }
            catch { return 0; }
        }
    }
}
