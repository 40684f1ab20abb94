/*
 * Transmitter busy states reported by the user-group status byte.
 */
namespace A10TXRemote.Models
{
    public enum TxBusyStatus
    {
        NotBusy = 0,
        BusyJamming = 1,
        BusyUnknown = 2
    }
}
