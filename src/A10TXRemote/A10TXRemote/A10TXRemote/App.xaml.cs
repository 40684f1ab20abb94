/*
 * Builds the app's root screen as a tabbed page with two navigation stacks: the unit list and an
 * About page. The revision and build numbers passed to the constructor go only to the About page.
 * Tab icons are set on iOS only.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Device = Xamarin.Forms.Device;


namespace A10TXRemote
{
	public partial class App : Application
	{
		public App(string revNumber, string buildNumber)
		{
			InitializeComponent();

			// Done after InitializeComponent so the loaded XAML resources are available before the
			// pages are built.
			GoToMainPage(revNumber, buildNumber);
		}

		public static void GoToMainPage(string revNumber, string buildNumber)
		{
			var app = Xamarin.Forms.Application.Current;
			var tabbedPage = new TabbedPage();
			tabbedPage.Children.Add(new NavigationPage(new TxUnitListPage()) { Title = "A10-TX", Icon = Xamarin.Forms.Device.OnPlatform("deviceIcon.png", null, null) });
			tabbedPage.Children.Add(new NavigationPage(new AboutPage(revNumber, buildNumber)) { Title = "About", Icon = Xamarin.Forms.Device.OnPlatform("aboutIcon.png", null, null) });
			app.MainPage = tabbedPage;
		}
	}
}
