/*
 * Lets a property editor offer the serial port names present on the machine as a fixed drop-down
 * list. GetStandardValues sorts them by their leading letters and then by their number, and
 * because the list is exclusive, only those names can be chosen. Conversions to and from string
 * return the value unchanged.
 */
namespace Veldelor.RtuTerminal.Comm.Design {
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO.Ports;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Veldelor.Technology;
    public class ComPortConverter : TypeConverter {
        public const string NUMBER_SEARCH_PATTERN = @"\d+";
        public const string NAME_SEARCH_PATTERN = @"^[a-zA-Z]+";

        /// <summary>
        /// Shared by every instance; it wraps CompareNames so OrderBy can use it.
        /// </summary>
        public static readonly ActionComparer<string> mComparer = new ActionComparer<string>((str1, str2) => CompareNames(str1, str2));
        public static readonly Regex mNameSearch = new Regex(NAME_SEARCH_PATTERN);
        public static readonly Regex mNumberSearch = new Regex(NUMBER_SEARCH_PATTERN);

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
            var names = SerialPort.GetPortNames();
            
            // COM9 sorts before COM10 here, where an ordinal string sort would put COM10 first.
            var sortedNames = names.OrderBy(name => name, mComparer);
            
            System.Collections.Generic.List<string> values = sortedNames.ToList();

            return new StandardValuesCollection(values);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof(string);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            return destinationType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            return value;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            return value;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) {
            return true;
        }

        /// <summary>
        /// Compares the leading letters first; when they are equal, the first run of digits in each
        /// name is parsed and compared as an integer. Example: "COM2" and "COM11" share "COM", then
        /// 2 &lt; 11 gives a negative result. Both names then need digits, since int.Parse of an
        /// empty match throws.
        /// </summary>
        private static int CompareNames(string a, string b) {
            string aName = mNameSearch.Match(a).Value;
            string bName = mNameSearch.Match(b).Value;
            int retVal = aName.CompareTo(bName);
            if (retVal == 0) {
                int an = int.Parse(mNumberSearch.Match(a).Value);
                int bn = int.Parse(mNumberSearch.Match(b).Value);
                return an.CompareTo(bn);
            } else {
                return retVal;
            }
        }
    }
}
