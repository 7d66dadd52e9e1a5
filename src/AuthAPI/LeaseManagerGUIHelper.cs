using System;
using System.ComponentModel;
using System.Windows;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Tells the user, in a message box owned by the window, when the licence check ends and the
    /// product may not be used. Stops listening when the window closes.
    /// </summary>
    public class LeaseManagerGUIHelper
    {
        readonly LeaseManager leaseManager;
        readonly Window owner;

        public LeaseManagerGUIHelper(LeaseManager leaseManager, Window owner)
        {
            this.leaseManager = leaseManager ?? throw new ArgumentNullException(nameof(leaseManager));
            this.owner = owner;
            leaseManager.PropertyChanged += LeaseManager_PropertyChanged;
            if (owner != null)
                owner.Closed += Owner_Closed;
        }

        void Owner_Closed(object sender, EventArgs e)
        {
            leaseManager.PropertyChanged -= LeaseManager_PropertyChanged;
            owner.Closed -= Owner_Closed;
        }

        void LeaseManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LeaseManager.LeaseState) || !leaseManager.LicenseChecked || leaseManager.LeaseState.MayUse)
                return;
            if (owner != null && !owner.Dispatcher.CheckAccess())
                owner.Dispatcher.BeginInvoke(new Action(ShowRefusal));
            else
                ShowRefusal();
        }

        void ShowRefusal()
        {
            string text = $"No hay licencia para {leaseManager.Product} (estado: {leaseManager.LeaseState.Status}).";
            if (owner != null)
                MessageBox.Show(owner, text, leaseManager.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                MessageBox.Show(text, leaseManager.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
