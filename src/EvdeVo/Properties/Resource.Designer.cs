using System.Globalization;
using System.Resources;

namespace TeltaTro.MelsaNex.Controls.EvdeVo.Properties
{
    /// <summary>
    /// Strongly typed access to Resource.resx.
    /// </summary>
    internal static class Resource
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("TeltaTro.MelsaNex.Controls.EvdeVo.Properties.Resource", typeof(Resource).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string LG_RANGED_THEME_TO => ResourceManager.GetString("LG_RANGED_THEME_TO", Culture);

        internal static string LG_GUIDELINES_MENUITEM_REMOVE => ResourceManager.GetString("LG_GUIDELINES_MENUITEM_REMOVE", Culture);
    }
}
