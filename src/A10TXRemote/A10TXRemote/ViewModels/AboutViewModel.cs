/*
 * An empty view model with no members, state or behaviour.
 */
namespace A10TXRemote.ViewModels
{
    public class AboutViewModel
    {
    }
}
