/*
 * Builds the default cash register settings, which are host "localhost", port 5618 and tax items
 * parsed from EfstaSkCfg.Default.TaxCategory, and reads host and port back from saved settings.
 * Lookups fall back to the default setting objects when a setting is missing. The tax list is
 * parsed once during type initialization. Any bad or empty tax configuration therefore throws and
 * surfaces as a TypeInitializationException on first use of the class. DumpToString formats the
 * settings as a bordered multi-line block for logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.EfstaSk.Extensions;
using Brarovo.Front.Api.EfstaSk.Resources;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    public static class SettingsHelpers
    {
        public const int DefaultPortNumber = 5618;

        /// <summary>
        /// Every settings list built by CreateDefault holds this same instance, so changing its
        /// properties changes the defaults for all of them.
        /// </summary>
        private static readonly DeviceNumberSetting DefaultPort = new DeviceNumberSetting
        {
            Name = "Port",
            Label = "Port",
            Value = DefaultPortNumber,
            MaxValue = 65535,
            MinValue = 0,
            SettingKind = DeviceNumberSettingKind.Integer
        };

        private static readonly DeviceStringSetting DefaultHost = new DeviceStringSetting
        {
            Name = "Host",
            Label = "Host",
            Value = "localhost",
            MaxLength = 255
        };

        /// <summary>
        /// Shared list instance: every CreateDefault result references it, and so does
        /// GetDefaultTaxItem's one-time parse.
        /// </summary>
        public static readonly List<FiscalRegisterTaxItem> DefaultTaxItems = GetDefaultTaxItem();

        public static CashRegisterSettings CreateDefault()
        {
            return new CashRegisterSettings
            {
                FactoryCode = EfstaSkFactory.CodeName,
                Description = EfstaSkFactory.CodeName,
                Settings = new List<DeviceSetting>
                {
                    DefaultHost,
                    DefaultPort,
                },
                FiscalRegisterTaxItems = DefaultTaxItems,
            };
        }

        public static string GetHost(this CashRegisterSettings settings)
        {
            return settings.GetCustomSetting(DefaultHost).Value;
        }

        public static int GetPort(this CashRegisterSettings settings)
        {
            // A stored Port setting whose Value is null falls back to 5618.
            return (int)(settings.GetCustomSetting(DefaultPort).Value ?? DefaultPortNumber);
        }

        private static TSetting GetCustomSetting<TSetting>(this CashRegisterSettings settings, TSetting defaultSetting) where TSetting : DeviceSetting
        {
            // SingleOrDefault throws if two settings share the name. A setting found with the name
            // but of another type becomes null through the cast, and the default is then used.
            var customSetting = settings.Settings.SingleOrDefault(x => x.Name == defaultSetting.Name) as TSetting;
            return customSetting ?? defaultSetting;
        }

        private static List<FiscalRegisterTaxItem> GetDefaultTaxItem()
        {
            var taxItems = new List<FiscalRegisterTaxItem>();

            // Each entry must look like "NAME-20". A single malformed entry aborts the whole list,
            // and the raw entry string is kept as the last constructor argument.
            foreach (var nameAndValue in EfstaSkCfg.Default.TaxCategory)
            {
                if (!nameAndValue.TryParseTax(out var name, out var value))
                {
                    throw new Exception(EfstaSkResources.InvalidTaxConfig);
                }
                taxItems.Add(new FiscalRegisterTaxItem(name, true, false, value, nameAndValue));
            }

            // An empty TaxCategory yields no items and throws the same configuration error as a
            // malformed entry.
            if (taxItems.Count > 0)
            {
                return taxItems;
            }

            throw new Exception(EfstaSkResources.InvalidTaxConfig);
        }

        public static string DumpToString(this CashRegisterSettings settings)
        {
            // The separator is a newline plus 21 spaces, which lines each further tax item up
            // under the first one after the 21-character "TaxItems" label column.
            var taxItems = string.Join(Environment.NewLine + "                     ",
                settings.FiscalRegisterTaxItems.Select(t => $"{t.TaxId}: {t.TaxName}"));

            return
                $"{Environment.NewLine}************************************************************" +
                $"{Environment.NewLine}DeviceId             {settings.DeviceId}" +
                $"{Environment.NewLine}Code                 {settings.FactoryCode}" +
                $"{Environment.NewLine}FriendlyName         {settings.FriendlyName}" +
                $"{Environment.NewLine}Autorun              {settings.Autorun}" +
                $"{Environment.NewLine}Host                 {settings.GetHost()}" +
                $"{Environment.NewLine}Port                 {settings.GetPort()}" +
                $"{Environment.NewLine}TaxItems             {taxItems}" +
                $"{Environment.NewLine}************************************************************";
        }
    }
}
