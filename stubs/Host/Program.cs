// Stand-in for the POS host's start: fills the in-memory host, creates the plug-in as the host does,
// and disposes it when the plug-in asks the host to shut it down.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            var host = PluginContext.Host;
            host.TerminalSettings = new HostTerminalSettings { Culture = CultureInfo.GetCultureInfo("sk-SK"), IsMainTerminal = true };
            host.Restaurant = new Restaurant
            {
                LegalName = "Bistro Dunaj s.r.o.",
                LegalAddress = "Hlavná 12",
                LegalAddressDetailed = new Address { Country = "SK", City = "Bratislava", ZipCode = "81101" },
                TaxId = "SK2020123456",
                AccountingReasonCode = "56101",
                DepartmentCode = "BA 01",
                RegistrationNumber = "47123456"
            };
            host.CurrentTerminal = new Terminal { Name = "POS 1", TerminalGroup = new TerminalsGroup() };
            host.Users.Add(new User { Name = "Anna", Code = "7", Pin = "1111" });

            // The host finds the plug-in's class in its assembly and creates it.
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brarovo.Front.Api.EfstaSk.dll"));
            var pluginType = assembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            var plugin = (IFrontPlugin)Activator.CreateInstance(pluginType);
            host.ShutdownRequested.Wait();
            plugin.Dispose();
            Console.WriteLine("Plug-in stopped.");
        }
    }
}
