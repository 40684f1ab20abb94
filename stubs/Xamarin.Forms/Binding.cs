// Stand-in for Xamarin.Forms' bindings: "{Binding Path}" from a view's BindingContext to one of its properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Xamarin.Forms
{
    public sealed class Binding
    {
        public string Path { get; set; } = ".";
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
        public IValueConverter Converter { get; set; }
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class ResourceDictionary : Dictionary<string, object>
    {
    }

    // One binding of a target's property: re-read whenever an object on the path raises PropertyChanged.
    sealed class BindingExpression
    {
        readonly BindableObject target;
        readonly PropertyInfo targetProperty;
        readonly Binding binding;
        readonly string[] path;
        readonly List<(INotifyPropertyChanged source, PropertyChangedEventHandler handler)> subscriptions =
            new List<(INotifyPropertyChanged, PropertyChangedEventHandler)>();
        object lastSource;
        PropertyInfo lastProperty;
        bool applying;

        public BindingExpression(BindableObject target, PropertyInfo targetProperty, Binding binding)
        {
            this.target = target;
            this.targetProperty = targetProperty;
            this.binding = binding;
            path = binding.Path == "." ? new string[0] : binding.Path.Split('.');
            // Only an explicit TwoWay writes back here; in Xamarin.Forms, Default takes the target
            // property's own mode, which is TwoWay for Entry.Text.
            if (binding.Mode == BindingMode.TwoWay)
                target.PropertyChanged += WriteBack;
        }

        public void Apply()
        {
            lock (this)
            {
                foreach (var (source, handler) in subscriptions)
                    source.PropertyChanged -= handler;
                subscriptions.Clear();
                object value = target.BindingContext;
                lastSource = null;
                lastProperty = null;
                foreach (var name in path)
                {
                    if (value == null)
                        break;
                    if (value is INotifyPropertyChanged notifier)
                    {
                        PropertyChangedEventHandler handler = (s, e) =>
                        {
                            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                                Apply();
                        };
                        notifier.PropertyChanged += handler;
                        subscriptions.Add((notifier, handler));
                    }
                    lastSource = value;
                    lastProperty = value.GetType().GetProperty(name);
                    value = lastProperty?.GetValue(value);
                }
                // The converter always gets a null parameter here; Xamarin.Forms passes the
                // binding's ConverterParameter, which this Binding lacks.
                if (binding.Converter != null)
                    value = binding.Converter.Convert(value, targetProperty.PropertyType, null, CultureInfo.CurrentCulture);
                if (binding.StringFormat != null && value != null)
                    value = string.Format(CultureInfo.InvariantCulture, binding.StringFormat, value);
                applying = true;
                try { targetProperty.SetValue(target, BindableObject.ConvertTo(value, targetProperty.PropertyType)); }
                finally { applying = false; }
            }
        }

        void WriteBack(object sender, PropertyChangedEventArgs e)
        {
            if (applying || e.PropertyName != targetProperty.Name || lastProperty == null || !lastProperty.CanWrite)
                return;
            // ConvertBack is not called on write-back, while Xamarin.Forms runs it for a two-way
            // binding that has a converter.
            lastProperty.SetValue(lastSource, BindableObject.ConvertTo(targetProperty.GetValue(target), lastProperty.PropertyType));
        }
    }
}
