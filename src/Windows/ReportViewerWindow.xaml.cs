/*
 * Shows PDF bytes by writing them to a uniquely named temp file, loading that file into WebView2
 * and cancelling navigation to any other location. If WebView2 fails to start or the navigation
 * fails, a fallback panel lets the user open the file in the default external viewer. The temp
 * file is deleted when the window closes.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;


namespace SerialPortWPF.Windows
{
    /// <summary>
    /// نافذة عرض التقرير بـ WebView2.
    /// الملف يُكتب في TEMP ويُعرض من file:// والتنقل مقتصر على هذا الملف.
    /// </summary>
    public partial class ReportViewerWindow : Window
    {
        private readonly byte[] _pdfBytes;
        private string? _tempPath;

        public string InfoText { get => TXT_Info.Text; set => TXT_Info.Text = value; }

        public ReportViewerWindow(byte[] pdfBytes)
        {
            InitializeComponent();
            _pdfBytes = pdfBytes;
        }

        // ══════════════════════════════════════════════════════════
        //  التحميل — كتابة الملف ثم تشغيل WebView2
        // ══════════════════════════════════════════════════════════
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {

            try
            {
                // The random 8-hex-character suffix gives each viewer its own file, so several
                // reports can be open at once.
                _tempPath = Path.Combine(Path.GetTempPath(),
                    "lait_report_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".pdf");
                File.WriteAllBytes(_tempPath, _pdfBytes);

                // CoreWebView2 is null until this completes, and Navigate below depends on it.
                await WB_Pdf.EnsureCoreWebView2Async();   // المحرك جاهز قبل الإظهار

                // تحميل الصفحة مرة واحدة فقط
                WB_Pdf.CoreWebView2.Navigate(new Uri(_tempPath).AbsoluteUri);
            }
            catch
            {
                ShowFallback();
            }
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // A deletion error is ignored, for example when an external viewer opened from the
            // fallback still holds the file.
            try { if (_tempPath != null && File.Exists(_tempPath)) File.Delete(_tempPath); }
            catch { }
        }

        // ══════════════════════════════════════════════════════════
        //  حماية التنقل + مؤشر التحميل + بديل
        // ══════════════════════════════════════════════════════════
        private void WB_Pdf_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            PNL_Loading.Visibility = Visibility.Collapsed;
            // The loading indicator is hidden whatever the outcome; a failed navigation also shows
            // the fallback.
            if (!e.IsSuccess) ShowFallback();
        }

        private void WB_Pdf_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // مسموح فقط الملف المؤقت المحلي — لا شبكة ولا outbound
            var uri = new Uri(e.Uri);
            // The target's local path is compared with the temp path, ignoring case, and any other
            // target is cancelled, including web links inside the PDF. While _tempPath is still
            // null, nothing is blocked.
            if (_tempPath != null && !string.Equals(uri.LocalPath, _tempPath, StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        }

        private void ShowFallback()
        {
            PNL_Loading.Visibility  = Visibility.Collapsed;
            PNL_Fallback.Visibility = Visibility.Visible;   // WebView2 لا يعمل لأي سبب
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e) => Close();

        private void BTN_OpenExternal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Does nothing if the file was never written, for example when writing failed
                // during load.
                if (_tempPath != null && File.Exists(_tempPath))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = _tempPath,
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر فتح التقرير:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
