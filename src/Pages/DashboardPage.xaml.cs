/*
 * Runs a centre's working session. Scale readings fill the quantity box, the supplier list loads
 * at start, and each supplier choice reloads its drivers. Save sends the delivery and prints the
 * ticket PDF it gets back. Lists and day totals go through FetchOrCachedAsync, which stores every
 * answer with OfflineService and falls back to that copy when the network fails. A save that hits
 * an outage is queued on disk instead, and SyncPendingAsync later replays the queue in order.
 * Shutdown disposes the scale service, so the page is done once it is called.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SerialPortWPF.Models;
using SerialPortWPF.Services;
using SerialPortWPF.Windows;

namespace SerialPortWPF.Pages
{
    /// <summary>
    /// الشاشة الرئيسية للجلسة: الميزان، المجمّعون والسائقون، الحفظ والطباعة،
    /// طابور العمل دون اتصال ومجاميع اليوم. نسخة واحدة لكل جلسة.
    /// </summary>
    public partial class DashboardPage : UserControl
    {
        private readonly ApiService _api = new ApiService();
        private readonly SessionData _session;
        /// <summary>
        /// This page owns the scale service, and only Shutdown releases it.
        /// </summary>
        private readonly SerialPortService _scale = new SerialPortService();
        /// <summary>
        /// True while SyncPendingAsync runs, so a second call made meanwhile returns at once
        /// instead of sending the same queued records again.
        /// </summary>
        private bool _syncing;

        public DashboardPage(SessionData session)
        {
            InitializeComponent();
            _session = session;

            // Every handler goes through Dispatcher.InvokeAsync, so controls are only touched on
            // the UI thread, whichever thread raises the scale events.
            _scale.ValueReceived += value => Dispatcher.InvokeAsync(() => TXT_Qte.Text = value);
            _scale.ConnectionChanged += connected => Dispatcher.InvokeAsync(() =>
                LBL_Scale.Text = connected ? "الميزان : متصل" : "الميزان : غير متصل");
            _scale.PortNameChanged += port =>
            {
                // The port is saved before the dispatch, so the next session's PreferredPort
                // starts from the port the service reports.
                OfflineService.SaveComPort(port);
                Dispatcher.InvokeAsync(() => LBL_Port.Text = port);
            };
            // Handlers are attached first and PreferredPort is set before AutoConnect, so the
            // saved port is the one tried and the first reading and connection state are not
            // missed.
            _scale.PreferredPort = OfflineService.LoadComPort();
            _scale.AutoConnect();

            // The constructor can't await, so these loads are started without waiting. Their
            // errors are caught inside FetchOrCachedAsync.
            UpdatePending();
            _ = LoadFournisseursAsync();
            _ = RefreshTotalsAsync();
        }

        public void Shutdown() => _scale.Dispose();

        // ══════════════════════════════════════════════════════════
        //  الميزان
        // ══════════════════════════════════════════════════════════
        private void BTN_Port_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PortSelectDialog { Owner = Window.GetWindow(this) };
            // Cancelling, or closing with no port chosen, leaves the current port and connection
            // unchanged.
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.SelectedPort)) return;
            _scale.PreferredPort = dlg.SelectedPort;
            OfflineService.SaveComPort(dlg.SelectedPort);
            // Restart comes after PreferredPort is changed, so the service reconnects to the
            // chosen port.
            _scale.Restart();
        }

        // ══════════════════════════════════════════════════════════
        //  المجمّعون والسائقون — من الخادم، ومن النسخة المحلية عند انقطاعه
        // ══════════════════════════════════════════════════════════
        private async Task LoadFournisseursAsync()
        {
            // The centre is read once, so the fetch, the save and the cached load all use the same
            // key.
            string centre = _session.CentreId;
            CMB_Fournisseur.ItemsSource = await FetchOrCachedAsync(
                () => _api.GetFournisseurListAsync(centre),
                list => OfflineService.SaveFournisseurs(centre, list),
                () => OfflineService.LoadFournisseurs(centre));
        }

        private async Task LoadChauffeursAsync()
        {
            var emp = CMB_Fournisseur.SelectedItem as Fournisseur;
            // With no supplier selected the driver list is cleared, rather than still showing the
            // previous supplier's drivers.
            if (emp == null) { CMB_Chauffeur.ItemsSource = null; return; }
            // Drivers are cached per supplier matricule, apart from the supplier list.
            CMB_Chauffeur.ItemsSource = await FetchOrCachedAsync(
                () => _api.GetChauffeurListAsync(emp.Matricule),
                list => OfflineService.SaveChauffeurs(emp.Matricule, list),
                () => OfflineService.LoadChauffeurs(emp.Matricule));
        }

        private async void CMB_Fournisseur_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The truck is cleared first, so a truck that belongs to the previous supplier's
            // driver is not saved with the new supplier.
            TXT_Camion.Text = "";
            await LoadChauffeursAsync();
        }

        private void CMB_Chauffeur_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a real ChauffeurVehicule selection overwrites the truck. A cleared selection
            // (null) leaves the text box as it is.
            if (CMB_Chauffeur.SelectedItem is ChauffeurVehicule cv) TXT_Camion.Text = cv.Camion;
        }

        private async void BTN_AddChauffeur_Click(object sender, RoutedEventArgs e)
        {
            var win = new AddChauffeurWindow(_session.CentreId) { Owner = Window.GetWindow(this) };
            // The drivers are reloaded only when the dialog returns true. A cancel leaves the list
            // untouched.
            if (win.ShowDialog() == true) await LoadChauffeursAsync();
        }

        /// <summary>Server data saved to the cache; the cached copy when the server can't be reached.</summary>
        private static async Task<T> FetchOrCachedAsync<T>(Func<Task<T>> fetch, Action<T> save, Func<T> cached) where T : class
        {
            try
            {
                var data = await fetch();
                // A null answer is returned to the caller but not saved, so an earlier cached copy
                // survives.
                if (data != null) save(data);
                return data;
            }
            catch (Exception ex) when (OfflineService.IsNetworkError(ex))
            {
                // A network failure falls back without a message, and the page keeps working from
                // the last saved copy.
                return cached();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل البيانات:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                // Other failures are shown to the user but still fall back, so the combo or totals
                // still get the cached copy, if one exists.
                return cached();
            }
        }

        // ══════════════════════════════════════════════════════════
        //  الحفظ والطباعة — وطابور العمل دون اتصال
        // ══════════════════════════════════════════════════════════
        private async void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            var emp = CMB_Fournisseur.SelectedItem as Fournisseur;
            // The quantity is trimmed and sent as text. Only emptiness is checked here, not
            // whether it is a number.
            var qte = (TXT_Qte.Text ?? "").Trim();
            if (emp == null || string.IsNullOrEmpty(qte))
            {
                MessageBox.Show("يرجى اختيار المجمّع وإدخال الكمية", "تنبيه",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The record is built before sending so the same object can be queued if the server is
            // down. The analysis fields go as typed, without trimming.
            var record = new PendingRecord
            {
                Centre    = _session.CentreId,
                CodeEmp   = emp.Matricule,
                NomEmp    = emp.Nom,
                Qte       = qte,
                Chauffeur = (CMB_Chauffeur.SelectedItem as ChauffeurVehicule)?.Chauffeur ?? "",
                Camion    = (TXT_Camion.Text ?? "").Trim(),
                Densite   = TXT_Densite.Text,
                Mg        = TXT_MG.Text,
                Acidite   = TXT_Acidite.Text,
                Ph        = TXT_PH.Text,
                Mp        = TXT_MP.Text,
                H2o       = TXT_H2O.Text
            };

            SaveSerialResult result;
            // The overlay and the disabled button block a second click while the request runs. The
            // finally block restores both on every path, the early returns included.
            LOADING_Overlay.Visibility = Visibility.Visible;
            BTN_Save.IsEnabled = false;
            try
            {
                result = await SendAsync(record);
            }
            catch (Exception ex) when (IsOutage(ex))
            {
                // An id is given only when queuing; SyncPendingAsync removes the record by this id
                // after sending it.
                record.Id = Guid.NewGuid().ToString("N");
                // If the local queue can't be written either, the delivery is saved nowhere, and
                // the message says so.
                try { OfflineService.Enqueue(record); }
                catch (Exception qex)
                {
                    MessageBox.Show("الخادم غير متاح وتعذر حفظ التسجيل محلياً:\n" + qex.Message, "خطأ",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The pending count is refreshed only after a successful enqueue.
                UpdatePending();
                MessageBox.Show("الخادم غير متاح: حُفظ التسجيل محلياً وسيُرسل عند عودة الاتصال", "تنبيه",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في الحفظ:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                BTN_Save.IsEnabled = true;
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }

            // Reached only when the save succeeded, after finally. The totals refresh is not
            // awaited, so printing starts at once.
            _ = RefreshTotalsAsync();
            await PrintTicketAsync(result);
        }

        /// <summary>An error status from the server comes with no inner exception: the server answered.</summary>
        private static bool IsOutage(Exception ex) =>
            OfflineService.IsNetworkError(ex) && !(ex is System.Net.Http.HttpRequestException && ex.InnerException == null);

        /// <summary>
        /// Maps the record's fields by position onto SaveAndPrintSerialAsync, so their order must
        /// match that method's parameters. The live save and the queue replay both use it, so both
        /// send the same arguments.
        /// </summary>
        private Task<SaveSerialResult> SendAsync(PendingRecord r) =>
            _api.SaveAndPrintSerialAsync(r.Centre, r.CodeEmp, r.NomEmp, r.Qte, r.Chauffeur, r.Camion,
                r.Densite, r.Mg, r.Acidite, r.Ph, r.Mp, r.H2o);

        /// <summary>PrintPdf blocks several seconds: it runs off the UI thread.</summary>
        private static async Task PrintTicketAsync(SaveSerialResult result)
        {
            // A null result (a queued record the server refused) or an answer without Pdf prints
            // nothing.
            if (string.IsNullOrEmpty(result?.Pdf)) return;
            try
            {
                // A Pdf that is not valid base64 throws here and is reported the same way as a
                // printer failure.
                var bytes = Convert.FromBase64String(result.Pdf);
                // The await resumes on the UI thread, so the MessageBox in the catch is shown from
                // there.
                await Task.Run(() => PrintService.PrintPdf(bytes));
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذرت طباعة الوصل:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Sends the offline queue in order; stops at the first network error.</summary>
        public async Task SyncPendingAsync()
        {
            // A call made while a sync is running returns at once, without waiting for that sync
            // and without refreshing totals.
            if (_syncing) return;
            _syncing = true;
            try
            {
                // Records are sent one at a time in queue order, each awaited before the next.
                foreach (var record in OfflineService.LoadQueue())
                {
                    SaveSerialResult result = null;
                    // An outage stops the loop and leaves this and every later record queued. Any
                    // other failure still removes the record, with result left null, so no ticket
                    // is printed for it.
                    try { result = await SendAsync(record); }
                    catch (Exception ex) when (IsOutage(ex)) { break; }
                    catch { }   // the server answered: the record is no longer pending
                    // If removal throws, the outer catch reports it and the record stays queued,
                    // so it is sent again on the next sync.
                    OfflineService.RemoveFromQueue(record.Id);
                    UpdatePending();
                    await PrintTicketAsync(result);
                }
            }
            catch (Exception ex)
            {
                // the queue file can't be read or written: it stays as it is until the next sync
                MessageBox.Show("تعذر تحديث طابور الانتظار:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The guard is cleared on every path, so a failed run doesn't block later syncs.
                _syncing = false;
                UpdatePending();
            }
            // Runs after any sync that started, even one that stopped at an outage; the cached
            // totals then fill in.
            await RefreshTotalsAsync();
        }

        private void UpdatePending()
        {
            // With nothing pending the label is empty; with 3 pending it shows its prefix followed
            // by 3.
            int n = OfflineService.PendingCount;
            LBL_Pending.Text = n > 0 ? "في الانتظار : " + n : "";
        }

        // ══════════════════════════════════════════════════════════
        //  مجاميع اليوم
        // ══════════════════════════════════════════════════════════
        private async Task RefreshTotalsAsync()
        {
            string centre = _session.CentreId;
            var totals = await FetchOrCachedAsync(
                () => _api.GetTotalQteCentreAsync(centre),
                t => OfflineService.SaveTotals(centre, t),
                () => OfflineService.LoadTotals(centre));
            // Null (no server answer and no cached copy) leaves the previous totals on screen.
            if (totals == null) return;
            LBL_TotalMatin.Text = totals.Qte_matin;
            LBL_TotalSoir.Text  = totals.Qte_Soir;
            LBL_TotalSomme.Text = totals.Somme;
        }

        // ══════════════════════════════════════════════════════════
        //  التقارير
        // ══════════════════════════════════════════════════════════
        private void BTN_Analyse_Click(object sender, RoutedEventArgs e) =>
            NavigationService.Navigate(new AnalysePage(_session.CentreId));

        /// <summary>
        /// Both report pages get only the session's centre id.
        /// </summary>
        private void BTN_DailyReport_Click(object sender, RoutedEventArgs e) =>
            NavigationService.Navigate(new DailyReportPage(_session.CentreId));
    }
}
