using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// The licence of one product for this user. CheckLicense asks the licence server for a lease
    /// (POST &lt;BRIMETO_SERVICES_URL&gt;/lease); the lease is taken only when its RS256 signature
    /// checks against the product's public key. When the check ends, LicenseChecked is true and
    /// PropertyChanged is raised for LeaseState.
    /// </summary>
    public class LeaseManager : INotifyPropertyChanged
    {
        static readonly Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);
        internal const int TimeoutMilliseconds = 5000;

        readonly string jwk;
        readonly bool needsLicense;
        LeaseState leaseState;
        bool licenseChecked;
        int localExecutions;
        int localFilesProcessed;

        public event PropertyChangedEventHandler PropertyChanged;

        internal LeaseManager(string product, string version, string jwk, bool needsLicense)
        {
            Product = product;
            Version = version;
            this.jwk = jwk;
            this.needsLicense = needsLicense;
            leaseState = needsLicense ? new LeaseState(ApplicationGUIStatus.Checking, null) : new LeaseState(ApplicationGUIStatus.FreeApp, null);
            Settings = new ProductSettings(product);
            localExecutions = Settings.GetProductSetting(nameof(LocalExecutions), 0);
            localFilesProcessed = Settings.GetProductSetting(nameof(LocalFilesProcessed), 0);
        }

        internal string Product { get; }

        public string Version { get; }

        public ProductSettings Settings { get; }

        public LeaseState LeaseState => leaseState;

        /// <summary>True once CheckLicense has ended, whatever it gave.</summary>
        public bool LicenseChecked => licenseChecked;

        /// <summary>Times the product has run here, kept in Settings.</summary>
        public int LocalExecutions
        {
            get => localExecutions;
            set
            {
                if (localExecutions == value)
                    return;
                localExecutions = value;
                Settings.SetProductSetting(nameof(LocalExecutions), value);
                OnPropertyChanged(nameof(LocalExecutions));
            }
        }

        /// <summary>Files the product has processed here, kept in Settings.</summary>
        public int LocalFilesProcessed
        {
            get => localFilesProcessed;
            set
            {
                if (localFilesProcessed == value)
                    return;
                localFilesProcessed = value;
                Settings.SetProductSetting(nameof(LocalFilesProcessed), value);
                OnPropertyChanged(nameof(LocalFilesProcessed));
            }
        }

        /// <summary>
        /// Synchronous, within a short timeout. A free app gets FreeApp without asking; otherwise a
        /// refusal, no address, no server or a lease that does not verify leave it Unlicensed.
        /// </summary>
        public void CheckLicense()
        {
            LeaseState result;
            try
            {
                result = needsLicense ? RequestLease() : new LeaseState(ApplicationGUIStatus.FreeApp, null);
            }
            catch (Exception ex)
            {
                _logger.Value.Error(ex, "Licence check for {0} failed", Product);
                result = new LeaseState(ApplicationGUIStatus.Unlicensed, ex.Message);
            }
            if (result.Reason != null)
                _logger.Value.Warn("No lease for {0} {1}: {2}", Product, Version, result.Reason);
            else
                _logger.Value.Info("Lease for {0} {1}: {2}", Product, Version, result.Status);
            licenseChecked = true;
            leaseState = result;
            OnPropertyChanged(nameof(LicenseChecked));
            OnPropertyChanged(nameof(LeaseState));
        }

        LeaseState RequestLease()
        {
            string request = new JObject { ["product"] = Product, ["version"] = Version }.ToString(Formatting.None);
            ServiceResponse response = ServicesClient.Post("/lease", request, TimeoutMilliseconds);
            if (!response.Ok)
                return new LeaseState(ApplicationGUIStatus.Unlicensed, response.Error + " " + response.Body);
            string lease = (string)JObject.Parse(response.Body)["lease"];
            string refusal = LeaseVerifier.Verify(lease, jwk, Product, DateTime.UtcNow, out ApplicationGUIStatus status);
            return new LeaseState(status, refusal);
        }

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Checks a lease: a JWS in compact form (header.payload.signature, base64url) signed RS256
    /// with the product's key, whose payload names the product, its state (Licensed or Trial)
    /// and when it expires ("exp", Unix seconds).
    /// </summary>
    internal static class LeaseVerifier
    {
        /// <summary>Null when the lease is good (status is then its state), else why not.</summary>
        internal static string Verify(string lease, string jwk, string product, DateTime utcNow, out ApplicationGUIStatus status)
        {
            status = ApplicationGUIStatus.Unlicensed;
            string[] parts = (lease ?? "").Split('.');
            if (parts.Length != 3)
                return "la respuesta no trae una licencia";
            JObject key, header, payload;
            try
            {
                key = JObject.Parse(jwk ?? "");
                header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
                payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException)
            {
                return "licencia o clave ilegible: " + ex.Message;
            }
            if ((string)key["kty"] != "RSA" || key["n"] == null || key["e"] == null)
                return "la clave del producto no es una clave RSA";
            if ((string)header["alg"] != "RS256")
                return "algoritmo no admitido: " + (string)header["alg"];
            if (key["kid"] != null && header["kid"] != null && (string)key["kid"] != (string)header["kid"])
                return "la licencia está firmada con otra clave";
            if (!SignatureChecks(parts, key))
                return "la firma de la licencia no es válida";
            if ((string)payload["product"] != product)
                return "la licencia es de otro producto";
            long? expires = payload["exp"]?.Type == JTokenType.Integer ? (long?)payload["exp"] : null;
            if (expires == null || DateTimeOffset.FromUnixTimeSeconds(expires.Value).UtcDateTime <= utcNow)
                return "la licencia ha caducado";
            if (!Enum.TryParse((string)payload["state"], false, out ApplicationGUIStatus state) || !Enum.IsDefined(typeof(ApplicationGUIStatus), state))
                return "estado de licencia desconocido";
            if (state == ApplicationGUIStatus.Licensed || state == ApplicationGUIStatus.Trial)
            {
                status = state;
                return null;
            }
            // A signed refusal keeps its reason (e.g. AppNeedsUpdate); FreeApp or Checking from a
            // server are refused as Unlicensed, so only this product's own flag makes a free app.
            if (state == ApplicationGUIStatus.GetInTouch || state == ApplicationGUIStatus.AppNeedsUpdate)
                status = state;
            return "la licencia no permite el uso (" + state + ")";
        }

        static bool SignatureChecks(string[] parts, JObject key)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Base64UrlDecode((string)key["n"]),
                        Exponent = Base64UrlDecode((string)key["e"])
                    });
                    byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                    return rsa.VerifyData(signed, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentException)
            {
                return false;
            }
        }

        internal static byte[] Base64UrlDecode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                case 1: throw new FormatException("Not base64url");
            }
            return Convert.FromBase64String(s);
        }
    }
}
