/*
 * Converts between a frequency in kHz and a channel and sub-channel pair for three regional
 * channel plans. Each Region splits its channel width into 400 kHz sub-channels, starting at a
 * first frequency plus an offset. AggregateFromKHz and AggregateFromChannelSubChannel are inverses
 * for frequencies on that grid. Plans are looked up by byte code in RegionsByCode.
 */
using System.Collections.Generic;

namespace A10TXRemote.Models
{
    public enum ERegionCodes
        : byte
    {
        X = 0,
        Y = 1,
        Z = 2,
        None = 3
    }

    public class Region
    {
        private static int DeviceMinFreq = 470000;
        private static int DeviceMaxFreq = 694000;
        private static int SubChannelBandwidth = 400;

        private string RegionName;
        private int ChannelBandwidth;
        private int FirstChannelFreq;
        private int SubChannelOffset;

        public int FirstChannelNumber;
        public int SubChannelsPerChannel;
        public int TotalChannels;

        public Region(string regionName, int bandwidthMHz, int firstFreqKHz, int offsetKHz, int firstChannel)
        {
            RegionName = regionName;
            // The width is passed in MHz and stored in kHz, so 6 becomes 6000.
            ChannelBandwidth = bandwidthMHz * 1000;
            FirstChannelFreq = firstFreqKHz;
            SubChannelOffset = offsetKHz;
            FirstChannelNumber = firstChannel;
            // Integer division: 6000/400 gives 15, 7000/400 gives 17 with the remainder dropped,
            // and 8000/400 gives 20.
            SubChannelsPerChannel = ChannelBandwidth / SubChannelBandwidth;
            // Counts whole channels in the 224000 kHz device span: 37 channels for 6 MHz, 32 for 7
            // MHz and 28 for 8 MHz.
            TotalChannels = (DeviceMaxFreq - DeviceMinFreq) / ChannelBandwidth;
        }

        public FrequencyAggregate AggregateFromKHz(int kHz)
        {
            int relativeKHz = kHz - FirstChannelFreq;
            // Example for US/CA (first frequency 470000, offset 200, first channel 14): 470600
            // gives a relative value of 600, which is 400 after the offset, so channel 0 (reported
            // as 14) and sub-channel 400/400+1 = 2.
            int channel = (relativeKHz - SubChannelOffset) / ChannelBandwidth;
            int subFreqKHz = (relativeKHz - SubChannelOffset) % ChannelBandwidth;
            int subChannel = subFreqKHz / SubChannelBandwidth;
            // A remainder of 25 kHz or more past a 400 kHz step marks the frequency fine-tuned.
            // For example, 470625 leaves 25, so true, while 470610 leaves 10 and counts as
            // on-grid.
            int fine = (subFreqKHz % SubChannelBandwidth) / 25;
            return new FrequencyAggregate(FirstChannelNumber + channel, subChannel + 1, kHz, fine != 0);
        }

        public FrequencyAggregate AggregateFromChannelSubChannel(int channel, int subChannel)
        {
            // Example: channel 14, sub-channel 2 in US/CA gives 470000 + 0 + 400 + 200 = 470600.
            // The result always lies on the grid, so FineTuned is false.
            int kHz = FirstChannelFreq +
                (channel - FirstChannelNumber) * ChannelBandwidth +
                (subChannel - 1) * SubChannelBandwidth +
                SubChannelOffset;
            return new FrequencyAggregate(channel, subChannel, kHz, false);
        }

        /// <summary>
        /// ERegionCodes.None has no entry, so an indexer lookup with it throws
        /// KeyNotFoundException.
        /// </summary>
        public static IDictionary<ERegionCodes, Region> RegionsByCode =
            new Dictionary<ERegionCodes, Region>()
        {
            { ERegionCodes.X, new Region("US/CA", 6, 470000, 200, 14) },
            { ERegionCodes.Y, new Region("Aus/Nz", 7, 471000, 300, 20) },
            { ERegionCodes.Z, new Region("Eu", 8, 470000, 200, 21) }
        };
    }
}
