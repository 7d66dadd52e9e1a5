using System;
using System.IO;
using System.Net;
using System.Text;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// JSON over HTTP to the maker's services (licence and reports). Their address is only a
    /// setting, the environment variable BRIMETO_SERVICES_URL; without it nothing is sent.
    /// Uses WebClient, which is in System.dll on net48 (also under Mono) and still works on net8.
    /// </summary>
    internal static class ServicesClient
    {
        internal const string UrlVariable = "BRIMETO_SERVICES_URL";

        /// <summary>The configured address without its trailing slash, or null.</summary>
        internal static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(UrlVariable);
                return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
            }
        }

        /// <summary>
        /// Posts json to BaseUrl + path. Never throws for a missing address, a missing server or an
        /// error answer: Error then says why.
        /// </summary>
        internal static ServiceResponse Post(string path, string json, int timeoutMilliseconds)
        {
            string baseUrl = BaseUrl;
            if (baseUrl == null)
                return new ServiceResponse(null, "no hay dirección de servicios (" + UrlVariable + ")");
            string url = baseUrl + path;
#pragma warning disable SYSLIB0014 // WebClient: the one client in both net48's System.dll and net8
            using (var client = new TimedWebClient(timeoutMilliseconds))
#pragma warning restore SYSLIB0014
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                try
                {
                    return new ServiceResponse(client.UploadString(url, "POST", json), null);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse response)
                {
                    using (response)
                    using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                    {
                        int code = (int)response.StatusCode;
                        return new ServiceResponse(reader.ReadToEnd(), "el servidor respondió " + code);
                    }
                }
                catch (Exception ex) when (ex is WebException || ex is UriFormatException || ex is NotSupportedException || ex is IOException)
                {
                    return new ServiceResponse(null, ex.Message);
                }
            }
        }

#pragma warning disable SYSLIB0014
        class TimedWebClient : WebClient
        {
            readonly int timeout;

            public TimedWebClient(int timeout) { this.timeout = timeout; }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = timeout;
                if (request is HttpWebRequest http)
                    http.ReadWriteTimeout = timeout;
                return request;
            }
        }
#pragma warning restore SYSLIB0014
    }

    internal sealed class ServiceResponse
    {
        internal ServiceResponse(string body, string error)
        {
            Body = body;
            Error = error;
        }

        internal string Body { get; }
        /// <summary>Null on success (2xx).</summary>
        internal string Error { get; }
        internal bool Ok => Error == null;
    }
}
