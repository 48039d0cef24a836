/*
 * Keeps the window's content host and the session's single DashboardPage in static properties.
 * StartSession creates and shows the dashboard, other pages are swapped into Host with Navigate,
 * and BackToDashboard shows the same instance again so its state survives. Navigation has no
 * effect until Host is set.
 */
using System.Windows.Controls;
using SerialPortWPF.Models;
using SerialPortWPF.Pages;

namespace SerialPortWPF.Services
{
    /// <summary>
    /// Single in-window navigation hub.
    ///
    /// ONE <see cref="DashboardPage"/> instance lives for the whole session.
    /// </summary>
    public static class NavigationService
    {
        public static ContentControl Host { get; set; }
        public static MainWindow Shell { get; set; }

        public static DashboardPage Dashboard { get; private set; }

        public static void Navigate(UserControl page)
        {
            if (Host != null) Host.Content = page;
        }

        /// <summary>Login success: create the Dashboard and show it.</summary>
        public static void StartSession(SessionData session)
        {
            Dashboard = new DashboardPage(session);
            Navigate(Dashboard);
        }

        /// <summary>Ends the session and shuts the Dashboard down.</summary>
        public static void EndSession()
        {
            if (Dashboard != null)
            {
                // Host content is left unchanged; the caller shows whatever replaces the
                // dashboard.
                Dashboard.Shutdown();
                Dashboard = null;
            }
        }

        /// <summary>Back from a settings page: restore the exact same Dashboard
        /// instance with all its state.</summary>
        public static void BackToDashboard()
        {
            if (Dashboard != null) Navigate(Dashboard);
        }
    }
}
