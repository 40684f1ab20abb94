/*
 * Mute setting as a byte, 0 for off and 1 for on, with display text.
 */
using System.ComponentModel;

namespace A10TXRemote.Models
{
    public enum EMuteState
        : byte
    {
        [Description("Off")]
        Off = 0,
        [Description("On")]
        On = 1
    }
}
