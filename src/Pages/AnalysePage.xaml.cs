/*
 * Loads the analysis rows for one centre into a list when the page loads or on refresh, and prints
 * the report for a single row. Each load and each print shows the loading overlay and hides it
 * again in finally, so a failure never leaves the page blocked. Printing uses PDF bytes from
 * ApiService shown in a modal viewer when it gets them, and otherwise opens the row's report
 * address through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SerialPortWPF.Models;
using SerialPortWPF.Services;

namespace SerialPortWPF.Pages
{
    public partial class AnalysePage : UserControl
    {
        private readonly ApiService _api = new ApiService();
        /// <summary>
        /// The centre given at construction; every list and report request is made for it.
        /// </summary>
        private readonly string _centre;

        public AnalysePage(string centre)
        {
            InitializeComponent();
            _centre = centre;
        }

        #region Load

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            LOADING_Overlay.Visibility = Visibility.Visible;
            try
            {
                var rows = await _api.GetAnalyseListAsync(_centre);
                // A null result is bound as an empty list, so the items control always gets a list
                // even when the service returns nothing.
                IC_Rows.ItemsSource = rows ?? new List<AnalyseRow>();
            }
            catch (Exception ex)
            {
                // On failure the previous ItemsSource stays in place and only the exception
                // message is shown.
                MessageBox.Show("خطأ في تحميل البيانات:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region Buttons

        private void BTN_Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.BackToDashboard();
        }

        private async void BTN_Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Print a single row — loads the report PDF bytes and opens them in ReportViewerWindow;
        /// falls back to the report URL when no PDF is returned.
        /// </summary>
        private async void BTN_PrintRow_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button's Tag carries its row; a click from anything else, or on a row without an
            // analysis, does nothing.
            var row = btn?.Tag as AnalyseRow;
            if (row == null || !row.HasAnalyse) return;

            LOADING_Overlay.Visibility = Visibility.Visible;
            try
            {
                var bytes = await _api.GetReportPdfAsync(
                    row.Matricule_emp, row.Nom, row.Qte,
                    row.n_bonc, row.ID, _centre);

                // An empty byte array counts as no PDF and falls through to the address check.
                if (bytes != null && bytes.Length > 0)
                {
                    // ShowDialog blocks until the viewer closes, so the overlay stays visible
                    // until then.
                    new Windows.ReportViewerWindow(bytes) { Owner = Window.GetWindow(this) }.ShowDialog();
                }
                else if (!string.IsNullOrEmpty(row.ReportUrl)
                         && Uri.TryCreate(row.ReportUrl, UriKind.Absolute, out var reportUri)
                         && (reportUri.Scheme == Uri.UriSchemeHttp || reportUri.Scheme == Uri.UriSchemeHttps))
                {
                    // Only absolute http or https addresses reach here; the shell opens them with
                    // the system's default handler.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = reportUri.AbsoluteUri,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("التقرير غير متوفر.", "تنبيه",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Appends the inner exception's message, one level deep, after an arrow on a new
                // line.
                var full = ex.InnerException != null
                    ? ex.Message + "\n→ " + ex.InnerException.Message
                    : ex.Message;
                MessageBox.Show("تعذر الطباعة:\n" + full,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }

        #endregion
    }
}
