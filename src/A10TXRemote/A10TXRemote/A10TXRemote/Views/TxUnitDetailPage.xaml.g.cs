namespace A10TXRemote {
    /// <summary>
    /// TxUnitDetailPage
    /// </summary>
    public partial class TxUnitDetailPage : Xamarin.Forms.ContentPage {
        
        private global::Xamarin.Forms.Entry XamlFriendlyName;

        private global::XFRenderers.DoneEntry XamlFriendlyFrequency;
        
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::A10TXRemote.TxUnitDetailPage));
            XamlFriendlyName = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Entry>(this, "XamlFriendlyName");
            XamlFriendlyFrequency = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::XFRenderers.DoneEntry>(this, "XamlFriendlyFrequency");
        }
    }
}
