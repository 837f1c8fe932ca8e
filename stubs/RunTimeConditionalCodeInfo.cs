// Stand-in for the host program's mibase.RunTimeConditionalCodeInfo: run-time switches the host sets.
namespace mibase
{
    public static class RunTimeConditionalCodeInfo
    {
        /// <summary>
        /// The new layout (status bar with zoom) instead of the toolbar; false until the host sets it.
        /// </summary>
        public static bool NewUx { get; set; }
    }
}
