namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// A class that represents the ZoomValue 
    /// </summary>
    internal class ZoomValue
    {
        /// <summary>
        /// Gets or sets the ZoomLevel
        /// </summary>
        public double ZoomLevel { get; set; }

        /// <summary>
        /// Get the formated version of the ZoomLevel ( with % sign )
        /// </summary>
        public string ZoomLevelText
        {
            get
            {
                // ZoomLevel is a percentage number, so 30 is shown as 30 percent.
                return this.GetFormatedStringWithPercent(this.ZoomLevel);
            }
        }

        private string GetFormatedStringWithPercent(double number)
        {
            string numAsString;
            if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "en")
            {
                // For English, display the zoom percentage without a space before the
                // percent sign and without decimals, for example '30%'.
                var temp = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
                // Pattern 1 puts the sign right after the number with no space. A new
                // NumberFormatInfo starts from invariant settings, so the culture's own separators
                // are replaced.
                var nfi = new System.Globalization.NumberFormatInfo() { PercentPositivePattern = 1, PercentDecimalDigits = 0 };
                temp.NumberFormat = nfi;
                // The "P" format multiplies by 100, so the value is divided first: 30 becomes 0.3,
                // which prints as "30%".
                numAsString = (number / 100).ToString("P0", temp);
            }
            else
            {
                // Other languages keep their culture's percent pattern, which may include a space
                // before the sign.
                numAsString = (number / 100).ToString("P0", System.Globalization.CultureInfo.CurrentCulture);
            }

            return numAsString;
        }
    }
}
