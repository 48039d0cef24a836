/*
 * Shows one centre's daily delivery rows with morning, evening and overall totals, and prints the
 * day's report as a PDF. LoadDataAsync replaces the cached row list, binds it and then recomputes
 * the totals from that same list, so after a successful load the totals match what is displayed.
 * Printing fetches PDF bytes and opens them in a modal viewer, and both paths show the loading
 * overlay and hide it in finally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SerialPortWPF.Models;
using SerialPortWPF.Services;

namespace SerialPortWPF.Pages
{
    public partial class DailyReportPage : UserControl
    {
        private readonly ApiService _api = new ApiService();
        private readonly string _centre;
        /// <summary>
        /// Holds the rows bound to the list so UpdateTotals sums exactly what is shown; it starts
        /// empty so it is never null.
        /// </summary>
        private List<DailyDeliveryRow> _rows = new List<DailyDeliveryRow>();

        public DailyReportPage(string centre)
        {
            InitializeComponent();
            // A null centre becomes an empty string before it is passed to the service.
            _centre = centre ?? "";
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        // ── Buttons ───────────────────────────────────────────────────────

        private void BTN_Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(NavigationService.Dashboard);
        }

        private async void BTN_Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        // Print: load PDF bytes → ReportViewerWindow
        private async void BTN_Print_Click(object sender, RoutedEventArgs e)
        {
            LOADING_Overlay.Visibility = Visibility.Visible;
            try
            {
                var bytes = await _api.GetDailyDeliveryPdfAsync(_centre);
                if (bytes == null || bytes.Length == 0)
                {
                    MessageBox.Show("التقرير غير متوفر من الخادم.", "تنبيه",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning inside try still runs finally, so the overlay is hidden on this
                    // path too.
                    return;
                }
                new Windows.ReportViewerWindow(bytes) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في طباعة التقرير:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }

        // ── Data ──────────────────────────────────────────────────────────

        private async Task LoadDataAsync()
        {
            LOADING_Overlay.Visibility = Visibility.Visible;
            try
            {
                // If the call throws, _rows, the bound list and the totals all keep their previous
                // values.
                _rows = await _api.GetDailyDeliveryAsync(_centre) ?? new List<DailyDeliveryRow>();
                IC_Rows.ItemsSource = _rows;
                UpdateTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ في تحميل البيانات:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateTotals()
        {
            double totalMatin = 0, totalSoir = 0, total = 0;
            foreach (var r in _rows)
            {
                // Values arrive as strings and are parsed with the current culture, and any that
                // fail to parse add nothing: Qte_matin values "12.5", "x" and "3.25" give 15.75.
                if (double.TryParse(r.Qte_matin, out double m)) totalMatin += m;
                if (double.TryParse(r.Qte_Soir,  out double s)) totalSoir  += s;
                if (double.TryParse(r.Somme,     out double t)) total      += t;
            }

            // The "0.##" format drops trailing zeros and keeps at most two decimals, so 15.75
            // shows as "15.75" and 10 as "10".
            LBL_TotalMatin.Text = totalMatin.ToString("0.##");
            LBL_TotalSoir.Text  = totalSoir.ToString("0.##");
            LBL_TotalSomme.Text = total.ToString("0.##");
        }
    }
}
