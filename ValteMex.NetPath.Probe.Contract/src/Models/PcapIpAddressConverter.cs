/*
 * TypeConverter that turns strings into IPAddress values and any value into its ToString text, and
 * offers the loopback address as its only standard value. Code that goes through TypeDescriptor
 * calls CanConvertFrom and ConvertFrom to parse, and GetStandardValues to build a pick list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public class PcapIpAddressConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
            Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                return value.ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            // Non-string input fails the cast with InvalidCastException, and text that is not a
            // valid address makes IPAddress.Parse throw FormatException. The culture argument
            // plays no part in parsing.
            return IPAddress.Parse((string)value);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // The collection holds just the loopback address, so a pick list built from these
            // standard values has one entry.
            var collection = new List<IPAddress> { IPAddress.Loopback };
            return new StandardValuesCollection(collection);
        }
    }
}
