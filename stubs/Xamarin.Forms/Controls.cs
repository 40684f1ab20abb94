// Stand-in for the Xamarin.Forms controls that the app's pages use, with the entries through which a platform
// renderer passes on what the user does (SendClicked, SendCompleted, SendRefreshing, Activate, setting a value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public struct Color
    {
        public Color(double r, double g, double b, double a = 1)
        {
            R = r; G = g; B = b; A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static readonly Color Red = new Color(1, 0, 0);
        public static readonly Color Default = new Color(-1, -1, -1, -1);

        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            Func<int, double> part = i => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255.0;
            // Only six digits are read, as RRGGBB with alpha 1, so "#80FF0000" reads 80 as red;
            // Xamarin.Forms also accepts #RGB, #ARGB and #AARRGGBB.
            return new Color(part(0), part(2), part(4));
        }
    }

    public sealed class Command : ICommand
    {
        readonly Action execute;

        public Command(Action execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute();
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public class Label : View
    {
        string text;
        public string Text { get { return text; } set { Set(ref text, value); } }
    }

    public class Entry : View
    {
        string text;
        Color textColor = Color.Default;

        public string Text
        {
            get { return text; }
            set
            {
                var old = text;
                Set(ref text, value);
                if (old != value)
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }

        public Color TextColor { get { return textColor; } set { Set(ref textColor, value); } }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        public void SendCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Button : View
    {
        string text;
        public string Text { get { return text; } set { Set(ref text, value); } }
        /// <summary>
        /// Setting Command leaves IsEnabled as it is; Xamarin.Forms disables the button while the
        /// command's CanExecute is false.
        /// </summary>
        public ICommand Command { get; set; }
        object commandParameter;
        public object CommandParameter { get { return commandParameter; } set { Set(ref commandParameter, value); } }

        public event EventHandler Clicked;

        public void SendClicked()
        {
            if (!IsEnabled)
                return;
            Clicked?.Invoke(this, EventArgs.Empty);
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }
    }

    public class Switch : View
    {
        bool isToggled;
        /// <summary>
        /// No Toggled event is raised here, as Xamarin.Forms would raise one; a change shows only
        /// through PropertyChanged.
        /// </summary>
        public bool IsToggled { get { return isToggled; } set { Set(ref isToggled, value); } }
    }

    public class Picker : View
    {
        IList itemsSource;
        int selectedIndex = -1;
        public string Title { get; set; }
        public IList ItemsSource { get { return itemsSource; } set { Set(ref itemsSource, value); } }
        /// <summary>
        /// Stored as given, with no SelectedIndexChanged event or SelectedItem; Xamarin.Forms
        /// clamps it to the range from -1 to the item count minus one.
        /// </summary>
        public int SelectedIndex { get { return selectedIndex; } set { Set(ref selectedIndex, value); } }
    }

    public class StackLayout : View
    {
        /// <summary>
        /// Adding a view to this list sets no Parent, so the view inherits no BindingContext,
        /// unlike with Xamarin.Forms' Children.
        /// </summary>
        public IList<View> Children { get; } = new List<View>();
    }

    public class ScrollView : View
    {
        public View Content { get; set; }
    }

    public class ToolbarItem : Element
    {
        public string Text { get; set; }
        public event EventHandler Clicked;

        public void Activate()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class DataTemplate
    {
        readonly Func<object> create;

        internal DataTemplate(Func<object> create)
        {
            this.create = create;
        }

        public object CreateContent() => create();
    }

    public class Cell : Element
    {
    }

    public class ViewCell : Cell
    {
        public View View { get; set; }
    }

    public class ListView : View
    {
        IEnumerable itemsSource;
        object selectedItem;
        List<Cell> templatedItems = new List<Cell>();

        public bool IsPullToRefreshEnabled { get; set; }
        public ICommand RefreshCommand { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public IReadOnlyList<Cell> TemplatedItems => templatedItems;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= OnItemsChanged;
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged items)
                    items.CollectionChanged += OnItemsChanged;
                OnItemsChanged(this, null);
            }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value))
                    return;
                selectedItem = value;
                OnPropertyChanged();
                ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
            }
        }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;

        // The renderer's entry for the user's pull to refresh.
        public void SendRefreshing()
        {
            // Runs the command directly; Xamarin.Forms sets IsRefreshing to true and raises
            // Refreshing, and neither exists here.
            if (IsPullToRefreshEnabled && RefreshCommand != null && RefreshCommand.CanExecute(null))
                RefreshCommand.Execute(null);
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var cell in templatedItems)
            {
                cell.BindingContext = null;
                cell.Parent = null;
            }
            var cells = new List<Cell>();
            if (itemsSource != null && ItemTemplate != null)
                foreach (var item in itemsSource.Cast<object>().ToList())
                {
                    var cell = (Cell)ItemTemplate.CreateContent();
                    cell.BindingContext = item;
                    cell.Parent = this;
                    cells.Add(cell);
                }
            templatedItems = cells;
        }
    }
}
