/*
 * Lets a designer property hold an IPHostEntry that is edited as text: a typed host name or
 * address is resolved through DNS, and an entry is shown as its HostName.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace Veldelor.RtuTerminal.Comm.Design
{
    public class IPAddressConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            return sourceType.Equals(typeof(String));
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            return destinationType.Equals(typeof(String));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if (value != null)
            {
                // The value is cast to IPHostEntry whatever the destination type is, and null is
                // shown as an empty string.
                IPHostEntry ipHostEntry = (IPHostEntry)value;
                return ipHostEntry.HostName;
            } else {
                return "";
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            if (value != null) {
                // Dns.GetHostEntry blocks while it resolves and throws when the name cannot be
                // resolved, so a typed value that fails lookup surfaces as an exception.
                return Dns.GetHostEntry(value.ToString());
            } else {
                return null;
            }
        }
    }
}
