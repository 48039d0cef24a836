/*
 * Sets process-wide HTTP settings once at startup, before any window exists, and then shows the
 * main window. On exit it ends the navigation session.
 */
using System.Net;
using System.Net.Security;
using System.Windows;
using SerialPortWPF.Services;

namespace SerialPortWPF
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // TLS مبكر (مرة واحدة) + شهادة SSL للخادم تُقبل فقط إن كانت سليمة
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // A server certificate is accepted only when validation reports no policy errors; a
            // name mismatch or a broken chain rejects the connection.
            ServicePointManager.ServerCertificateValidationCallback =
                (sender, cert, chain, errors) => errors == SslPolicyErrors.None;

            // Keep-Alive + بدون Expect:100-continue
            ServicePointManager.DefaultConnectionLimit = 10;
            ServicePointManager.Expect100Continue = false;

            // The settings above are applied before this window is created, so its first API
            // request already uses them.
            new MainWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            NavigationService.EndSession();
            base.OnExit(e);
        }
    }
}
