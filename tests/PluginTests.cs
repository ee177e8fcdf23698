/*
 * Covers the plugin's lifetime and its shared services: construction under a refused licence,
 * version tracking in the config, the about text, and how the main terminal shares its EFR
 * address. The tests change shared static state such as the cache service, the shutdown flag, the
 * EFR and the config, and put it back before they end so the following tests see the host as
 * TestHost set it up.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.EfstaSk;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.EfstaSk.Ui;
using Xunit;

namespace EfstaSk.Tests
{
    public class PluginTests : TestHost
    {
        [Fact]
        public void PluginStartsBehindTheRefusedLicenceAndSendsItsStopAudit()
        {
            var mark = Mark;
            var cacheService = EfstaSkPlugin.CacheService;

            var plugin = new EfstaSkPlugin();

            Assert.Equal("sk-SK", Thread.CurrentThread.CurrentCulture.Name);
            // The constructor replaces the static cache service, so the one captured above is no
            // longer the one in use.
            Assert.NotSame(cacheService, EfstaSkPlugin.CacheService);
            Assert.Contains(Host.Log.Lines, l => l.Contains("WARN No licence for module 21059301"));
            // Without a licence the plugin asks the host to shut down yet stays constructed, and
            // it sends no audit until it is disposed.
            Assert.True(Host.ShutdownRequested.IsSet);
            Assert.Empty(AuditsSince(mark));
            plugin.Dispose();
            Assert.Equal(new[] { 40 }, AuditsSince(mark));
            Assert.Equal("EFSTA Plugin Stopped", (string)LastAudit["Dsc"]);
            // Clears the shutdown flag and installs a fresh cache service so the shared host is
            // usable by the next test.
            Host.ShutdownRequested.Reset();
            EfstaSkPlugin.CacheService = new CacheService();
        }

        [Fact]
        public void VersionChangesSendTheirAuditsOnceAndAreKept()
        {
            var config = ConfigService.Config;
            var appVersion = config.LastAppVersion;
            // With no stored app version and a different stored plugin version, the first check
            // sends one audit for each; the second call sends nothing because the first stored
            // both versions.
            config.LastAppVersion = null;
            config.LastPluginVersion = "1.7.3";
            var mark = Mark;

            ConfigService.CheckVersions();
            ConfigService.CheckVersions();

            Assert.Equal(new[] { 250, 255 }, AuditsSince(mark));
            Assert.Equal("New plugin version installed 1.0.0.0", (string)LastAudit["Dsc"]);
            Assert.Equal(appVersion, config.LastAppVersion);
            Assert.Equal("1.0.0.0", config.LastPluginVersion);
            // Prefixing the stored app version makes it differ from the running one, so only the
            // app audit is sent again.
            config.LastAppVersion = "0." + appVersion;
            mark = Mark;
            ConfigService.CheckVersions();
            Assert.Equal(new[] { 250 }, AuditsSince(mark));
            Assert.Equal("New app version installed " + appVersion, (string)LastAudit["Dsc"]);
        }

        [Fact]
        public void AboutShowsTheVersionsAndTheEfrAndSaysWhenTheEfrIsDown()
        {
            var viewManager = new ViewManager();

            AboutViewer.Show(viewManager);
            // The second Show runs with the EFR stopped, so its text ends with the not-reachable
            // message in place of the version; the EFR is started again for the other tests.
            EfrService.Stop();
            AboutViewer.Show(viewManager);
            EfrService.Start();

            var expected = $"Plug-in version: 1.0.0.0\nApplication version: {ConfigService.Config.LastAppVersion}\nEFR address: localhost:{EfrService.Port}\nEFR version: ";
            Assert.Equal(EfstaSkResources.AboutMenuButtonText + ": " + expected + EfrService.Version, viewManager.Shown[0]);
            Assert.EndsWith(expected + EfstaSkResources.EfrNotReachable, viewManager.Shown[1]);
        }

        [Fact]
        public void TheMainTerminalHandsItsEfrAddressToTheOthers()
        {
            // As server the main terminal sends its EFR address to the group as soon as it
            // subscribes and again after each address update.
            using (SynchronizationService.SubscribeAsServer())
            {
                Assert.Equal($"{{\"Host\":\"localhost\",\"Port\":{EfrService.Port}}}", Host.SentToGroupTerminals.Last());
                ConfigService.UpdateEfrAddress("efr.example", 7000, "test");
                Assert.Equal("{\"Host\":\"efr.example\",\"Port\":7000}", Host.SentToGroupTerminals.Last());
            }
            using (SynchronizationService.SubscribeAsClient())
            {
                Host.Notifications.GroupTerminalMessageReceived.OnNext($"{{\"Host\":\"localhost\",\"Port\":{EfrService.Port}}}");
            }
            // The client writes the address from the group message into the config, which also
            // puts back the local EFR address changed in the server block.
            Assert.Equal(("localhost", EfrService.Port), (ConfigService.Config.Host, ConfigService.Config.Port));
            Assert.EndsWith($"EFR address localhost:{EfrService.Port} from main terminal.", Host.Log.Lines.Last(l => l.Contains("EFR address")));
        }
    }
}
