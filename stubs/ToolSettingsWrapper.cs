// Stand-in for the host program's TeltaTro.MelsaNex.Interop.ToolSettingsWrapper: holds the handle
// of a row's style definitions.
using System;

namespace TeltaTro.MelsaNex.Interop
{
    public class ToolSettingsWrapper : IDisposable
    {
        public nuint FHandle { get; set; }

        /// <summary>
        /// Releases the handle.
        /// </summary>
        public void Dispose()
        {
            FHandle = 0;
        }
    }
}
