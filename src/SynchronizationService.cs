using System;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.EfstaSk
{
    /// <summary>
    /// Keeps the EFR address in step across the terminals of a group: only the main terminal's cash
    /// register settings name it, yet every terminal sends its own audits and configuration.
    /// </summary>
    internal static class SynchronizationService
    {
        private const string MainTerminalSource = "main terminal";

        /// <summary>
        /// Hands the address this terminal holds to the other terminals, now and on every change.
        /// </summary>
        public static IDisposable SubscribeAsServer() =>
            ConfigService.EfrAddressChanged
                .Select(config => JsonConvert.SerializeObject(new { config.Host, config.Port }))
                .Subscribe(PluginContext.Operations.SendMessageToGroupTerminals);

        /// <summary>
        /// Takes the address that the main terminal sends.
        /// </summary>
        public static IDisposable SubscribeAsClient() =>
            PluginContext.Notifications.GroupTerminalMessageReceived
                .Select(JsonConvert.DeserializeObject<Config>)
                .Subscribe(address => ConfigService.UpdateEfrAddress(address.Host, address.Port, MainTerminalSource));
    }
}
