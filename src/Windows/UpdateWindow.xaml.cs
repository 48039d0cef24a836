/*
 * Shows download progress for an update. Once the window loads, it downloads the installer through
 * UpdateService and reports progress into a bar, then starts the installer and shuts the
 * application down. On any failure it shows a warning, sets DialogResult to false and closes,
 * leaving the current version running.
 */
using System;
using System.Windows;
using SerialPortWPF.Services;

namespace SerialPortWPF.Windows
{
    public partial class UpdateWindow : Window
    {
        private readonly string _downloadUrl;
        private readonly string _newVersion;

        public UpdateWindow(string downloadUrl, string newVersion)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            _newVersion = newVersion ?? "";
            Loaded += UpdateWindow_Loaded;
        }

        private async void UpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_newVersion))
                TXT_Status.Text = "جاري تنزيل الإصدار " + _newVersion + " ...";

            try
            {
                // Created on the UI thread, so Progress posts each report back to that thread. A
                // negative fraction switches the bar to indeterminate; otherwise 0.456 is shown as
                // 45%.
                var progress = new Progress<double>(fraction =>
                {
                    if (fraction < 0)
                    {
                        PROG.IsIndeterminate = true;
                        TXT_Percent.Text = "";
                    }
                    else
                    {
                        PROG.IsIndeterminate = false;
                        int pct = (int)(fraction * 100);
                        PROG.Value = pct;
                        TXT_Percent.Text = pct + "%";
                    }
                });

                string installer = await UpdateService.DownloadInstallerAsync(_downloadUrl, progress);

                TXT_Status.Text = "اكتمل التنزيل، جاري تثبيت التحديث...";
                TXT_Percent.Text = "";
                PROG.IsIndeterminate = true;
                // Gives the final status text a moment on screen before the application closes.
                await System.Threading.Tasks.Task.Delay(600);

                // Launch the installer silently, then close
                UpdateService.LaunchInstallerSilently(installer);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تنزيل التحديث:\n" + ex.Message + "\n\nسيستمر التطبيق بالإصدار الحالي.",
                    "خطأ في التحديث", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The caller of ShowDialog receives false.
                DialogResult = false;
                Close();
            }
        }
    }
}
