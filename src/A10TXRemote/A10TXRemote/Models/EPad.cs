/*
 * Bit flags in one byte: bit 0 is Enabled and bit 1 is On, so both set gives 3.
 */
using System;

namespace A10TXRemote.Models
{
    [Flags]
    public enum EPad
        : byte
    {
        Nada = 0,
        Enabled = 1 << 0,
        On = 1 << 1
    }
}
