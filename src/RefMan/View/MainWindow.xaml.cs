/*
 * On load, takes the DataEntry view model from DataContext, builds a LeaseManagerGUIHelper around
 * its AppInfo and this window, then runs the licence check. On close, drops the helper. Shared
 * resources are set up before InitializeComponent.
 */
using MaterialDesignExtensions.Controls;

using Brimeto.AuthAPI;
using Brimeto.RefMan.ModelView;

namespace Brimeto.RefMan.View
{
    using System;
    using System.Windows;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MaterialWindow
    {
        public static NLog.Logger Logger => _logger.Value;
        /// <summary>
        /// Lazy delays creating the logger until its first use.
        /// </summary>
        private static Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);

        private LeaseManagerGUIHelper LeaseManagerGUIHelper;

        public MainWindow()
        {
            Logger.Debug("Creating");

            Brimeto.AuthAPI.View.NORRALINResources.InitialiseResources(this.Resources);

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Debug("Loaded");

            // The direct cast throws if DataContext is not a DataEntry.
            DataEntry dataEntry = (DataEntry)this.DataContext;

            LeaseManagerGUIHelper = new LeaseManagerGUIHelper(dataEntry.AppInfo, this);

            dataEntry.AppInfo.CheckLicense();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Logger.Debug("Closed");

            LeaseManagerGUIHelper = default;
        }
    }
}
