/*
 * Checks how the service talks to the EFR replacement: where configuration goes, how logon and
 * logoff are audited, and how the local queue holds operations while the EFR is down or refuses
 * them and resends them in order. Requests are read back from the replacement's received list
 * after a mark. Resending runs in the background, so the tests poll with WaitUntil until the
 * expected request arrives. Tests that stop the EFR or refuse a configuration restart it or empty
 * the queue before they end.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.EfstaSk;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.LocalStorage;
using Xunit;

namespace EfstaSk.Tests
{
    public class ServiceTests : TestHost
    {
        [Fact]
        public void ConfigurationGoesWhereTheEfrSays()
        {
            var mark = Mark;

            EfstaSkService.Configure();
            // With per-terminal config on, the last request goes to a name built from the
            // department code without its dash and the terminal name without its space, so BA-01
            // and POS 1 give BA01_POS1.
            EfrService.PerTerminalConfig = true;
            EfstaSkService.Configure();
            EfrService.PerTerminalConfig = false;

            var paths = EfrService.Received().Skip(mark).Select(r => r.Path);
            Assert.Equal(new[] { "/cfg?RN=def", "/cfg?RN=def", "/cfg?RN=def", "/cfg?RN=BA01_POS1" }, paths);
            var cfg = Since(mark, "/cfg?RN=BA01_POS1").Single()["RootCfgC"];
            Assert.Equal("Bistro Dunaj s.r.o.", (string)cfg["Cmp"]["Nam"]);
            Assert.Equal("BA01", (string)cfg["Loc"]["TL"]);
            Assert.Equal("POS1", (string)cfg["Trm"]["TT"]);
            Assert.Equal("TalrodexPOS v. " + ConfigService.Config.LastAppVersion, (string)cfg["Trm"]["SW"]);
        }

        [Fact]
        public void UserLogonAndLogoffAreAudited()
        {
            Thread.Sleep(1000);
            var before = DateTime.Now.AddSeconds(-1);
            var mark = Mark;

            EfstaSkService.RegisterAudit(AuditEvent.UserLogon, Cashier, Cashier.Name);
            var logon = LastAudit;
            EfstaSkService.RegisterAudit(AuditEvent.UserLogout, Cashier, Cashier.Name);

            Assert.Equal(new[] { 80, 40 }, AuditsSince(mark));
            // The audit carries the user's code and name, and a description built from the name.
            Assert.Equal(("7", "Anna", "User Anna Logged In"), ((string)logon["Opr"], (string)logon["OprN"], (string)logon["Dsc"]));
            Assert.Equal("User Anna Logged Out", (string)LastAudit["Dsc"]);
            Assert.True(DateTime.Parse((string)logon["D"], CultureInfo.InvariantCulture) > before);
        }

        [Fact]
        public void WhileTheEfrIsDownEverythingIsQueuedAndSentInOrderWhenItIsBack()
        {
            EfrService.Stop();
            EfstaSkService.RegisterAudit(AuditEvent.UserLogon, Cashier, Cashier.Name);
            EfstaSkService.Configure();
            EfstaSkService.RegisterAudit(AuditEvent.UserLogout, Cashier, Cashier.Name);
            // Read while the EFR is still down, so the first queued item is the logon audit
            // registered first.
            var queued = EfstaSkPlugin.DataStorage.TryGetFirstCachedOperation();
            var mark = Mark;
            EfrService.Start();
            // Restarting the EFR lets the background resend drain the queue; the wait polls until
            // the last audit received has the code that the expected list below ends with.
            WaitUntil(() => AuditsSince(mark).LastOrDefault() == 125);

            Assert.Equal(CachedOperationType.Audit, queued.OperationType);
            Assert.Contains("User Anna Logged In", queued.Operation);
            var sent = EfrService.Received().Skip(mark).Where(r => r.Body != null)
                .Select(r => r.Body["RootAuditC"]?["Code"]?.ToString() ?? r.Path);
            // The queued logon, configuration and logout arrive in the order they were registered,
            // between the audits sent around the resend, and the queue ends empty.
            Assert.Equal(new[] { "70", "120", "123", "80", "/cfg?RN=def", "40", "125" }, sent);
            Assert.False(EfstaSkPlugin.DataStorage.ContainsCachedOperations());
        }

        [Fact]
        public void ARefusedConfigurationIsQueuedAndTheRestWaitsBehindIt()
        {
            var restaurant = (Restaurant)RestaurantHelpers.CurrentRestaurant;
            // Restoring the tax id after the configuration was queued does not let it through:
            // after two tries the queue still starts with it, and the logon registered later is
            // not among the audits received.
            restaurant.TaxId = null;
            var mark = Mark;

            EfstaSkService.Configure();
            restaurant.TaxId = "SK2020123456";
            WaitUntil(() => Since(mark, "/cfg?RN=def").Count(b => b != null) >= 2);
            EfstaSkService.RegisterAudit(AuditEvent.UserLogon, Cashier, Cashier.Name);

            var storage = EfstaSkPlugin.DataStorage;
            Assert.Equal(CachedOperationType.Configuration, storage.TryGetFirstCachedOperation().OperationType);
            Assert.Equal(new[] { 70, 120, 123 }, AuditsSince(mark));
            // Disposing the cache service stops the resends so the queue can be emptied and a
            // fresh service installed for the next tests.
            EfstaSkPlugin.CacheService.Dispose();
            Thread.Sleep(500); // a resend under way ends on the refused configuration still first
            for (var item = storage.TryGetFirstCachedOperation(); item != null; item = storage.TryGetFirstCachedOperation())
                storage.RemoveCachedOperation(item.Index);
            EfstaSkPlugin.CacheService = new CacheService();
        }

        [Fact]
        public void ItemsLeftFromAnEarlierRunAreResentAtStart()
        {
            // Stored before this test's cache service exists, as an item left from an earlier run
            // would be; creating the service resends it, between the audits it sends around a
            // resend.
            EfstaSkPlugin.DataStorage.CacheOperation(Factory.CreateAudit(AuditEvent.PrinterUnavailable, null));
            var mark = Mark;

            using (new CacheService())
                WaitUntil(() => AuditsSince(mark).LastOrDefault() == 125);

            Assert.Equal(new[] { 120, 123, 150, 125 }, AuditsSince(mark));
            Assert.False(EfstaSkPlugin.DataStorage.ContainsCachedOperations());
        }
    }
}
