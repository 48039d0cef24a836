/*
 * Logs a centre in. The code and password must be non-empty, and they are sent to
 * ApiService.LoginCentreAsync. On success the session is stored with SessionService, handed to the
 * shell and started through NavigationService. Refusals show the server's message, and exceptions
 * are split into network errors and other errors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SerialPortWPF.Models;
using SerialPortWPF.Services;

namespace SerialPortWPF.Pages
{
    public partial class LoginPage : UserControl
    {
        private readonly ApiService _api = new ApiService();

        public LoginPage()
        {
            InitializeComponent();
        }

        private async void BTN_Login_Click(object sender, RoutedEventArgs e)
        {
            var code = (TXT_Code.Text ?? "").Trim();
            // The password is not trimmed, unlike the code, so spaces in it are sent as typed.
            var password = TXT_Password.Password ?? "";
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("يرجى إدخال رمز المركز وكلمة المرور", "تنبيه",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LOADING_Overlay.Visibility = Visibility.Visible;
            BTN_Login.IsEnabled = false;
            try
            {
                var result = await _api.LoginCentreAsync(code, password);
                // A null answer counts as a refusal and gets a default message.
                if (result == null || !result.Success)
                {
                    MessageBox.Show(result?.Message ?? "فشل تسجيل الدخول", "تنبيه",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // نفس مسار MainWindow.Window_Loaded للجلسة المحفوظة
                var session = new SessionData { CentreId = result.CentreId, UserName = result.UserName };
                // The session is stored before it is started, so the stored copy exists even if
                // starting it throws into the catch below.
                SessionService.Save(session);
                NavigationService.Shell.SetSession(session);
                NavigationService.StartSession(session);
            }
            catch (Exception ex)
            {
                MessageBox.Show(OfflineService.IsNetworkError(ex)
                        ? "تعذر الاتصال بالخادم"
                        : "خطأ في تسجيل الدخول:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores the button and overlay on every path, including the return after a
                // refusal.
                BTN_Login.IsEnabled = true;
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }
    }
}
