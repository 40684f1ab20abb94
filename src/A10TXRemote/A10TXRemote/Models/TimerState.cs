/*
 * Holds two System.Threading timers as plain public fields, both null until set.
 */
using System.Threading;

namespace A10TXRemote.Models
{
    public class TimerState
    {
        public Timer RssiTmr;
        public Timer FrTimer;
    }
}
