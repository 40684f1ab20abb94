// Stand-in for Xamarin.Forms' XAML loading: reads the calling type's embedded XAML into controls, names,
// event handlers and bindings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms
{
    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            return element.Names.TryGetValue(name, out var found) ? (T)found : default(T);
        }
    }
}

namespace Xamarin.Forms.Xaml
{
    public static class Extensions
    {
        const string XamlNamespace = "http://schemas.microsoft.com/winfx/2009/xaml";

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var assembly = callingType.Assembly;
            var resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith("." + callingType.Name + ".xaml"));
            using (var stream = assembly.GetManifestResourceStream(resource))
                Fill(view, XElement.Load(stream), view);
            return view;
        }

        static object Create(XElement element, object root)
        {
            var instance = Activator.CreateInstance(ResolveType(element.Name, root));
            Fill(instance, element, root);
            return instance;
        }

        static Type ResolveType(XName name, object root)
        {
            var ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                var full = ns.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName;
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).First(t => t != null);
            }
            return typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName, true);
        }

        static void Fill(object target, XElement element, object root)
        {
            var type = target.GetType();
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name.NamespaceName == XamlNamespace)
                {
                    if (name == "Name")
                        ((Element)root).Names[attribute.Value] = target;
                    continue;
                }
                var eventInfo = type.GetEvent(name);
                if (eventInfo != null)
                {
                    var handler = root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, root, handler));
                    continue;
                }
                var property = type.GetProperty(name);
                // Only {Binding} is read as markup here; any other brace value, such as
                // {StaticResource Key}, reaches ConvertText as plain text, while Xamarin.Forms
                // evaluates it.
                if (attribute.Value.StartsWith("{Binding"))
                    ((BindableObject)target).SetBinding(property, ParseBinding(attribute.Value, (VisualElement)root));
                else
                    property.SetValue(target, ConvertText(attribute.Value, property.PropertyType));
            }
            foreach (var child in element.Elements())
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(target, Create(child, root));
                    continue;
                }
                var property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                foreach (var item in child.Elements())
                {
                    if (item.Name.LocalName == "DataTemplate")
                    {
                        var content = item.Elements().Single();
                        property.SetValue(target, new DataTemplate(() => Create(content, root)));
                    }
                    else
                    {
                        var created = Create(item, root);
                        if (property.GetValue(target) is IList list)
                            list.Add(created);
                        else if (property.GetValue(target) is ResourceDictionary resources)
                            resources[item.Attribute(XName.Get("Key", XamlNamespace)).Value] = created;
                        else
                            property.SetValue(target, created);
                        Adopt(target, created);
                    }
                }
            }
        }

        // Children go to the element's content property: Children, Content or View.
        static void AddContent(object parent, object child)
        {
            var type = parent.GetType();
            // Picks the content property by these three names rather than by the [ContentProperty]
            // attribute that Xamarin.Forms reads.
            if (type.GetProperty("Children")?.GetValue(parent) is IList children)
                children.Add(child);
            else
                (type.GetProperty("Content") ?? type.GetProperty("View")).SetValue(parent, child);
            Adopt(parent, child);
        }

        static void Adopt(object parent, object child)
        {
            if (child is Element element && parent is Element)
                element.Parent = (Element)parent;
        }

        static object ConvertText(string text, Type type)
        {
            // Only colors declared as static fields of this Color, Red and Default, resolve by
            // name; Xamarin.Forms knows every named color.
            if (type == typeof(Color))
                return text.StartsWith("#") ? Color.FromHex(text) : typeof(Color).GetField(text).GetValue(null);
            return BindableObject.ConvertTo(text, type);
        }

        // "{Binding Path, Mode=TwoWay, StringFormat='{0:P0}', Converter={StaticResource Key}}"
        static Binding ParseBinding(string text, VisualElement root)
        {
            var binding = new Binding();
            var body = text.Substring("{Binding".Length, text.Length - "{Binding".Length - 1);
            var parts = new List<string>();
            int start = 0;
            bool quoted = false;
            for (int i = 0; i <= body.Length; i++)
            {
                if (i < body.Length && body[i] == '\'')
                    quoted = !quoted;
                if (i == body.Length || (body[i] == ',' && !quoted))
                {
                    parts.Add(body.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            foreach (var part in parts.Where(p => p.Length > 0))
            {
                var eq = part.IndexOf('=');
                var key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                var value = eq < 0 ? part : part.Substring(eq + 1).Trim().Trim('\'');
                // Keys other than these four, such as ConverterParameter or Source, are ignored
                // here, while Xamarin.Forms applies them. A Converter is looked up only in the
                // root's own Resources, whereas Xamarin.Forms' StaticResource also searches
                // enclosing elements and the application's resources.
                if (key == "Path")
                    binding.Path = value;
                else if (key == "Mode")
                    binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), value);
                else if (key == "StringFormat")
                    binding.StringFormat = value;
                else if (key == "Converter")
                    binding.Converter = (IValueConverter)root.Resources[value.Substring("{StaticResource".Length).TrimEnd('}').Trim()];
            }
            return binding;
        }
    }
}
