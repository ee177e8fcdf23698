using System;
using Brarovo.Front.Api.EfstaSk.Helpers;
using Brarovo.Front.Api.EfstaSk.Resources;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.EfstaSk.Ui
{
    internal static class AboutViewer
    {
        /// <summary>
        /// Shows the plug-in's and the application's versions, the EFR address and the EFR's version,
        /// or that the EFR can't be reached.
        /// </summary>
        public static void Show(IViewManager viewManager)
        {
            string efrVersion;
            try
            {
                efrVersion = EfstaSkService.GetEfrState().Version;
            }
            catch (Exception)
            {
                efrVersion = EfstaSkResources.EfrNotReachable;
            }
            viewManager.ShowOkPopup(EfstaSkResources.AboutMenuButtonText, string.Format(EfstaSkResources.AboutTextFormat,
                AssemblyHelpers.GetPluginVersion(), ConfigService.Config.LastAppVersion, ConfigService.Config.Host, ConfigService.Config.Port, efrVersion));
        }
    }
}
