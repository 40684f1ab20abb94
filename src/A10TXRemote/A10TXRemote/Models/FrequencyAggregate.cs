/*
 * Holds one frequency both as a channel and sub-channel pair and as kHz, plus whether it lies off
 * the sub-channel grid; Region builds these.
 */
namespace A10TXRemote.Models
{
    public class FrequencyAggregate
    {
        public int Channel { get; set; }
        public int SubChannel { get; set; }
        public int KHz { get; set; }
        public bool FineTuned { get; set; }

        public FrequencyAggregate(int channel, int sub, int kHz, bool fineTuned)
        {
            Channel = channel;
            SubChannel = sub;
            KHz = kHz;
            FineTuned = fineTuned;
        }
    }
}
