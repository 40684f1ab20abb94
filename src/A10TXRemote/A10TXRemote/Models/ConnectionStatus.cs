/*
 * Stages of a transmitter connection, from no device through to connected.
 */
namespace A10TXRemote.Models
{
    public enum ConnectionStatus
    {
        NoDevice,
        Scanning,
        IdentifyingDevice,
        Connecting,
        Authenticating,
        Connected
    }
}
