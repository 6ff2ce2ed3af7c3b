/*
 * WPF binding converters that turn model values into display values: byte counts into text,
 * booleans and nulls into Visibility, a firewall state into a theme brush, and a 0–1 share into a
 * pixel width. All of them are one-way, because each ConvertBack throws NotSupportedException, so
 * they belong only in OneWay or OneTime bindings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Belvozo
{
    public sealed class BytesConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            if (value is long l)   return Format.Bytes(l);
            if (value is double d) return Format.Bytes(d);
            // Only long and double are formatted; any other type, including int and null, yields
            // an empty string.
            return "";
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public sealed class BoolToVisibility : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public sealed class InverseBoolToVisibility : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is true ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public sealed class NullToVisibility : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            // A ConverterParameter of exactly "inv" flips the result: normally null gives
            // Collapsed, and with "inv" null gives Visible while non-null gives Collapsed.
            bool inverse = p is string s && s == "inv";
            bool isNull = value is null;
            return (isNull != inverse) ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public sealed class StateBrush : IValueConverter
    {
        /// <summary>
        /// Allowed and Blocked map to the "Ok" and "Danger" application resources; any other value
        /// falls through to "Muted".
        /// </summary>
        public object Convert(object value, Type t, object p, CultureInfo c)
            => value is FirewallState.Allowed ? Application.Current.Resources["Ok"]
             : value is FirewallState.Blocked ? Application.Current.Resources["Danger"]
             : Application.Current.Resources["Muted"];
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    public sealed class ShareWidth : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
        {
            double share = value is double d ? d : 0;
            // The parameter is the full width for a share of 1, with a default of 200. The result
            // is floored at 2 so that zero shares stay visible: 0.25 with "400" gives 100, and 0
            // gives 2.
            double w = p is string s && double.TryParse(s, out var max) ? max : 200;
            return Math.Max(2, share * w);
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}
