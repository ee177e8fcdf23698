using System.Collections.Specialized;
using System.Configuration;

namespace Brarovo.Front.Api.EfstaSk.Resources
{
    /// <summary>
    /// The plug-in's settings; the defaults below apply unless the application's configuration
    /// file overrides them. TaxCategory lists the fiscal register's tax rates as "NAME-percent";
    /// PluginPin is the plug-in user's pin.
    /// </summary>
    internal sealed class EfstaSkCfg : ApplicationSettingsBase
    {
        public static EfstaSkCfg Default { get; } = (EfstaSkCfg)Synchronized(new EfstaSkCfg());

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string HeaderText => (string)this[nameof(HeaderText)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string FooterText => (string)this[nameof(FooterText)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>A-20</string>\r\n  <string>B-10</string>\r\n</ArrayOfString>")]
        public StringCollection TaxCategory => (StringCollection)this[nameof(TaxCategory)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("12344321")]
        public string PluginPin => (string)this[nameof(PluginPin)];
    }
}
