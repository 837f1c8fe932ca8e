using System;

namespace TeltaTro.MelsaNex.Controls
{
    /// <summary>
    /// Represents a legend row of a ranged theme.
    /// </summary>
    public class RangeLegendRowVm : LegendRowVm
    {
        #region members
        /// <summary>
        /// Localized text shown between the two ends of a range.
        /// </summary>
        static private readonly string ToColumnLocalized = EvdeVo.Properties.Resource.LG_RANGED_THEME_TO;

        // A row is composed of one label column and n-1 columns of (bitmap or plain text).
        // strings of labels
        private string _rangeFrom;
        private string _rangeFromInteger;
        private string _rangeFromDecimal;

        private string _toColumn;

        private string _rangeTo;
        private string _rangeToInteger;
        private string _rangeToDecimal;
        #endregion
        #region ctors
        // This range theme constructor is for the full management case in which we want to supply both range extremes
        public RangeLegendRowVm(int origIndex, String rangeFrom, String rangeTo, String rangeLabel, int count, bool isVisible) 
            :base(origIndex, rangeLabel, isVisible)
        {
            // The RangeFrom setter also fills RangeFromInteger and RangeFromDecimal. ToColumn is
            // set only when there is an upper bound, so a single-value row shows no "to" text.
            RangeFrom = rangeFrom;
            ToColumn = rangeTo == null ? null : ToColumnLocalized;
            RangeTo = rangeTo;
            Count = count;
        }

        // Valid input strings include: null, <float>, "float separator float"
        public RangeLegendRowVm(int origIndex, String rangeFrom, int count, bool isVisible) : base(origIndex, rangeFrom, isVisible)
        {
            Count = count;
            SplitRangeString(rangeFrom);
        }

        public RangeLegendRowVm(int origIndex, String rangeFrom, String rangeTo, String rangeLabel, bool isVisible)
            : base(origIndex, rangeLabel, isVisible)
        {
            RangeFrom = rangeFrom;
            ToColumn = rangeTo == null ? null : ToColumnLocalized;
            RangeTo = rangeTo;
            // -1 stands for "no count supplied".
            Count = -1;
        }
        #endregion
        #region public properties
        public string RangeFrom
        {
            get { return _rangeFrom; }
            set
            {
                _rangeFrom = value;
                NotifyPropertyChanged("RangeFrom");
                // The split parts are updated after this property's own notification. A null value
                // gives null parts.
                RangeFromInteger = GetIntegerPortion(_rangeFrom);
                RangeFromDecimal = GetDecimalPortion(_rangeFrom);
            }
        }

        public string RangeFromInteger
        {
            get { return _rangeFromInteger; }
            set
            {
                _rangeFromInteger = value;
                NotifyPropertyChanged("RangeFromInteger");
            }
        }

        public string RangeFromDecimal
        {
            get { return _rangeFromDecimal; }
            set { _rangeFromDecimal = value;
            NotifyPropertyChanged("RangeFromDecimal");
            }
        }
        public string ToColumn
        {
            get {return _toColumn;}
            set {_toColumn = value;
                NotifyPropertyChanged("ToColumn");
            }
        }


        public string RangeTo
        {
            get { return _rangeTo; }
            set
            {
                _rangeTo = value;
                NotifyPropertyChanged("RangeTo");
                RangeToInteger = GetIntegerPortion(_rangeTo);
                RangeToDecimal = GetDecimalPortion(_rangeTo);
            }
        }

        public string RangeToInteger
        {
            get { return _rangeToInteger; }
            set
            {
                _rangeToInteger = value;
                NotifyPropertyChanged("RangeToInteger");
            }
        }

        public string RangeToDecimal
        {
            get { return _rangeToDecimal; }
            set
            {
                _rangeToDecimal = value;
                NotifyPropertyChanged("RangeToDecimal");
            }
        }
        #endregion

        #region public methods

        /// <summary>
        /// Returns the text before the first current-culture decimal separator. With "." as
        /// separator, "12.5" gives "12" and "12" gives "12".
        /// </summary>
        protected static String GetIntegerPortion(String numericString)
        {
            if (numericString == null)
                return null;
            string[] parts;
            BreakApartNumericString(numericString, out parts);
            return parts.Length > 0 ? parts[0] : "";
        }

        protected string GetDecimalPortion(String numericString)
        {
            if (numericString == null)
                return null;
            string[] parts;
            String decimalSeparator = BreakApartNumericString(numericString, out parts);
            // The separator is kept in the result: "12.5" gives ".5". Both "12" and "12." give "".
            // Only the second piece is used, so "1.2.3" gives ".2".
            return parts.Length > 1 && parts[1].Length > 0 ? decimalSeparator + parts[1] : "";
        }

        private static String BreakApartNumericString(String numericString, out String[] parts)
        {
            // Depends on the current culture, so the same text can split differently when the
            // culture changes.
            String decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            // WARNING: Note the need to split on a string (rather than a char) for NZ language support.
            string[] seps = {decimalSeparator};
            parts = numericString.Split(seps,StringSplitOptions.None);
            return decimalSeparator;
        }
        /// <summary>
        /// Breaks a string into words. Must use this routine as opposed to the regular
        /// NET String.Split because a space separated word may be multiple words in some
        /// NLS (i.e. European candidate).
        /// </summary>
        /// <param name="inString">the string to be broken</param>
        /// <param name="parts">array of parts</param>
        /// <param name="numParts">number of parts, or 0 for no limit</param>
        private static void BreakStringIntoWords(String inString, out string[] parts, int numParts)
        {
            int lim = (numParts > 0) ? numParts : 1;
            // Null separators split on whitespace, and RemoveEmptyEntries drops runs of spaces.
            // When the part limit is reached, the last part keeps the rest of the string.
            parts = inString.Split((string[])null, lim, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// One word must be a number, and two words must both be numbers. With three words the
        /// middle one is not checked, so "1 - 5" is valid and "1 to x" is not. Any fourth word
        /// stays in the third part, so "1 to 5 9" fails. Parsing uses the current culture.
        /// </summary>
        public static bool ValidRangeString(String rangeString)
        {
            if (rangeString == null)
                return false;
            string[] parts;
            BreakStringIntoWords(rangeString, out parts, 3);
            switch (parts.Length)
            {
                case 0: // can't be
                    return false;
                case 3:
                    // check if both parts are valid. Have to use separate variables for
                    // variable col results.
                        double dummy;
                    if (!double.TryParse(parts[0], out dummy))
                        return false;
                    if (!double.TryParse(parts[2], out dummy))
                        return false;
                    return true;
                case 2:
                    double dummy_2;
                    if (!double.TryParse(parts[0], out dummy_2))
                        return false;
                    if (!double.TryParse(parts[1], out dummy_2))
                        return false;
                    return true;
                case 1:
                    double dummy_3;
                    if (!double.TryParse(parts[0], out dummy_3))
                        return false;
                    return true;
                default:
                    return false;
            }
        }
        #endregion
        #region helper methods

        /// <summary>
        /// Performs no validation; ValidRangeString checks the same word patterns. Three words take
        /// the middle word as ToColumn, replacing the localized text. Two words set From and To but
        /// leave ToColumn null. A blank string leaves every field null.
        /// </summary>
        private void SplitRangeString(string rangeString)
        {
            if (rangeString == null)
                return;
            string[] parts;
            // Use our function rather than String.Split to correctly handle NLS.
            BreakStringIntoWords(rangeString, out parts, 3);
            switch (parts.Length)
            {
                case 0: break; // empty string
                case 3:
                    RangeFrom = parts[0];
                    ToColumn = parts[1];
                    RangeTo = parts[2];
                    break;
                case 2:
                    RangeFrom = parts[0];
                    RangeTo = parts[1];
                    break;
                case 1:
                    RangeFrom = parts[0];
                    break;
            }
        }
        #endregion
    }
}
