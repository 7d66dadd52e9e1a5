using System;
using System.ComponentModel;
using System.Windows;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Tells the user, in a message box owned by the window, when the licence check ends and the
    /// product may not be used.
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
        }

        void LeaseManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(LeaseManager.LeaseState) || !leaseManager.LicenseChecked || leaseManager.LeaseState.MayUse)
                return;
            string text = $"No hay licencia para {leaseManager.Product} (estado: {leaseManager.LeaseState.Status}).";
            MessageBox.Show(owner, text, leaseManager.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
