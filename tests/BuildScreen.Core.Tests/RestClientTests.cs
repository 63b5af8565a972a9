using System;
using System.Linq;
using BuildScreen.Core.TeamCity;
using Xunit;

namespace BuildScreen.Core.Tests
{
    public class RestClientTests : IClassFixture<TeamCityStandIn>
    {
        private readonly TeamCityStandIn _standIn;

        public RestClientTests(TeamCityStandIn standIn)
        {
            this._standIn = standIn;
        }

        /// <summary>
        /// The defaults are the credentials TeamCityStandIn hands to the stub, so only a test that
        /// passes another password is refused; useSsl also picks the HTTPS port, because each port
        /// serves only its own scheme.
        /// </summary>
        private ConnectionSettings Settings(string password = "secret", bool useSsl = false)
        {
            var port = useSsl ? this._standIn.HttpsPort : this._standIn.HttpPort;
            return new ConnectionSettings { Domain = "127.0.0.1", Port = port, UserName = "admin", Password = password, UseSsl = useSsl };
        }

        [Fact]
        public void ConnectsOnlyToARunningServerWithTheRightPassword()
        {
            using (var client = new RestClient(this.Settings()))
            {
                Assert.True(client.IsConnected);
            }
            // A null settings object, or one without a domain, gives a client that reports no
            // connection instead of throwing, unlike the wrong password or silent port below.
            Assert.False(new RestClient(null).IsConnected);
            Assert.False(new RestClient(new ConnectionSettings { Port = this._standIn.HttpPort }).IsConnected);
            Assert.Throws<RestClientConnectionException>(() => new RestClient(this.Settings("wrong")));
            // FreePort returns a port whose listener has already stopped, so nothing answers there
            // and the connection attempt itself fails.
            var silent = this.Settings();
            silent.Port = TeamCityStandIn.FreePort();
            Assert.Throws<RestClientConnectionException>(() => new RestClient(silent));
        }

        [Fact]
        public void BuildsGivesTheNewestBuildOfEveryConfiguration()
        {
            using (var client = new RestClient(this.Settings()))
            {
                var builds = client.Builds();
                // One build per configuration, in the order 105, 104, 102; the stub lists each
                // configuration's builds with the highest id first.
                Assert.Equal(new[] { "105", "104", "102" }, builds.Select(build => build.Id));
                var web = builds[2];
                Assert.Equal(("311", "FAILURE", "Compilation error", "Web_Build", "Build", "Web", "Web"), (web.Number, web.Status, web.StatusText, web.TypeId, web.TypeName, web.ProjectId, web.ProjectName));
                // DateTimeOffset equality compares the UTC instants, so the -05:00 offset of the
                // expected value need not match the offset new DateTimeOffset gives StartDate.
                Assert.Equal(DateTimeOffset.Parse("2026-12-09T17:05:00-05:00"), new DateTimeOffset(web.StartDate));
                Assert.Equal(DateTimeOffset.Parse("2026-12-09T17:06:41-05:00"), new DateTimeOffset(web.FinishDate));
            }
        }

        [Fact]
        public void BuildByTypeIdGivesTheNewestBuildOfThatConfiguration()
        {
            using (var client = new RestClient(this.Settings()))
            {
                Assert.Equal("105", client.BuildByTypeId("Core_Build").Id);
                // A known configuration without builds gives null, while an id the stub does not
                // know makes it answer 404 and the client throw.
                Assert.Null(client.BuildByTypeId("Web_Nightly"));
                Assert.Throws<RestClientLoadDocumentException>(() => client.BuildByTypeId("Unknown"));
            }
        }

        [Fact]
        public void HttpsAcceptsAnUntrustedCertificateOnlyWhenTold()
        {
            var settings = this.Settings(useSsl: true);
            Assert.Throws<RestClientConnectionException>(() => new RestClient(settings));
            settings.IgnoreInvalidCertificate = true;
            using (var client = new RestClient(settings))
            {
                Assert.Equal(3, client.Builds().Count);
            }
            // Turning the option back off checks that a client created earlier with it on does not
            // make a later client accept the certificate.
            settings.IgnoreInvalidCertificate = false;
            Assert.Throws<RestClientConnectionException>(() => new RestClient(settings));
        }
    }
}
