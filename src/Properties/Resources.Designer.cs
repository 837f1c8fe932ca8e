using System.Globalization;
using System.Resources;

namespace miui.Properties
{
    /// <summary>
    /// Strongly typed access to Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager _resourceManager;

        internal static ResourceManager ResourceManager =>
            _resourceManager ?? (_resourceManager = new ResourceManager("miui.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string LG_GUIDELINES => ResourceManager.GetString("LG_GUIDELINES", Culture);

        internal static string LG_GRID => ResourceManager.GetString("LG_GRID", Culture);
    }
}
