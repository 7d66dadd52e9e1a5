/*
 * Shows an exception report as a modal WPF window whose bindings follow the assigned ReportModel,
 * and turns button clicks and keys into the model's step calls. ExecuteOnClick picks the handler
 * for the model's current state. The send runs the model's Send on a worker thread and keeps its
 * result in ContinueExecution, and Escape closes the window at any step. ReportException is the
 * entry point: it logs the exception, builds the model from this assembly's name and version, and
 * shows the dialog modally.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Asks the user to send a report of an exception: email, message, sending, thanks. The
    /// steps and the sending are the ReportModel's; this window only shows them.
    /// </summary>
    public partial class ReporterDialog : Window, ICMLView<ReportModel>
    {
        static readonly Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);

        ReportModel model;
        bool isModal;

        public ReporterDialog()
        {
            // The resources are added before InitializeComponent, so the markup's resource
            // references can resolve while it loads.
            NORRALINResources.InitialiseResources(Resources);
            InitializeComponent();
            Loaded += (s, e) => EmailBox.Focus();
            // A closed WPF window cannot be shown again, so callers holding the dialog can check
            // this flag first.
            Closed += (s, e) => IsClosed = true;
        }

        public ReporterDialog(ReportModel model) : this()
        {
            Model = model;
        }

        public ReportModel Model
        {
            get => model;
            set
            {
                model = value;
                // Setting DataContext together with the field makes the bindings follow whichever
                // model is assigned, including null.
                DataContext = value;
            }
        }

        /// <summary>True once the report has been sent.</summary>
        public bool ContinueExecution { get; set; }

        public bool IsModal => isModal;

        public bool IsClosed { get; set; }

        /// <summary>
        /// Because this is declared with new, IsModal is set only when the call is made through a
        /// ReporterDialog reference. The finally block clears it even when the dialog throws.
        /// </summary>
        public new bool? ShowDialog()
        {
            isModal = true;
            try
            {
                return base.ShowDialog();
            }
            finally
            {
                isModal = false;
            }
        }

        /// <summary>Does what the current step's main button does.</summary>
        public void ExecuteOnClick()
        {
            // A null Model, or a state not listed here, does nothing.
            switch (Model?.State)
            {
                case ReportFlowState.Step1Email:
                    Next_Click(this, null);
                    break;
                case ReportFlowState.Step2Message:
                    Send_Click(this, null);
                    break;
                case ReportFlowState.Step3ThankYou:
                    Close_Click(this, null);
                    break;
            }
        }

        void Next_Click(object sender, RoutedEventArgs e)
        {
            // Focus is queued at Input priority instead of being set directly, so the step change
            // can reach the screen first. It is queued only when Next returns true.
            if (Model != null && Model.Next())
                Dispatcher.BeginInvoke(new Action(() => MessageText.Focus()), DispatcherPriority.Input);
        }

        void Back_Click(object sender, RoutedEventArgs e)
        {
            Model?.Back();
        }

        async void Send_Click(object sender, RoutedEventArgs e)
        {
            // The model is read once, so assigning another Model while sending does not change
            // which one is sent. The state check allows a send only from the message step.
            ReportModel sending = Model;
            if (sending == null || sending.State != ReportFlowState.Step2Message)
                return;
            // Off the UI thread, so the Processing step shows while the request runs.
            ContinueExecution = await Task.Run(() => sending.Send());
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Handling the key in the preview (tunnelling) event keeps it from reaching the
                // focused text box.
                e.Handled = true;
                Close();
            }
        }

        /// <summary>
        /// Shows the report dialog for exception, modal, owned by owner when there is one.
        /// </summary>
        public static void ReportException(Exception exception, Window owner)
        {
            // The exception is logged first, so it is on record even if the dialog cannot be
            // shown.
            _logger.Value.Error(exception, "Reporting an exception");
            try
            {
                Assembly assembly = typeof(ReporterDialog).Assembly;
                // The report names this assembly, the one holding ReporterDialog, not the
                // caller's, together with the version UserStatus gives for it.
                var dialog = new ReporterDialog(new ReportModel(assembly.GetName().Name, UserStatus.VersionOf(assembly), exception));
                // WPF refuses an owner window that has never been shown, so a hidden owner is
                // skipped and the dialog is centred on screen instead.
                if (owner != null && owner.IsVisible)
                    dialog.Owner = owner;
                else
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures while building or showing the dialog are only logged and do not reach
                // the caller.
                _logger.Value.Error(ex, "Could not show the report dialog");
            }
        }
    }
}
