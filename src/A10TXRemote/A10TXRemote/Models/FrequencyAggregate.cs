namespace A10TXRemote.Models
{
    public class FrequencyAggregate
    {
        public int Channel { get; set; }
        public int SubChannel { get; set; }
        public int Hz { get; set; }
        public bool FineTuned { get; set; }

        public FrequencyAggregate(int channel, int sub, int hz, bool fineTuned)
        {
            Channel = channel;
            SubChannel = sub;
            Hz = hz;
            FineTuned = fineTuned;
        }
    }
}
