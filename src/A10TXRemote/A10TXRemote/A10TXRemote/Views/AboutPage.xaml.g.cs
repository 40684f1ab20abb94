namespace A10TXRemote {
    using System;
    
    
    /// <summary>
    /// AboutPage
    /// </summary>
    public partial class AboutPage : Xamarin.Forms.ContentPage {
        
        private global::Xamarin.Forms.Label Version;
        
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::A10TXRemote.AboutPage));
            Version = global::Xamarin.Forms.NameScopeExtensions.FindByName<global::Xamarin.Forms.Label>(this, "Version");
        }
    }
}
