/*
 * RF power levels 0 to 3 as a byte; the None member displays as "Off".
 */
using System.ComponentModel;

namespace A10TXRemote.Models
{
    public enum ERfPower
        : byte
    {
        [Description("Off")]
        None = 0,
        [Description("Low")]
        Low,
        [Description("Med")]
        Medium,
        [Description("High")]
        High
    }
}
