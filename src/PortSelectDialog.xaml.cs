/*
 * Modal picker for a serial port name: the combo box lists the ports found when the dialog is
 * built, OK stores the selection in SelectedPort and returns true, and Cancel returns false.
 */
using System.IO.Ports;
using System.Windows;

namespace SerialPortWPF
{
    public partial class PortSelectDialog : Window
    {
        public string SelectedPort { get; private set; }

        public PortSelectDialog()
        {
            InitializeComponent();
            CMB_Port.ItemsSource = SerialPort.GetPortNames();
            if (CMB_Port.Items.Count > 0)
                CMB_Port.SelectedIndex = 0;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Stays null when no port is listed or selected.
            SelectedPort = CMB_Port.SelectedItem?.ToString();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
