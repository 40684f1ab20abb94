namespace A10TXRemote {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Xamarin.Forms.Application {
        
        private void InitializeComponent() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::A10TXRemote.App));
        }
    }
}
