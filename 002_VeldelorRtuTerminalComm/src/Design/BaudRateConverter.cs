/*
 * Lets a property grid offer common baud rates in a drop-down while still accepting any typed
 * whole number, converting between text and int with the invariant culture.
 */
namespace Veldelor.RtuTerminal.Comm.Design {
    using System;
    using System.ComponentModel;
    using System.Globalization;
    /// <summary>
    /// Offers the common baud rates as a list for the property grid; any other rate may be typed.
    /// </summary>
    public class BaudRateConverter : TypeConverter {
        /// <summary>
        /// The rates are in ascending order, and GetStandardValues wraps this array as the
        /// drop-down list.
        /// </summary>
        public static readonly int[] BAUD_RATES = new int[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
            return new StandardValuesCollection(BAUD_RATES);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            string text = value as string;
            if (text != null) {
                // Surrounding spaces are trimmed, so " 9600 " gives 9600. Non-numeric or empty
                // text makes int.Parse throw FormatException, and a value too large for int throws
                // OverflowException.
                return int.Parse(text.Trim(), CultureInfo.InvariantCulture);
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (destinationType == typeof(string) && value is int) {
                // The invariant culture matches the parse in ConvertFrom, so a rate round-trips
                // between int and text unchanged.
                return ((int)value).ToString(CultureInfo.InvariantCulture);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) {
            // False lets a rate outside BAUD_RATES, such as 250000, be typed; ConvertFrom then
            // accepts it.
            return false;
        }
    }
}
