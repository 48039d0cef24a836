/*
 * Dialog that links a driver and a truck to a supplier of the given centre. On load it fills the
 * combo with that centre's supplier list. On save it checks the selection and both text fields,
 * sends them to the API, and turns the integer result into a message. Only a result of 1 closes
 * the dialog with DialogResult true; Cancel closes it with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using SerialPortWPF.Models;
using SerialPortWPF.Services;

namespace SerialPortWPF.Windows
{
    /// <summary>
    /// نافذة إضافة ربط سائق↔شاحنة لمجمّع معيّن.
    /// </summary>
    public partial class AddChauffeurWindow : Window
    {
        private readonly ApiService _api = new ApiService();
        private readonly string _centre;

        public AddChauffeurWindow(string centre)
        {
            InitializeComponent();
            // A null centre becomes an empty string, so the list request always gets a non-null
            // value.
            _centre = centre ?? "";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LOADING_Overlay.Visibility = Visibility.Visible;
            try
            {
                // A null list becomes empty so the combo is always bound; a load error leaves the
                // combo empty but the dialog open.
                var list = await _api.GetFournisseurListAsync(_centre) ?? new List<Fournisseur>();
                CMB_Emp.ItemsSource = list;
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر تحميل قائمة المجمّعين:\n" + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { LOADING_Overlay.Visibility = Visibility.Collapsed; }
        }

        private async void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            var emp = CMB_Emp.SelectedItem as Fournisseur;
            // The supplier must have a Matricule, because that is the key sent with the save
            // request.
            if (emp == null || string.IsNullOrEmpty(emp.Matricule))
            {
                MessageBox.Show("يرجى اختيار المجمّع", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Values are trimmed, so whitespace-only entries fail the empty check.
            var chauf = (TXT_Chauffeur.Text ?? "").Trim();
            var camion = (TXT_Camion.Text ?? "").Trim();
            if (string.IsNullOrEmpty(chauf) || string.IsNullOrEmpty(camion))
            {
                MessageBox.Show("يرجى إدخال السائق والشاحنة", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            LOADING_Overlay.Visibility = Visibility.Visible;
            // Save stays disabled during the call so a second click can't submit twice; the
            // finally block re-enables it on every path.
            BTN_Save.IsEnabled = false;
            try
            {
                int res = await _api.SaveChauffeurCamionAsync(emp.Matricule, chauf, camion);
                // 1 means saved, 2 means this driver and truck already exist for the supplier, and
                // any other value is treated as a save failure.
                switch (res)
                {
                    case 1:
                        MessageBox.Show("تم الحفظ بنجاح", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                        Close();
                        break;
                    case 2:
                        MessageBox.Show("! هذا السائق والشاحنة مسجّلان مسبقًا لهذا المجمّع", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    default:
                        MessageBox.Show("! حدث خطأ أثناء الحفظ، اتصل بالإدارة", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BTN_Save.IsEnabled = true;
                LOADING_Overlay.Visibility = Visibility.Collapsed;
            }
        }

        private void BTN_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
