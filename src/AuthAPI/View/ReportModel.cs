using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// The error report that ReporterDialog walks the user through: email (Step1Email), message
    /// (Step2Message), sending (Processing) and thanks (Step3ThankYou). It sends the report as
    /// JSON by POST to &lt;BRIMETO_SERVICES_URL&gt;/report. No WPF types, so it runs anywhere.
    /// </summary>
    public class ReportModel : INotifyPropertyChanged
    {
        static readonly Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);
        static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        internal const int TimeoutMilliseconds = 15000;

        string email;
        string message;
        ReportFlowState state = ReportFlowState.Step1Email;
        string errorText;
        string reportFile;

        public event PropertyChangedEventHandler PropertyChanged;

        public ReportModel(string product, string version, Exception exception)
        {
            Product = product;
            Version = version;
            Exception = exception;
        }

        public string Product { get; }

        public string Version { get; }

        public Exception Exception { get; }

        /// <summary>The exception's full text (type, message, stack, inner exceptions), as sent.</summary>
        public string ExceptionText => Exception?.ToString() ?? "";

        public string Email
        {
            get => email;
            set { if (email != value) { email = value; OnPropertyChanged(nameof(Email)); } }
        }

        public string Message
        {
            get => message;
            set { if (message != value) { message = value; OnPropertyChanged(nameof(Message)); } }
        }

        public ReportFlowState State
        {
            get => state;
            private set { if (state != value) { state = value; OnPropertyChanged(nameof(State)); } }
        }

        /// <summary>Why the last step could not be taken (bad email, report not sent); null when none.</summary>
        public string ErrorText
        {
            get => errorText;
            private set { if (errorText != value) { errorText = value; OnPropertyChanged(nameof(ErrorText)); OnPropertyChanged(nameof(HasError)); } }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorText);

        /// <summary>The name the report service gave the stored report, once sent.</summary>
        public string ReportFile
        {
            get => reportFile;
            private set { if (reportFile != value) { reportFile = value; OnPropertyChanged(nameof(ReportFile)); } }
        }

        /// <summary>From the email step to the message step, when the email looks like one.</summary>
        public bool Next()
        {
            if (State != ReportFlowState.Step1Email)
                return false;
            if (!EmailPattern.IsMatch((Email ?? "").Trim()))
            {
                ErrorText = "Introduzca un correo electrónico válido.";
                return false;
            }
            Email = Email.Trim();
            ErrorText = null;
            State = ReportFlowState.Step2Message;
            return true;
        }

        /// <summary>From the message step back to the email step.</summary>
        public bool Back()
        {
            if (State != ReportFlowState.Step2Message)
                return false;
            ErrorText = null;
            State = ReportFlowState.Step1Email;
            return true;
        }

        /// <summary>The report as sent: product, version, email, message and exception.</summary>
        public string ToJson()
        {
            return new JObject
            {
                ["product"] = Product,
                ["version"] = Version,
                ["email"] = Email,
                ["message"] = Message,
                ["exception"] = ExceptionText
            }.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Sends the report (synchronous; State is Processing meanwhile). True when the service
        /// took it (State Step3ThankYou); otherwise ErrorText says why and State goes back to
        /// Step2Message. Never throws for a failure to send.
        /// </summary>
        public bool Send()
        {
            if (State != ReportFlowState.Step2Message)
                return false;
            ErrorText = null;
            State = ReportFlowState.Processing;
            ServiceResponse response = ServicesClient.Post("/report", ToJson(), TimeoutMilliseconds);
            if (!response.Ok)
            {
                _logger.Value.Warn("Report for {0} not sent: {1}", Product, response.Error);
                ErrorText = "No se ha podido enviar el informe: " + response.Error;
                State = ReportFlowState.Step2Message;
                return false;
            }
            ReportFile = FileNameFrom(response.Body);
            _logger.Value.Info("Report for {0} sent as {1}", Product, ReportFile);
            State = ReportFlowState.Step3ThankYou;
            return true;
        }

        static string FileNameFrom(string body)
        {
            try
            {
                return (string)JObject.Parse(body ?? "")["file"];
            }
            catch (JsonException)
            {
                return body?.Trim();
            }
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
