// Stand-in for Xamarin.Forms' element tree: elements inherit their parent's BindingContext; pages, navigation and tabs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Element : BindableObject
    {
        readonly List<Element> children = new List<Element>();
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();
        Element parent;

        public string AutomationId { get; set; }

        public Element Parent
        {
            get { return parent; }
            set
            {
                parent?.children.Remove(this);
                parent = value;
                parent?.children.Add(this);
                if (!HasOwnBindingContext)
                    OnBindingContextChanged();
            }
        }

        internal override object InheritedBindingContext => parent?.BindingContext;

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            foreach (var child in children.ToArray())
                if (!child.HasOwnBindingContext)
                    child.OnBindingContextChanged();
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }

    public class VisualElement : Element
    {
        bool isEnabled = true, isVisible = true;
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public bool IsEnabled { get { return isEnabled; } set { Set(ref isEnabled, value); } }
        public bool IsVisible { get { return isVisible; } set { Set(ref isVisible, value); } }

        public event EventHandler Unfocused;

        // The renderer's entry for the user leaving the field.
        public void Unfocus()
        {
            Unfocused?.Invoke(this, EventArgs.Empty);
        }
    }

    public class View : VisualElement
    {
    }

    public class Application : Element
    {
        public static Application Current { get; set; }

        public Application()
        {
            Current = this;
        }

        public Page MainPage { get; set; }
    }

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page, bool animated);
        Task PopAsync(bool animated);
    }

    public class Page : VisualElement
    {
        string title;
        public string Title { get { return title; } set { Set(ref title, value); } }
        public string Icon { get; set; }
        public IList<ToolbarItem> ToolbarItems { get; } = new List<ToolbarItem>();

        /// <summary>
        /// Null outside a NavigationPage, so pushing from such a page throws
        /// NullReferenceException; in Xamarin.Forms every page has a Navigation object.
        /// </summary>
        public INavigation Navigation => this as NavigationPage ?? (Parent as Page)?.Navigation;

        protected virtual void OnAppearing()
        {
        }

        internal virtual Page VisiblePage => this;

        internal void SendAppearing()
        {
            var page = VisiblePage;
            Console.WriteLine("[page] " + (page.Title ?? page.GetType().Name));
            page.OnAppearing();
        }

        public Task DisplayAlert(string title, string message, string cancel)
        {
            Console.WriteLine("[alert] " + title + ": " + message + " [" + cancel + "]");
            // Completes at once after printing; in Xamarin.Forms the task finishes when the user
            // dismisses the dialog.
            return Task.FromResult(true);
        }
    }

    public class ContentPage : Page
    {
        public View Content { get; set; }
    }

    public class NavigationPage : Page, INavigation
    {
        readonly List<Page> stack = new List<Page>();

        public NavigationPage(Page root)
        {
            Push(root);
        }

        public IReadOnlyList<Page> NavigationStack => stack.ToArray();

        public Page CurrentPage => stack.Last();

        internal override Page VisiblePage => CurrentPage.VisiblePage;

        void Push(Page page)
        {
            stack.Add(page);
            page.Parent = this;
        }

        public Task PushAsync(Page page, bool animated = true)
        {
            Push(page);
            // Only the pushed page's OnAppearing runs; Xamarin.Forms also calls OnDisappearing on
            // the page it covers.
            page.SendAppearing();
            return Task.CompletedTask;
        }

        // Also the back button's entry.
        public Task PopAsync(bool animated = true)
        {
            if (stack.Count > 1)
            {
                // The popped page keeps this page as its Parent here, while Xamarin.Forms detaches
                // it.
                stack.Remove(CurrentPage);
                SendAppearing();
            }
            return Task.CompletedTask;
        }
    }

    public class TabbedPage : Page
    {
        /// <summary>
        /// A page added here in code gets no Parent, unlike in Xamarin.Forms.
        /// </summary>
        public IList<Page> Children { get; } = new ObservableCollection<Page>();

        // The selected tab: the first, as when the app starts.
        public Page CurrentPage => Children.First();

        internal override Page VisiblePage => CurrentPage.VisiblePage;
    }
}
