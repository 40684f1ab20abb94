/*
 * Checks the model classes against fixed inputs: Region's channel and frequency conversions,
 * TimecodeFrame's text and how it keeps pace with a stopwatch, TxUnit's clamping and cleaning of
 * values set from the UI, which readback payloads its handlers accept, and how it resends a write
 * that is not read back. Readbacks go through Update, which calls a handler by name the way a
 * characteristic's ValueUpdated event would, so no adapter or simulated unit takes part. Writes
 * are caught by SilentCharacteristic, which the tests place straight into
 * DiscoveredCharacteristics under the LfCut UUID.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using A10TXRemote.Models;
using BluetoothLE.Core;
using BluetoothLE.Core.Events;
using Xunit;

namespace A10TXRemote.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Type.GetMethod(string) finds only public methods, so a handler that is renamed or made
        /// non-public gives null, and the Invoke then throws NullReferenceException. An exception
        /// thrown inside the handler reaches the test wrapped in TargetInvocationException. The
        /// sender is null, as the handlers here ignore it.
        /// </summary>
        static void Update(TxUnit unit, string handler, params byte[] value) =>
            typeof(TxUnit).GetMethod(handler).Invoke(unit, new object[] { null, new CharacteristicReadEventArgs { Value = value } });

        [Fact]
        public void RegionTurnsChannelsIntoFrequenciesAndBack()
        {
            // In region X, 606600 − 602200 = 4400 = 11 × 400, and 606600 reads back as exactly
            // channel 36, subchannel 12. 606500 falls short of subchannel 12, so it comes back as
            // 11 with FineTuned set.
            var us = Region.RegionsByCode[ERegionCodes.X];
            Assert.Equal(602200, us.AggregateFromChannelSubChannel(36, 1).KHz);
            var exact = us.AggregateFromKHz(606600);
            Assert.Equal((36, 12, false), (exact.Channel, exact.SubChannel, exact.FineTuned));
            var fine = us.AggregateFromKHz(606500);
            Assert.Equal((36, 11, true), (fine.Channel, fine.SubChannel, fine.FineTuned));

            // Region Y is checked in both directions: the channel pair gives 507100, and 507100
            // gives the same pair back, not fine-tuned.
            var aus = Region.RegionsByCode[ERegionCodes.Y];
            Assert.Equal(507100, aus.AggregateFromChannelSubChannel(25, 3).KHz);
            var back = aus.AggregateFromKHz(507100);
            Assert.Equal((25, 3, false), (back.Channel, back.SubChannel, back.FineTuned));
        }

        [Fact]
        public void TimecodeReadsNonDropDropFrameAndOff()
        {
            // 3723 s is 01:02:03, and 400 ms at 25 fps is frame 10. The pattern accepts frames 15
            // to 19, which fits the five-frame lead that the pace test subtracts plus a few frames
            // of time passing before ToString.
            var timecode = new TimecodeFrame();
            timecode.SetTimecode((3723 * 1000) + 400, EFrameRate.SMPTE_25);
            Assert.Matches("^01:02:03:1[5-9]$", timecode.ToString());

            // Drop-frame puts a semicolon before the frame field. At exactly one hour it reads
            // frame 0 plus the same five-frame lead.
            timecode.SetTimecode(3600 * 1000, EFrameRate.SMPTE_29dot97_DF);
            Assert.Matches("^01:00:00;0[5-9]$", timecode.ToString());

            foreach (var off in new[] { EFrameRate.None, EFrameRate.SMPTE_LAST })
            {
                timecode.SetTimecode(3600 * 1000, off);
                Assert.Equal("--:--:--:--", timecode.ToString());
            }
        }

        [Fact]
        public void TimecodeKeepsPaceWithTheClockWhetherShownOftenOrSeldom()
        {
            var timecode = new TimecodeFrame();
            timecode.SetTimecode(3600 * 1000, EFrameRate.SMPTE_25);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Turns the shown seconds and frames into frames since 01:00:00, less the five-frame
            // lead. It then checks that count against what the stopwatch allows before and after
            // the ToString call, with +1 for rounding. Only the seconds and frames fields are
            // read, which is enough while the test stays under a minute.
            void AssertFramesShown()
            {
                long before = clock.ElapsedMilliseconds;
                var shown = timecode.ToString().Split(':');
                long after = clock.ElapsedMilliseconds;
                int frames = (int.Parse(shown[2]) * 25) + int.Parse(shown[3]) - 5;
                Assert.InRange(frames, before * 25 / 1000, (after * 25 / 1000) + 1);
            }
            // For one second ToString is called every 10 ms, then once more after 1.5 s of no
            // calls, so both frequent and rare reads must follow the clock.
            while (clock.ElapsedMilliseconds < 1000)
            {
                timecode.ToString();
                System.Threading.Thread.Sleep(10);
            }
            AssertFramesShown();
            System.Threading.Thread.Sleep(1500);
            AssertFramesShown();
        }

        [Fact]
        public void NameIsCutToTwelveThenSanitised()
        {
            // The cut to 12 characters comes first: "Lead Vocal-Left!" becomes "Lead Vocal-L", and
            // dropping the space and hyphen leaves "LeadVocalL". "Mic_(2)#Über" is already 12 long
            // and loses _, (, ), # and Ü. A control character empties the whole name.
            var unit = new TxUnit();
            unit.UnitNameLabel = "Lead Vocal-Left!";
            Assert.Equal("LeadVocalL", unit.UnitNameLabel);
            unit.UnitNameLabel = "Mic_(2)#Über";
            Assert.Equal("Mic2ber", unit.UnitNameLabel);
            unit.UnitNameLabel = "Bad\u0007Name";
            Assert.Equal(string.Empty, unit.UnitNameLabel);
        }

        [Fact]
        public void FrequencyStepsOf25WithinTheBand()
        {
            // 606510 is stepped down to 606500 before any readback. The readback's 602168 also
            // steps down, to 602150. The band it sets then clamps later values to 594200 through
            // 693800.
            var unit = new TxUnit();
            unit.FrequencyKHz = 606510;
            Assert.Equal(606500, unit.FrequencyKHz);

            Update(unit, "OnFrequencyCharacteristicUpdated", 0x38, 0x30, 0x09, 0, 3); // 602168, region X, band C
            Assert.Equal(602150, unit.FrequencyKHz);
            unit.FrequencyKHz = 700000;
            Assert.Equal(693800, unit.FrequencyKHz);
            unit.FrequencyKHz = 500000;
            Assert.Equal(594200, unit.FrequencyKHz);
        }

        [Fact]
        public void GainStaysWithinTheUnitsMinAndMax()
        {
            // The 13-byte payload holds a little-endian short gain, a pad byte, a zero byte, the
            // minimum and maximum as ints, and an editable flag. Here the gain is -5 within
            // -10..30, and values set outside that range are clamped to the nearer end.
            var unit = new TxUnit();
            var value = new List<byte> { 0xFB, 0xFF, 1, 0 };          // -5 dB, pad enabled
            value.AddRange(BitConverter.GetBytes(-10));
            value.AddRange(BitConverter.GetBytes(30));
            value.Add(1);
            Update(unit, "OnGainCharacteristicUpdated", value.ToArray());
            Assert.Equal(-5, unit.Gain);
            Assert.Equal(EPad.Enabled, unit.Pad);
            unit.Gain = 50;
            Assert.Equal(30, unit.Gain);
            unit.Gain = -20;
            Assert.Equal(-10, unit.Gain);
        }

        [Fact]
        public void LfCutAndRfPowerStayWithinTheirSteps()
        {
            // Stepping past the first or last enum value leaves the value where it was; it neither
            // wraps nor goes out of range.
            var unit = new TxUnit();
            unit.LfCut--;
            Assert.Equal(ELfCut.Off, unit.LfCut);
            unit.LfCut = ELfCut.TwoHundredHz;
            unit.LfCut++;
            Assert.Equal(ELfCut.TwoHundredHz, unit.LfCut);

            unit.RfPower = ERfPower.Low;
            unit.RfPower--;
            Assert.Equal(ERfPower.Low, unit.RfPower);
            unit.RfPower = ERfPower.High;
            unit.RfPower++;
            Assert.Equal(ERfPower.High, unit.RfPower);
        }

        /// <summary>
        /// Each row feeds one payload to a handler and reads the matching &lt;name&gt;Fresh
        /// property to see whether the value was accepted. Frequency needs five bytes, with region
        /// 0 and band 3 accepted but region 4 or band 5 refused. Gain needs thirteen bytes, with
        /// pad byte 3 accepted but 4 or 7 refused. Two-byte battery or standby payloads are
        /// refused. A name padded with zeros is accepted; one holding a control character is not.
        /// </summary>
        [Theory]
        [InlineData("Frequency", true, new byte[] { 0x38, 0x30, 0x09, 0, 3 })]
        [InlineData("Frequency", false, new byte[] { 0x38, 0x30, 0x09, 0 })]
        [InlineData("Frequency", false, new byte[] { 0x38, 0x30, 0x09, 0, 5 })]
        [InlineData("Frequency", false, new byte[] { 0x38, 0x30, 0x09, 4, 3 })]
        [InlineData("Gain", false, new byte[] { 20, 0, 1, 0, 0, 0, 0, 0, 40, 0, 0, 0 })]
        [InlineData("Gain", false, new byte[] { 20, 0, 7, 0, 0, 0, 0, 0, 40, 0, 0, 0, 1 })]
        [InlineData("Gain", false, new byte[] { 20, 0, 4, 0, 0, 0, 0, 0, 40, 0, 0, 0, 1 })]
        [InlineData("Gain", true, new byte[] { 20, 0, 3, 0, 0, 0, 0, 0, 40, 0, 0, 0, 1 })]
        [InlineData("RfPower", true, new byte[] { 3, 1 })]
        [InlineData("RfPower", false, new byte[] { 4, 1 })]
        [InlineData("RfPower", false, new byte[] { 3 })]
        [InlineData("LfCut", true, new byte[] { 5 })]
        [InlineData("LfCut", false, new byte[] { 6 })]
        [InlineData("RecordStatus", true, new byte[] { 6, 1 })]
        [InlineData("RecordStatus", false, new byte[] { 7, 1 })]
        [InlineData("MuteState", true, new byte[] { 1, 1 })]
        [InlineData("MuteState", false, new byte[] { 2, 1 })]
        [InlineData("LTCTimecode", true, new byte[] { 0, 0, 0, 0, 8, 1 })]
        [InlineData("LTCTimecode", false, new byte[] { 0, 0, 0, 0, 9, 1 })]
        [InlineData("LTCTimecode", false, new byte[] { 0, 0, 0, 0, 2 })]
        [InlineData("BatteryLevel", false, new byte[] { 50, 0 })]
        [InlineData("StandbyState", false, new byte[] { 0xac, 0 })]
        [InlineData("UnitNameLabel", true, new byte[] { 0x41, 0, 0 })]
        [InlineData("UnitNameLabel", false, new byte[] { 0x41, 0x07 })]
        public void HandlersTakeOnlyValuesOfTheRightLengthAndRange(string name, bool taken, byte[] value)
        {
            var unit = new TxUnit();
            Update(unit, "On" + name + "CharacteristicUpdated", value);
            Assert.Equal(taken, (bool)typeof(TxUnit).GetProperty(name + "Fresh").GetValue(unit));
        }

        [Fact]
        public async Task AWriteThatIsNotReadBackIsSentAgainAfterFourSeconds()
        {
            // The silent characteristic never sends a value back, so the one write made by the
            // setter is never read back. The loop polls for up to 9 s, and the lower bound of 3900
            // ms allows timer slack around four seconds. The resend must carry the byte 2.
            var unit = new TxUnit();
            var lfCut = new SilentCharacteristic();
            unit.DiscoveredCharacteristics["0000af38-0000-1000-8000-00805f9b34fb"] = lfCut;
            unit.LfCut = ELfCut.SixtyHz;
            Assert.Single(lfCut.Writes);
            var waited = System.Diagnostics.Stopwatch.StartNew();
            while (lfCut.Writes.Count < 2 && waited.ElapsedMilliseconds < 9000)
                await Task.Delay(20);
            Assert.InRange(waited.ElapsedMilliseconds, 3900, 9000);
            Assert.Equal(2, lfCut.Writes.Count);
            Assert.Equal(new byte[] { 2 }, lfCut.Writes[1]);
        }

        [Fact]
        public void QuickWritesThatAreReadBackAreNotSentAgain()
        {
            // Both sets and the readback of 3 run on the UI thread through Ui.Run, with the
            // readback about 100 ms after the sets. A count of 2 means each set wrote once and
            // nothing was repeated in the 300 ms that follow.
            var unit = new TxUnit();
            var lfCut = new SilentCharacteristic();
            unit.DiscoveredCharacteristics["0000af38-0000-1000-8000-00805f9b34fb"] = lfCut;
            Ui.Run(() => { unit.LfCut = ELfCut.SixtyHz; unit.LfCut = ELfCut.EightyHz; });
            System.Threading.Thread.Sleep(100);
            Ui.Run(() => Update(unit, "OnLfCutCharacteristicUpdated", 3));
            System.Threading.Thread.Sleep(300);
            Assert.Equal(2, lfCut.Writes.Count);
        }

        /// <summary>
        /// Accepts writes and never raises ValueUpdated, since its add and remove accessors drop
        /// the handler. Writes are added under a lock because a resend may come from a pool thread
        /// rather than the test's own.
        /// </summary>
        class SilentCharacteristic : ICharacteristic
        {
            public readonly List<byte[]> Writes = new List<byte[]>();
            public event EventHandler<CharacteristicReadEventArgs> ValueUpdated { add { } remove { } }
            public Guid Id => Guid.Empty;
            public bool CanRead => true;
            public bool CanUpdate => true;
            public void Read() { }
            public void StartUpdates() { }
            public void Write(byte[] value) { lock (Writes) Writes.Add(value); }
        }
    }
}
