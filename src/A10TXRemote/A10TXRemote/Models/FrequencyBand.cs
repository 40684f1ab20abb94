/*
 * Defines lettered band codes and a fixed table giving each band's name and its lower and upper
 * frequency limits.
 */
using System.Collections.Generic;

namespace A10TXRemote.Models
{
    public enum EFrequencyBand
        : byte
    {
        None = 0,
        A = 1,
        B = 2,
        C = 3,
        D = 4
    }

    public class FrequencyBand
    {
        public string Name;
        public int MinFreq;
        public int MaxFreq;

        public FrequencyBand(string name, int minFreq, int maxFreq)
        {
            Name = name;
            MinFreq = minFreq;
            MaxFreq = maxFreq;
        }

        /// <summary>
        /// EFrequencyBand.None has no entry, so indexing with it throws KeyNotFoundException. The
        /// ranges overlap, with D overlapping both B and C, so one frequency can fall in more than
        /// one band.
        /// </summary>
        public static IDictionary<EFrequencyBand, FrequencyBand> BandsByCode =
            new Dictionary<EFrequencyBand, FrequencyBand>()
        {
            { EFrequencyBand.A, new FrequencyBand("A", 470200, 547800) },
            { EFrequencyBand.B, new FrequencyBand("B", 518200, 607500) },
            { EFrequencyBand.C, new FrequencyBand("C", 594200, 693800) },
            { EFrequencyBand.D, new FrequencyBand("D", 534200, 629800) }
        };
    }
}
