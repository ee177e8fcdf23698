using System;
using System.IO;
using System.Reactive.Subjects;
using System.Reflection;
using Brarovo.Front.Api.EfstaSk.EfstaSkProtocol;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk
{
    /// <summary>
    /// The plug-in's own configuration: the EFR address and the versions seen last, kept as JSON in
    /// the host's data folder.
    /// </summary>
    internal static class ConfigService
    {
        private static readonly string FilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "EfstaSkConfig.json");

        private static readonly BehaviorSubject<Config> ConfigInternal = new BehaviorSubject<Config>(Load());

        public static Config Config => ConfigInternal.Value;

        /// <summary>
        /// The current configuration on subscription, then again on every change of the EFR address.
        /// </summary>
        public static IObservable<Config> EfrAddressChanged => ConfigInternal;

        /// <summary>
        /// The source names where the address comes from, e.g. the cash register settings or the main
        /// terminal; only a new address is kept and announced.
        /// </summary>
        public static void UpdateEfrAddress(string host, int port, string source)
        {
            Log.Info($"EFR address {host}:{port} from {source}.");
            if (Config.Host == host && Config.Port == port)
                return;
            Config.Host = host;
            Config.Port = port;
            Save();
            ConfigInternal.OnNext(Config);
        }

        /// <summary>
        /// Compares the application's and the plug-in's versions with those kept. A first run or a
        /// new major version sends the major audit, any other change the minor one; the new version
        /// is kept.
        /// </summary>
        public static void CheckVersions()
        {
            var appVersion = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            var pluginVersion = AssemblyHelpers.GetPluginVersion();
            var appChanged = RegisterIfChanged(Config.LastAppVersion, appVersion, AuditEvent.AppMajorVersionChanged, AuditEvent.AppMinorVersionChanged);
            var pluginChanged = RegisterIfChanged(Config.LastPluginVersion, pluginVersion, AuditEvent.PluginMajorVersionChanged, AuditEvent.PluginMinorVersionChanged);
            if (appChanged)
                Config.LastAppVersion = appVersion;
            if (pluginChanged)
                Config.LastPluginVersion = pluginVersion;
            if (appChanged || pluginChanged)
                Save();
        }

        private static bool RegisterIfChanged(string keptVersion, string currentVersion, AuditEvent majorChange, AuditEvent minorChange)
        {
            var kept = AssemblyHelpers.TryParseVersion(keptVersion);
            var current = AssemblyHelpers.TryParseVersion(currentVersion);
            if (current == null || current.Equals(kept))
                return false;
            EfstaSkService.RegisterAudit(kept == null || kept.Major != current.Major ? majorChange : minorChange, null, currentVersion);
            return true;
        }

        private static Config Load()
        {
            if (File.Exists(FilePath))
                return JsonConvert.DeserializeObject<Config>(File.ReadAllText(FilePath));
            var defaults = SettingsHelpers.CreateDefault();
            return new Config { Host = defaults.GetHost(), Port = defaults.GetPort() };
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Config, Formatting.Indented));
        }
    }

    internal sealed class Config
    {
        public string Host { get; set; }

        public int Port { get; set; }

        public string LastAppVersion { get; set; }

        public string LastPluginVersion { get; set; }
    }
}
