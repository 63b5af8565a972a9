/*
 * Settings RestClient reads to form its base address, send basic credentials, and decide whether
 * to accept any server certificate.
 */
namespace BuildScreen.Core.TeamCity
{
    public class ConnectionSettings
    {
        public string Domain { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool UseSsl { get; set; }

        public bool IgnoreInvalidCertificate { get; set; }
    }
}
