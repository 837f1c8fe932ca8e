/*
 * A legend row view model built on LabelRow. It adds style numbers, a row margin, and ownership of
 * one ToolSettingsWrapper, which is released on Dispose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TeltaTro.MelsaNex.Interop;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Represents a row of a legend.
    /// </summary>
    public class LegendRowVm : LabelRow, IDisposable
    {
        public LegendRowVm(int origIndex, string label, bool isVisible)
            : base(origIndex, null, label, null, isVisible)
        {
        }

        public LegendRowVm(int origIndex, string label, int count, bool isVisible)
            : base(origIndex, null, label, count, isVisible)
        {
        }

		protected LegendRowVm(int origIndex, bool isVisible)
			: base(origIndex, null, null, null, isVisible)
		{
		}

        public int StyleType { get; set; }
        public int CollectionFlags { get; set; }
        public bool Tag { get; set; }
        /// <summary>
        /// The default margin leaves 6 units on the right. The setter raises the RowMargin change
        /// notification even when the value is unchanged.
        /// </summary>
        Thickness _rowMargin = new Thickness(0, 0, 6, 0);
        public Thickness RowMargin
        {
            get { return _rowMargin; }
            set { _rowMargin = value;NotifyPropertyChanged("RowMargin"); }
        }

        /// <summary>
        /// Disposes any wrapper made by an earlier call before creating a new one for fHandle, so
        /// the row holds at most one wrapper at a time.
        /// </summary>
        public void InitStyleDefs(uint fHandle)
        {
            if (_toolSettings != null)
                _toolSettings.Dispose();
            
            _toolSettings = new ToolSettingsWrapper {FHandle = fHandle};
        }

        /// <summary>
        /// Returns null until InitStyleDefs has run.
        /// </summary>
        public ToolSettingsWrapper GetStyleDefs()
        {
            return _toolSettings;
        }
		protected ToolSettingsWrapper _toolSettings;

		#region IDisposable Members. Reference:
		// http://msdn.microsoft.com/en-us/library/b1yfkh5e%28vs.80%29.aspx
		private bool _disposed;

		/// <summary>
		/// Only the first call does any work. The wrapper is disposed only when disposing is true;
		/// when called from the finalizer, managed objects are left alone and only the flag is set.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
                    if (_toolSettings != null)
                        _toolSettings.Dispose();
				}
				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		~LegendRowVm()
		{
			Dispose(false);
		}
		#endregion
    }
}
