/*
 * Reads build status from a TeamCity REST server using HTTP GET requests with XML responses. The
 * constructor probes the REST root once to set IsConnected. Every later call forms its address
 * from the stored settings through BasicUriString and CreateWebRequest. Builds lists all build
 * type ids, then for each one asks for a single build id and loads that build's details, so it
 * makes one request for the list plus up to two per type. Transport failures surface as
 * RestClientConnectionException from the constructor and as RestClientLoadDocumentException from
 * later loads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Xml.Linq;

namespace BuildScreen.Core.TeamCity
{
    public class RestClient : IDisposable
    {
        private bool _disposed;
        private readonly ConnectionSettings _configuration;

        public bool IsConnected { get; set; }

        public RestClient(ConnectionSettings configuration)
        {
            // With no settings or an empty domain, no request is sent, the settings are not
            // stored, and IsConnected stays false.
            if (configuration == null || String.IsNullOrEmpty(configuration.Domain))
            {
                this.IsConnected = false;
                return;
            }

            this._configuration = configuration;

            try
            {
                // This probe only has to succeed; its body is never read. A WebException is
                // rewrapped so callers can tell a failed connection from a later failed load.
                this.CreateWebRequest(this.BasicUriString()).GetResponse();
                this.IsConnected = true;
            }
            catch (WebException exception)
            {
                this.IsConnected = false;
                throw new RestClientConnectionException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Types without any build are skipped, so the result can hold fewer entries than there are
        /// build types; its order follows the server's buildTypes list.
        /// </summary>
        public ReadOnlyCollection<Build> Builds()
        {
            var builds = new List<Build>();
            var allTypeIds = GetAllTypeIds();
            foreach (var id in allTypeIds)
            {
                var build = this.BuildByTypeId(id);
                if (build != null)
                {
                    builds.Add(build);
                }
            }
            return new ReadOnlyCollection<Build>(builds);
        }

        public Build BuildByTypeId(string typeId)
        {
            var buildId = this.GetLastBuildIdByTypeId(typeId);
            // Returns null when the type has no build; otherwise a second request loads the
            // details.
            return buildId == null ? null : this.GetBuildByBuildId(buildId);
        }

        private IEnumerable<string> GetAllTypeIds()
        {
            var ids = new List<string>();
            var uriString = this.BasicUriString() + "buildTypes/";
            var doc = this.LoadXmlDocument(uriString);

            // Collects the id attribute of each buildType child under the root buildTypes element.
            var attributes = from xml in doc.Elements("buildTypes").Elements("buildType").Attributes("id")
                select xml;
            foreach (var attribute in attributes)
            {
                ids.Add(attribute.Value);
            }
            return ids;
        }

        private string GetLastBuildIdByTypeId(string typeId)
        {
            // count=1 asks the server for a single build; the first id attribute found is
            // returned, or null when the list is empty.
            var idUriString = string.Format(CultureInfo.InvariantCulture, "{0}buildTypes/id:{1}/builds/?count=1", this.BasicUriString(), typeId);
            var doc = this.LoadXmlDocument(idUriString);
            var idAttribute =
                from xml in doc.Elements("builds").Elements("build").Attributes("id")
                select xml;
            var attribute = idAttribute.FirstOrDefault();

            return attribute == null ? null : attribute.Value;
        }

        private Build GetBuildByBuildId(string buildId)
        {
            var build = new Build();

            var buildUriString = string.Format(CultureInfo.InvariantCulture, "{0}builds/id:{1}", this.BasicUriString(), buildId);
            var doc = this.LoadXmlDocument(buildUriString);

            // If the response root is not a build element, the returned Build keeps all default
            // values rather than being null.
            var buildElement = doc.Element("build");
            if (buildElement != null)
            {
                build.Id = buildElement.Attribute("id").Value;
                build.Number = buildElement.Attribute("number").Value;
                build.Status = buildElement.Attribute("status").Value;
                build.StatusText = buildElement.Element("statusText").Value;
                var buildTypeElement = buildElement.Element("buildType");
                build.TypeId = buildTypeElement.Attribute("id").Value;
                build.TypeName = buildTypeElement.Attribute("name").Value;
                build.ProjectId = buildTypeElement.Attribute("projectId").Value;
                build.ProjectName = buildTypeElement.Attribute("projectName").Value;
                // Both dates must match this exact pattern under the invariant culture; otherwise
                // ParseExact throws a FormatException.
                build.StartDate = DateTime.ParseExact(buildElement.Element("startDate").Value, "yyyyMMddTHHmmsszzzz", CultureInfo.InvariantCulture);
                build.FinishDate = DateTime.ParseExact(buildElement.Element("finishDate").Value, "yyyyMMddTHHmmsszzzz", CultureInfo.InvariantCulture);
            }
            return build;
        }

        private string BasicUriString()
        {
            string protocol = "http";
            if (this._configuration.UseSsl)
            {
                protocol = "https";
            }

            // The port is always written, even when it is the scheme's default. The trailing slash
            // lets callers append paths such as buildTypes/ directly.
            return string.Format(CultureInfo.InvariantCulture, "{0}://{1}:{2}/httpAuth/app/rest/", protocol, this._configuration.Domain, this._configuration.Port);
        }

        private HttpWebRequest CreateWebRequest(string requestUriString)
        {
            var req = (HttpWebRequest)WebRequest.Create(requestUriString);
            // Credentials are attached to every request, including the constructor's probe.
            req.Credentials = new NetworkCredential(this._configuration.UserName, this._configuration.Password);
            req.Method = "GET";
            if (this._configuration.IgnoreInvalidCertificate)
            {
                // This is a per-request callback, so it affects only requests made by this client.
                req.ServerCertificateValidationCallback = IgnoreCertificate;
            }
            return req;
        }

        private XDocument LoadXmlDocument(string xmlUriString)
        {
            XDocument xmlDoc = null;
            try
            {
                using (var response = this.CreateWebRequest(xmlUriString).GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        // A null stream leaves xmlDoc null, and the method returns that null.
                        if (stream != null)
                        {
                            using (var rdr = new StreamReader(stream))
                            {
                                xmlDoc = XDocument.Load(rdr);
                                rdr.Close();
                            }
                            stream.Close();
                        }
                    }
                    response.Close();
                }
            }
            catch (WebException exception )
            {
                // Only a WebException is wrapped; XML parse errors from XDocument.Load pass
                // through unchanged.
                throw new RestClientLoadDocumentException(exception.Message, exception);
            }

            return xmlDoc;
        }

        /// <summary>
        /// This is a process-wide alternative to the setting. Removing the handler before adding it
        /// keeps exactly one copy on ServicePointManager, however often this is called.
        /// </summary>
        public static void IgnoreInvalidCertificate() 
        {
            ServicePointManager.ServerCertificateValidationCallback -= IgnoreCertificate;
            ServicePointManager.ServerCertificateValidationCallback += IgnoreCertificate;
        }

        /// <summary>
        /// Accepts every certificate, whatever policy errors are reported.
        /// </summary>
        private static bool IgnoreCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; the class holds no disposable fields, so there is
        /// nothing to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;
            }
        }
    }
}
