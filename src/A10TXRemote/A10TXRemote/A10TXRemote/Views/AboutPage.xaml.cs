/*
 * Shows the app's revision number in its About page.
 */
using A10TXRemote.ViewModels;
using Xamarin.Forms;

namespace A10TXRemote
{
	public partial class AboutPage : ContentPage
	{
		AboutViewModel viewModel;

		public AboutPage(string revNumber, string buildNumber)
		{
			Title = "About";
			BindingContext = viewModel = new AboutViewModel();
			InitializeComponent();

			Version.Text = "A10-TX Remote " + revNumber;
		}
	}
}
