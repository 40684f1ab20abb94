// Stand-in for Xamarin.Forms' BindableObject and BindableProperty: the property store that the app's models rest on.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public delegate object CoerceValueDelegate(BindableObject bindable, object value);

    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public object DefaultValue { get; private set; }
        internal CoerceValueDelegate CoerceValue;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null,
            BindingMode defaultBindingMode = BindingMode.OneWay, CoerceValueDelegate coerceValue = null)
        {
            // declaringType and defaultBindingMode are dropped here, while Xamarin.Forms keeps
            // both on the property as DeclaringType and DefaultBindingMode.
            return new BindableProperty { PropertyName = propertyName, ReturnType = returnType, DefaultValue = defaultValue, CoerceValue = coerceValue };
        }

        // Converts a value of another simple type (a short into an int, a byte into an enum) to this property's type.
        internal object Convert(object value) => BindableObject.ConvertTo(value, ReturnType);
    }

    public class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly List<BindingExpression> bindings = new List<BindingExpression>();
        object bindingContext;
        bool hasBindingContext;

        public event PropertyChangedEventHandler PropertyChanged;

        public object GetValue(BindableProperty property)
        {
            lock (values)
                return values.TryGetValue(property, out var value) ? value : property.DefaultValue;
        }

        public void SetValue(BindableProperty property, object value)
        {
            value = property.Convert(value);
            if (property.CoerceValue != null)
                value = property.Convert(property.CoerceValue(this, value));
            lock (values)
            {
                if (Equals(GetValue(property), value))
                    return;
                values[property] = value;
            }
            // Only PropertyChanged is raised here; Xamarin.Forms also raises PropertyChanging
            // before it stores the new value.
            OnPropertyChanged(property.PropertyName);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object BindingContext
        {
            get { return hasBindingContext ? bindingContext : InheritedBindingContext; }
            set
            {
                // Setting BindingContext here raises no PropertyChanged or BindingContextChanged,
                // unlike Xamarin.Forms, where BindingContext is itself a bindable property.
                bindingContext = value;
                hasBindingContext = true;
                OnBindingContextChanged();
            }
        }

        internal bool HasOwnBindingContext => hasBindingContext;

        internal virtual object InheritedBindingContext => null;

        protected virtual void OnBindingContextChanged()
        {
            BindingExpression[] current;
            lock (bindings)
                current = bindings.ToArray();
            foreach (var binding in current)
                binding.Apply();
        }

        /// <summary>
        /// Takes a reflected CLR property, where Xamarin.Forms' SetBinding takes a
        /// BindableProperty.
        /// </summary>
        internal void SetBinding(System.Reflection.PropertyInfo targetProperty, Binding binding)
        {
            var expression = new BindingExpression(this, targetProperty, binding);
            lock (bindings)
                bindings.Add(expression);
            expression.Apply();
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (type == typeof(string))
                return value?.ToString();
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value) || type == typeof(object))
                return value;
            if (type.IsEnum)
                return value is string text ? Enum.Parse(type, text) : Enum.ToObject(type, value);
            if (value is Enum)
                value = System.Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
