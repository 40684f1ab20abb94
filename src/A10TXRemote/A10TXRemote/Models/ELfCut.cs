/*
 * Low-frequency cut settings stored as byte values 0 to 5, each with Description text for display.
 */
using System.ComponentModel;

namespace A10TXRemote.Models
{
    public enum ELfCut
        : byte
    {
        [Description("Off")]
        Off = 0,
        [Description("40 Hz")]
        FourtyHz,
        [Description("60 Hz")]
        SixtyHz,
        [Description("80 Hz")]
        EightyHz,
        [Description("100 Hz")]
        HundredHz,
        [Description("200 Hz")]
        TwoHundredHz,
        /// <summary>
        /// Alias for the highest value (5), usable as an upper bound for raw bytes.
        /// </summary>
        Max = TwoHundredHz
    }
}
