/*
 * Displays an enum value in a binding as the text of its DescriptionAttribute, and falls back to
 * the value's own ToString when no Description is found. Converting back is not supported.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace A10TXRemote.Converters
{
    /// <summary>
    /// Shows an enum value by its Description ("40 Hz", "Med")
    /// </summary>
    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;
            // The value's type's public static fields are scanned for one that equals the value;
            // for an enum these are its members. The first match that carries a Description wins,
            // so an unnamed value such as 7 shows as "7".
            return value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.GetValue(null).Equals(value))
                .Select(f => f.GetCustomAttribute<DescriptionAttribute>()?.Description)
                .FirstOrDefault(d => d != null) ?? value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
