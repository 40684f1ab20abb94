namespace A10TXRemote {
    /// <summary>
    /// TxUnitListPage
    /// </summary>
    public partial class TxUnitListPage : Xamarin.Forms.ContentPage {
        
        private global::Xamarin.Forms.ListView ItemsListView;
        
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::A10TXRemote.TxUnitListPage));
            ItemsListView = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.ListView>(this, "ItemsListView");
        }
    }
}
