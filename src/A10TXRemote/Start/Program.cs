using System.Threading;
using Xamarin.Forms;

namespace A10TXRemote.Start
{
	// The console start: does what the Android activity does. Forms.Init, then on the UI thread the App, shown.
	static class Program
	{
		static void Main()
		{
			Forms.Init();
			var version = typeof(Program).Assembly.GetName().Version;
			Device.BeginInvokeOnMainThread(() => Forms.LoadApplication(new App(version.ToString(3), version.Revision.ToString())));
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
