using Xamarin.Forms;

namespace XFRenderers
{
	// The frequency field; its keyboard's Done button is the platform renderer's.
	public class DoneEntry : Entry
	{
	}
}
