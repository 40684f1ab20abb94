/*
 * Models one wireless transmitter reached over Bluetooth LE as a Xamarin.Forms bindable object
 * whose properties mirror its device characteristics. Most On...Updated handlers check the length
 * and enum bytes of a characteristic read, store the decoded values with SetValue, and set the
 * matching ...Fresh flag. Storing through SetValue skips the public setters, so a value read from
 * the unit is never written back. The public setters coerce the new value and, only if it really
 * changed, encode it, clear the Fresh flag and call WriteCharacteristic. That arms a 4-second
 * readback wait per UUID: the matching handler releases it, and otherwise the same bytes are
 * written again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BluetoothLE.Core;
using BluetoothLE.Core.Events;
using A10TXRemote.Helpers;
using Xamarin.Forms;
using System.Text;
using System.Text.RegularExpressions;

namespace A10TXRemote.Models
{
    /// <summary>
    /// Deriving from BindableObject makes every SetValue run the property's coerceValue callback
    /// and raise PropertyChanged for bound views. Both typed input and bytes read from the unit go
    /// through the same clamping.
    /// </summary>
    public class TxUnit : BindableObject
    {
        // BFS26 unit name/BT name max length in bytes
        public static int FriendlyLabelMaxLength = 12;

        #region Flags
        private const bool debugPrints = true;
        #endregion

        #region Members
        /// <summary>
        /// Smallest change the BatteryLevel setter accepts; 0.01 is one percent on the 0–1 scale.
        /// </summary>
        private const float EPSILON = 0.01f;
        /// <summary>
        /// Sets the queue's initial capacity and, through the Count &gt; levelAvgWindowSz - 1 test
        /// in UpdateRSSI, how many samples are averaged. With 5 the queue keeps at most four.
        /// </summary>
        private const int levelAvgWindowSz = 5;
        #endregion

        #region Properties
        /// <summary>
        /// Left null by the parameterless constructor. BluetoothName then reads as empty, and no
        /// RSSI timer is started that would read it.
        /// </summary>
        public IDevice BtDevice;
        #endregion

        #region Construction
        #endregion

        /// <summary>
        /// Last observation time of this unit, a linear lookup of TxUnits won't be too expensive
        /// since we expect at most 3 active TX units
        /// </summary>
        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Maps characteristic UUID strings to handles. WriteCharacteristic drops writes for UUIDs
        /// that have no entry here, without starting a readback wait, so entries must exist before
        /// any setter can reach the unit.
        /// </summary>
        public ConcurrentDictionary<string, ICharacteristic> DiscoveredCharacteristics = new ConcurrentDictionary<string, ICharacteristic>(20, 20);

        #region Bluetooth Name and RSSI

        /// <summary>
        /// One event per UUID, created on the first write to that UUID. A pending readback wait
        /// blocks on it, and CancelCharacteristicReadbackTimeout sets it when the unit reports that
        /// characteristic.
        /// </summary>
        private ConcurrentDictionary<string, ManualResetEventSlim> characteristicReadbackResetEvents = new ConcurrentDictionary<string, ManualResetEventSlim>(20, 20);

        /// <summary>
        /// The BluetoothName getter reads BtDevice.Name directly, not the value stored under this
        /// property.
        /// </summary>
        public static readonly BindableProperty BluetoothNameProperty = BindableProperty.Create(
            propertyName: nameof(BluetoothName),
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Stores the smoothed 0–1 level computed by UpdateRSSI, not a dBm reading.
        /// </summary>
        public static readonly BindableProperty RssiProperty = BindableProperty.Create(
            propertyName: nameof(Rssi),
            returnType: typeof(float),
            declaringType: typeof(float),
            defaultValue: 0f,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Readings are clamped to the -105 to -80 dBm window before mapping. Anything at or below
        /// -105 shows as the weakest level, and anything at or above -80 as the strongest.
        /// </summary>
        private double rssiLowerBound = -105;
        private double rssiUpperBound = -80;
        /// <summary>
        /// Recent mapped levels, oldest first, averaged by UpdateRSSI.
        /// </summary>
        private Queue<float> levelLpf = new Queue<float>(levelAvgWindowSz);

        /// <summary>
        /// Holds both timers so PrepareForDispose can dispose them. It is null after disposal and
        /// for units built without a device.
        /// </summary>
        private TimerState timerState;

        /// <summary>
        /// RssiTmr callback, run every 1000 ms on a timer thread. It maps the clamped dBm onto an
        /// exponential curve so the upper part of the window takes up more of the 0–1 scale, then
        /// averages that with recent levels.
        /// </summary>
        private void UpdateRSSI(Object state)
        {
            double clampedRssi = Clampers.Clamp(BtDevice.Rssi, rssiLowerBound, rssiUpperBound);

            // Normalises the clamped reading to 0..1 and stretches it to an exponent from 1 to 3.
            // For example, -92.5 dBm gives 0.5 * 2 + 1 = 2.
            double exp = ((clampedRssi - rssiLowerBound) / (rssiUpperBound - rssiLowerBound)) * 2 + 1;
            // The level runs from 0.05 at -105 dBm ((e^1 - e)/20 + .05), through about 0.28 at
            // -92.5, to about 0.92 at -80.
            double unclampedSigLevel = (Math.Pow(Math.E, exp) - Math.E) / 20 + .05;
            double sigLevel = Clampers.Clamp(unclampedSigLevel, 0.0, 1.0);

            levelLpf.Enqueue((float)sigLevel);

            // This runs after the enqueue, so once the queue reaches levelAvgWindowSz it is
            // trimmed back to one fewer. The fifth sample pushes out the first, leaving four.
            if (levelLpf.Count > levelAvgWindowSz - 1)
                levelLpf.Dequeue();

            float avg = 0;

            foreach (var lvl in levelLpf)
                avg += lvl;

            // Count is at least one here because a level was enqueued just above, so the division
            // never divides by zero.
            avg /= levelLpf.Count;

            this.Rssi = avg;
        }


        /// <summary>
        /// Read-only view of the device's advertised name, with empty instead of null when there is
        /// no device or no name.
        /// </summary>
        public string BluetoothName
        {
            get
            {
                if (BtDevice?.Name == null)
                    return String.Empty;
                else
                    return BtDevice.Name;
            }
        }

        /// <summary>
        /// Current RSSI as [0, 1.0]
        /// </summary>
        public float Rssi
        {
            get { return (float)GetValue(RssiProperty); }
            set { SetValue(RssiProperty, value); }
        }
        #endregion
        #region Unit Name Label
        public static readonly BindableProperty UnitNameLabelFreshProperty = BindableProperty.Create(
            propertyName: nameof(UnitNameLabelFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// The coerce callback also runs for names read from the unit, so received names are
        /// filtered the same way as typed ones.
        /// </summary>
        public static readonly BindableProperty UnitNameLabelProperty = BindableProperty.Create(
            propertyName: nameof(UnitNameLabel),
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: UnitNameCoerceValue
        );

        /// <summary>
        /// Called when the unit reports its name. The readback wait is released first, even when
        /// the payload is rejected. A name that decodes with non-printable characters is dropped,
        /// which leaves the old name and the Fresh flag as they were. SetValue is used instead of
        /// the UnitNameLabel setter so the received name is not written back.
        /// </summary>
        public void OnUnitNameLabelCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.FriendlyLabel);
            if (StringUtils.HasNonPrintableCharacters(StringUtils.BytesToSanitizedString(e.Value)))
                return;
            SetValue(UnitNameLabelProperty, StringUtils.BytesToSanitizedString(e.Value));
            UnitNameLabelFresh = true;
        }
        public bool UnitNameLabelFresh
        {
            get { return (bool)GetValue(UnitNameLabelFreshProperty); }
            private set { SetValue(UnitNameLabelFreshProperty, value); }
        }

        public string UnitNameLabel
        {
            get { return (string)GetValue(UnitNameLabelProperty); }
            set
            {
                // The change check compares against the coerced result. Assigning "Vox 1" when the
                // label is already "Vox1" coerces to the same text, so nothing is written.
                string OldValue = UnitNameLabel;

                SetValue(UnitNameLabelProperty, value);
                // SetValue rejects invalid values, so make sure the property was set successfully before writing
                if (UnitNameLabel != OldValue)
                {
                    // The buffer is zero-filled to the full 12 bytes. "Vox1" is sent as four ASCII
                    // bytes followed by eight zeros.
                    byte[] ByteStringMaxLen = new byte[TxUnit.FriendlyLabelMaxLength];
                    byte[] ByteString = Encoding.UTF8.GetBytes(UnitNameLabel);
                    Array.Copy(ByteString, 0, ByteStringMaxLen, 0, ByteString.Length);
                    // Cleared until the unit reports the name back through
                    // OnUnitNameLabelCharacteristicUpdated.
                    UnitNameLabelFresh = false;
                    WriteCharacteristic(BeldeNexUUIDs.FriendlyLabel, ByteStringMaxLen);
                }
            }
        }

        /// <summary>
        /// The filters run in a fixed order: reject names with non-printable characters, strip
        /// non-ASCII, truncate, then remove the listed punctuation and spaces. Because truncation
        /// comes before removal, the result can be shorter than the limit. "Lead Vox #1" has 11
        /// characters, is not truncated, and becomes "LeadVox1".
        /// </summary>
        private static object UnitNameCoerceValue(BindableObject bindable, object value)
        {
            // Disallow non-printable characters or Unicode glyphs
            string Valid = value as string;
            // A single non-printable character clears the whole name rather than just that
            // character.
            if (StringUtils.HasNonPrintableCharacters(Valid))
                Valid = string.Empty;
            // Only allow ASCII characters
            Valid = Regex.Replace(Valid, @"[^\u0000-\u007F]+", string.Empty);
            // Enforce max name length
            if (Valid.Length > TxUnit.FriendlyLabelMaxLength)
                Valid = Valid.Remove(TxUnit.FriendlyLabelMaxLength);
            // Ableton does not add /?&^$#!()+-,:;<>’'-_* to its filenames
            string StringToRemove = " %/?&^$#!()+-,:;<>’'-_*";
            // Each listed character is removed wherever it occurs, including characters in the
            // middle of the name.
            for (int i = 0; i < StringToRemove.Length; i++)
            {
                char Char = StringToRemove[i];
                Valid = Valid.Replace(Char.ToString(), string.Empty);
            }
            return Valid;
        }
        #endregion
        #region Serial Number
        public static readonly BindableProperty SerialNumberFreshProperty = BindableProperty.Create(
            propertyName: nameof(SerialNumberFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty SerialNumberProperty = BindableProperty.Create(
            propertyName: nameof(SerialNumber),
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// The payload is stored through the public SerialNumber setter, which only stores the
        /// value; nothing writes the serial number to the unit.
        /// </summary>
        public void SerialNumberCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.SerialNumber);
            if (StringUtils.HasNonPrintableCharacters(StringUtils.BytesToSanitizedString(e.Value)))
                return;
            SerialNumber = StringUtils.BytesToSanitizedString(e.Value);
            SerialNumberFresh = true;
        }
        public bool SerialNumberFresh
        {
            get { return (bool)GetValue(SerialNumberFreshProperty); }
            private set { SetValue(SerialNumberFreshProperty, value); }
        }

        public string SerialNumber
        {
            get { return (string)GetValue(SerialNumberProperty); }
            set { SetValue(SerialNumberProperty, value); }
        }
        #endregion
        #region Gain
        /// <summary>
        /// GainFresh is false from a gain or pad write until the next valid gain read arrives.
        /// </summary>
        public static readonly BindableProperty GainFreshProperty = BindableProperty.Create(
            propertyName: nameof(GainFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty GainProperty = BindableProperty.Create(
            propertyName: nameof(Gain),
            returnType: typeof(int),
            declaringType: typeof(int),
            defaultValue: default(int),
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: GainCoerceValue
        );

        public static readonly BindableProperty PadProperty = BindableProperty.Create(
            propertyName: nameof(Pad),
            returnType: typeof(EPad),
            declaringType: typeof(EPad),
            defaultValue: EPad.Nada,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Taken from the last byte of the gain characteristic: true when that byte is nonzero.
        /// </summary>
        public static readonly BindableProperty GainEditableProperty = BindableProperty.Create(
            propertyName: nameof(GainEditable),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Limits reported by the unit in each gain read. Both are 0 until the first read, so
        /// GainCoerceValue forces every earlier value to 0.
        /// </summary>
        private int GainMin;
        private int GainMax;

        /// <summary>
        /// Expects exactly 13 bytes: gain as a little-endian Int16 in bytes 0–1, pad flags in byte
        /// 2, Int32 minimum in bytes 4–7, Int32 maximum in bytes 8–11, and the editable flag in
        /// byte 12. A pad byte above Enabled | On rejects the whole payload.
        /// </summary>
        public void OnGainCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.Gain);
            if (e?.Value == null || e.Value.Length != 13 || e.Value[2] > (byte)(EPad.Enabled | EPad.On))
                return;
            // The limits must be stored before SetValue(GainProperty) because GainCoerceValue
            // clamps against these fields. Otherwise the new gain would be clamped to the previous
            // limits.
            GainMin = BitConverter.ToInt32(e.Value, 4);     // Store gain min/max in local fields so we don't implicitly reload the property store on every [PROP]Updated event
            GainMax = BitConverter.ToInt32(e.Value, 8);
            SetValue(GainProperty, BitConverter.ToInt16(e.Value, 0));
            SetValue(GainEditableProperty, e.Value[12] != 0);
            SetValue(PadProperty, (EPad)e.Value[2]);
            GainFresh = true;
        }
        public bool GainFresh
        {
            get { return (bool)GetValue(GainFreshProperty); }
            private set { SetValue(GainFreshProperty, value); }
        }
        public int Gain
        {
            get { return (int)GetValue(GainProperty); }
            set
            {
                int OldValue = Gain;
                SetValue(GainProperty, value);
                // SetValue rejects invalid values, so make sure the property was set successfully before writing
                if (Gain != OldValue)
                {
                    // Gain is sent as two little-endian bytes followed by the current pad and a
                    // zero byte. A gain of 300 becomes 0x2C, 0x01, pad, 0x00.
                    byte[] Arr = new byte[] { (byte)(Gain & 0xff), (byte)(Gain >> 8 & 0xff), (byte)Pad, 0x00 };
                    GainFresh = false;
                    WriteCharacteristic(BeldeNexUUIDs.Gain, Arr);
                }
            }
        }

        public EPad Pad
        {
            get { return (EPad)GetValue(PadProperty); }
            set
            {
                EPad OldValue = Pad;
                SetValue(PadProperty, value);
                // SetValue rejects invalid values, so make sure the property was set successfully before writing
                if (Pad != OldValue)
                {
                    // Same four-byte layout as the Gain setter, so changing either the gain or the
                    // pad always sends both current values.
                    byte[] Arr = new byte[] { (byte)(Gain & 0xff), (byte)(Gain >> 8 & 0xff), (byte)Pad, 0x00 };
                    GainFresh = false;
                    WriteCharacteristic(BeldeNexUUIDs.Gain, Arr);
                }
            }
        }

        /// <summary>
        /// Clamps the gain to the last reported GainMin..GainMax. With a minimum of -10 and a
        /// maximum of 40, a request of 55 becomes 40 and -20 becomes -10.
        /// </summary>
        private static object GainCoerceValue(BindableObject bindable, object value)
        {
            TxUnit unit = bindable as TxUnit;
            int IntValue = (int)value;
            if (IntValue > unit.GainMax)
                IntValue = unit.GainMax;
            else if (IntValue < unit.GainMin)
                IntValue = unit.GainMin;
            return IntValue;
        }

        public bool GainEditable
        {
            get { return (bool)GetValue(GainEditableProperty); }
            set { SetValue(GainEditableProperty, value); }
        }
        #endregion
        #region Frequency

        public static readonly BindableProperty FrequencyFreshProperty = BindableProperty.Create(
            propertyName: nameof(FrequencyFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Coerced by FrequencyKHzCoerceValue, which depends on FrequencyBand. The band must
        /// therefore be stored before the frequency.
        /// </summary>
        public static readonly BindableProperty FrequencyKHzProperty = BindableProperty.Create(
            propertyName: nameof(FrequencyKHz),
            returnType: typeof(int),
            declaringType: typeof(int),
            defaultValue: default(int),
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: FrequencyKHzCoerceValue
        );

        public static readonly BindableProperty FrequencyBandProperty = BindableProperty.Create(
            propertyName: nameof(FrequencyBand),
            returnType: typeof(EFrequencyBand),
            declaringType: typeof(EFrequencyBand),
            defaultValue: EFrequencyBand.None,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty FrequencyRegionProperty = BindableProperty.Create(
            propertyName: nameof(FrequencyRegion),
            returnType: typeof(ERegionCodes),
            declaringType: typeof(ERegionCodes),
            defaultValue: ERegionCodes.None,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Expects at least 5 bytes: frequency in kHz as a little-endian 24-bit value in bytes 0–2,
        /// region code in byte 3 and band code in byte 4. Either code being undefined rejects the
        /// payload.
        /// </summary>
        public void OnFrequencyCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.Frequency);
            if (e?.Value == null || e.Value.Length < 5 || !Enum.IsDefined(typeof(EFrequencyBand), e.Value[4]) ||
                !Enum.IsDefined(typeof(ERegionCodes), e.Value[3]))
                return;
            // Band and region are stored first because the frequency coercion reads FrequencyBand
            // to pick the clamping range.
            SetValue(FrequencyBandProperty, (EFrequencyBand)e.Value[4]);
            SetValue(FrequencyRegionProperty, (ERegionCodes)e.Value[3]);
            // Bytes 0x48, 0x2E, 0x08 give 8 * 65536 + 46 * 256 + 72 = 536136 kHz, which the
            // coercion snaps down to 536125.
            SetValue(FrequencyKHzProperty, (65536 * e.Value[2]) + (256 * e.Value[1]) + e.Value[0]);
            FrequencyFresh = true;
        }
        public bool FrequencyFresh
        {
            get { return (bool)GetValue(FrequencyFreshProperty); }
            private set { SetValue(FrequencyFreshProperty, value); }
        }

        public EFrequencyBand FrequencyBand
        {
            get { return (EFrequencyBand)GetValue(FrequencyBandProperty); }
            private set { SetValue(FrequencyBandProperty, value); }
        }

        public ERegionCodes FrequencyRegion
        {
            get { return (ERegionCodes)GetValue(FrequencyRegionProperty); }
            private set { SetValue(FrequencyRegionProperty, value); }
        }

        public int FrequencyKHz
        {
            get { return (int)GetValue(FrequencyKHzProperty); }
            set
            {
                int OldVal = FrequencyKHz;
                SetValue(FrequencyKHzProperty, value);
                if (FrequencyKHz == OldVal)
                    return;
                // The write uses the same five-byte layout as the read, with region and band sent
                // as zero. 536125 kHz (0x082E3D) is sent as 0x3D, 0x2E, 0x08, 0x00, 0x00.
                byte[] Arr = new byte[5];
                Arr[0] = (byte)(FrequencyKHz & 0xff);
                Arr[1] = (byte)(FrequencyKHz >> 8 & 0xff);
                Arr[2] = (byte)(FrequencyKHz >> 16 & 0xff);
                Arr[3] = 0x00;
                Arr[4] = 0x00;
                FrequencyFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.Frequency, Arr);
            }
        }

        /// <summary>
        /// Snaps down to a 25 kHz step, then clamps to the current band's MinFreq..MaxFreq. Before
        /// a band is known, only the snapping applies.
        /// </summary>
        private static object FrequencyKHzCoerceValue(BindableObject bindable, object value)
        {
            TxUnit unit = bindable as TxUnit;
            int IntValue = (int)value;
            // BFS26s only seem to increment frequency in multiples of 25 kHz, pre-apply that limit
            IntValue -= IntValue % 25;
            // Compared with the property default, which is EFrequencyBand.None, so the band table
            // is only looked up once a real band has been read.
            if (unit.FrequencyBand != (EFrequencyBand)FrequencyBandProperty.DefaultValue)
            {
                A10TXRemote.Models.FrequencyBand Band = A10TXRemote.Models.FrequencyBand.BandsByCode[unit.FrequencyBand];
                if (IntValue > Band.MaxFreq)
                    IntValue = Band.MaxFreq;
                if (IntValue < Band.MinFreq)
                    IntValue = Band.MinFreq;
            }
            return IntValue;
        }
        #endregion
        #region RF Power

        public static readonly BindableProperty RfPowerFreshProperty = BindableProperty.Create(
            propertyName: nameof(RfPowerFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty RfPowerProperty = BindableProperty.Create(
            propertyName: nameof(RfPower),
            returnType: typeof(ERfPower),
            declaringType: typeof(ERfPower),
            defaultValue: ERfPower.None,
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: RfPowerCoerceValue
        );

        public static readonly BindableProperty RfEnabledProperty = BindableProperty.Create(
            propertyName: nameof(RfEnabled),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Expects 2 bytes: a defined ERfPower code in byte 0 and an RF-enabled flag in byte 1,
        /// where nonzero means enabled.
        /// </summary>
        public void OnRfPowerCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.RfPower);
            if (e?.Value == null || e.Value.Length != 2 || !Enum.IsDefined(typeof(ERfPower), e.Value[0]))
                return;
            SetValue(RfPowerProperty, (ERfPower)e.Value[0]);
            RfEnabled = e.Value[1] != 0;
            RfPowerFresh = true;
        }
        public bool RfPowerFresh
        {
            get { return (bool)GetValue(RfPowerFreshProperty); }
            private set { SetValue(RfPowerFreshProperty, value); }
        }
        public ERfPower RfPower
        {
            get { return (ERfPower)GetValue(RfPowerProperty); }
            set
            {
                ERfPower OldValue = RfPower;
                SetValue(RfPowerProperty, value);
                if (RfPower == OldValue)
                    return;
                // Only the power level is sent; RfEnabled is reported by the unit and has no write
                // path here.
                byte[] Arr = new byte[] { (byte)RfPower };
                RfPowerFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.RfPower, Arr);
            }
        }
        public bool RfEnabled
        {
            get { return (bool)GetValue(RfEnabledProperty); }
            private set { SetValue(RfEnabledProperty, value); }
        }
        /// <summary>
        /// Any value above High becomes High and zero becomes Low; other values pass through.
        /// </summary>
        private static object RfPowerCoerceValue(BindableObject bindable, object value)
        {
            byte IntValue = (byte)value;
            if (IntValue > (byte)ERfPower.High)
                return ERfPower.High;
            else if (IntValue == 0x00)
                return ERfPower.Low;
            return IntValue;
        }
        #endregion
        #region User Group

        public static readonly BindableProperty UserGroupIsActiveProperty = BindableProperty.Create(
            propertyName: nameof(UserGroupIsActive),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty CanRequestUserGroupProperty = BindableProperty.Create(
            propertyName: nameof(CanRequestUserGroup),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty CurrentUGUserProperty = BindableProperty.Create(
            propertyName: nameof(CurrentUGUser),
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: string.Empty,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Created in both constructors with a reference back to this unit. Next/previous
        /// selection, reset, busy-status requests and user-group reads are all handled by it.
        /// </summary>
        private UserGroup UserGroup;

        public bool UserGroupIsActive
        {
            get { return (bool)GetValue(UserGroupIsActiveProperty); }
            set { SetValue(UserGroupIsActiveProperty, value); }
        }

        /// <summary>
        /// False from WriteUserGroupCharacteristic until the next user-group read. ResetUserGroup
        /// sets it back to true.
        /// </summary>
        public bool CanRequestUserGroup
        {
            get { return (bool)GetValue(CanRequestUserGroupProperty); }
            set { SetValue(CanRequestUserGroupProperty, value); }
        }

        public string CurrentUGUser
        {
            get { return (string)GetValue(CurrentUGUserProperty); }
            set { SetValue(CurrentUGUserProperty, value); }
        }

        public void SetNextUserGroupUser()
        {
            UserGroup.SetNextUser();
        }

        public void SetPrevUserGroupUser()
        {
            UserGroup.SetPrevUser();
        }

        public static readonly BindableProperty TxBusyStatusProperty = BindableProperty.Create(
            propertyName: nameof(TxBusyStatus),
            returnType: typeof(TxBusyStatus),
            declaringType: typeof(TxBusyStatus),
            defaultValue: TxBusyStatus.NotBusy,
            defaultBindingMode: BindingMode.OneWay
        );

        public TxBusyStatus TxBusyStatus
        {
            get { return (TxBusyStatus)GetValue(TxBusyStatusProperty); }
            set { SetValue(TxBusyStatusProperty, value); }
        }
        #endregion
        #region LTC

        public static readonly BindableProperty LTCTimecodeFreshProperty = BindableProperty.Create(
            propertyName: nameof(LTCTimecodeFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty LTCTimecodeDisplayableProperty = BindableProperty.Create(
            propertyName: nameof(LTCTimecodeDisplayable),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// The LTCTimecode getter formats curTimecode instead of reading this stored value. The
        /// property supplies the name used in change notifications.
        /// </summary>
        public static readonly BindableProperty LTCTimecodeProperty = BindableProperty.Create(
            propertyName: nameof(LTCTimecode),
            returnType: typeof(string),
            declaringType: typeof(string),
            defaultValue: "--:--:--:--",
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty FramerateProperty = BindableProperty.Create(
            propertyName: nameof(Framerate),
            returnType: typeof(EFrameRate),
            declaringType: typeof(EFrameRate),
            defaultValue: EFrameRate.None,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Holds the decoded timecode and frame rate; LTCTimecode and Framerate both read from it.
        /// </summary>
        private TimecodeFrame curTimecode = new TimecodeFrame();

        /// <summary>
        /// Expects 6 bytes: the timecode as an Int32 in bytes 0–3, a defined EFrameRate in byte 4
        /// and a displayable flag in byte 5.
        /// </summary>
        public void OnLTCTimecodeCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.LTCTimecode);
            if (e?.Value == null || e.Value.Length != 6 || !Enum.IsDefined(typeof(EFrameRate), e.Value[4]))
                return;
            int IntRep = BitConverter.ToInt32(e.Value, 0);
            curTimecode.SetTimecode(IntRep, (EFrameRate)e.Value[4]);
            // curTimecode is changed without SetValue, so both change notifications have to be
            // raised here for bindings to re-read LTCTimecode and Framerate.
            OnPropertyChanged(LTCTimecodeProperty.PropertyName);
            OnPropertyChanged(FramerateProperty.PropertyName);
            LTCTimecodeDisplayable = e.Value[5] != 0;
            LTCTimecodeFresh = true;
            // Unlike writes, this wait is armed by each read. The next LTC read sets the event and
            // ends it quietly. If no read arrives within 4 seconds, LTCTimecodeFresh is cleared so
            // the view can show the timecode as stale.
            StartCharacteristicReadbackTimeout(BeldeNexUUIDs.LTCTimecode, delegate
            {
                LTCTimecodeFresh = false;
            });
        }
        public bool LTCTimecodeFresh
        {
            get { return (bool)GetValue(LTCTimecodeFreshProperty); }
            private set { SetValue(LTCTimecodeFreshProperty, value); }
        }
        public bool LTCTimecodeDisplayable
        {
            get { return (bool)GetValue(LTCTimecodeDisplayableProperty); }
            private set { SetValue(LTCTimecodeDisplayableProperty, value); }
        }
        public string LTCTimecode
        {
            get { return curTimecode?.ToString(); }
        }

        /// <summary>
        /// FrTimer callback, run every 60 ms, so bound views re-read the text from curTimecode
        /// between device updates.
        /// </summary>
        private void UpdateFrame(Object State)
        {
            OnPropertyChanged(LTCTimecodeProperty.PropertyName);
        }

        public EFrameRate Framerate
        {
            get { return curTimecode.Framerate; }
        }
        #endregion
        #region Battery Level

        public static readonly BindableProperty BatteryLevelFreshProperty = BindableProperty.Create(
            propertyName: nameof(BatteryLevelFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty BatteryLevelProperty = BindableProperty.Create(
            propertyName: nameof(BatteryLevel),
            returnType: typeof(float),
            declaringType: typeof(float),
            defaultValue: 0f,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Expects one byte holding a percentage, so 73 becomes 0.73. SetValue bypasses the private
        /// setter's EPSILON filter, so every valid reading is stored.
        /// </summary>
        public void OnBatteryLevelCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.BatteryLevel);
            if (e?.Value == null || e.Value.Length != 1)
                return;
            SetValue(BatteryLevelProperty, e.Value[0] / 100f);
            BatteryLevelFresh = true;
        }
        public bool BatteryLevelFresh
        {
            get { return (bool)GetValue(BatteryLevelFreshProperty); }
            private set { SetValue(BatteryLevelFreshProperty, value); }
        }
        public float BatteryLevel
        {
            get { return (float)GetValue(BatteryLevelProperty); }
            private set
            {
                // Changes smaller than one percent are ignored: 0.731 after 0.73 is dropped.
                if (Math.Abs(BatteryLevel - value) < EPSILON)
                    return;
                SetValue(BatteryLevelProperty, value);
            }
        }
        #endregion
        #region Standby

        public static readonly BindableProperty StandbyStateFreshProperty = BindableProperty.Create(
            propertyName: nameof(StandbyStateFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty StandbyStateProperty = BindableProperty.Create(
            propertyName: nameof(StandbyState),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty LfCutFreshProperty = BindableProperty.Create(
            propertyName: nameof(LfCutFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty LfCutProperty = BindableProperty.Create(
            propertyName: nameof(LfCut),
            returnType: typeof(ELfCut),
            declaringType: typeof(ELfCut),
            defaultValue: ELfCut.Off,
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: LfCutCoerceValue
        );

        /// <summary>
        /// Only 0xac means standby; any other single byte is stored as not in standby.
        /// </summary>
        public void OnStandbyStateCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.StandbyState);
            if (e?.Value == null || e.Value.Length != 1)
                return;
            // We assume that if SetValue receives the value it sent, that it won't actually fire its value-changed event, and therefore won't update the TX unit.
            // This is not the way that the implementation on the TX side works, so first we have to filter out the value change that we expect to come
            // from the remote app but that the TX unit won't report
            if (skipNextStandbyRead)
            {
                skipNextStandbyRead = false;
                return;
            }
            SetValue(StandbyStateProperty, e.Value[0] == 0xac);
            StandbyStateFresh = true;
        }
        public bool StandbyStateFresh
        {
            get { return (bool)GetValue(StandbyStateFreshProperty); }
            private set { SetValue(StandbyStateFreshProperty, value); }
        }
        public bool StandbyState
        {
            get { return (bool)GetValue(StandbyStateProperty); }
            set
            {
                bool OldValue = StandbyState;
                SetValue(StandbyStateProperty, value);
                if (StandbyState == OldValue)
                    return;
                // 0xac requests standby and 0xab requests leaving it, the same byte the handler
                // treats as standby.
                byte[] Arr = new byte[] { StandbyState ? (byte)0xac : (byte)0xab };
                StandbyStateFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.StandbyState, Arr);
                // Hack to suppress next state-change event here because the TX unit we're talking to doesn't report standby state updates
                if (!value)
                    skipNextStandbyRead = true;
            }
        }
        /// <summary>
        /// Set only when the app takes the unit out of standby. Exactly one following standby read
        /// is then discarded before normal updates resume.
        /// </summary>
        private bool skipNextStandbyRead = false;

        /// <summary>
        /// Expects one byte that is a defined ELfCut value. It is then passed through
        /// LfCutCoerceValue on storage.
        /// </summary>
        public void OnLfCutCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.LfCut);
            if (e?.Value == null || e.Value.Length != 1 || !Enum.IsDefined(typeof(ELfCut), e.Value[0]))
                return;
            SetValue(LfCutProperty, (ELfCut)e.Value[0]);
            LfCutFresh = true;
        }
        public bool LfCutFresh
        {
            get { return (bool)GetValue(LfCutFreshProperty); }
            private set { SetValue(LfCutFreshProperty, value); }
        }
        public ELfCut LfCut
        {
            get { return (ELfCut)GetValue(LfCutProperty); }
            set
            {
                ELfCut OldValue = LfCut;
                SetValue(LfCutProperty, value);
                if (LfCut == OldValue)
                    return;
                byte[] Arr = new byte[] { (byte)LfCut };
                LfCutFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.LfCut, Arr);
            }
        }
        /// <summary>
        /// Values above Max become Max, except 0xff, which is mapped to Off.
        /// </summary>
        private static object LfCutCoerceValue(BindableObject bindable, object value)
        {
            byte IntValue = (byte)value;
            if (IntValue > (byte)ELfCut.Max && IntValue != 0xff)
                IntValue = (byte)ELfCut.Max;
            // We map the semantics differently, since ELfCut.Off isn't the default value but rather a
            // human-readable option. We can just coerce 0xff to ELfCut.Off
            if (IntValue == 0xff)
                IntValue = (byte)ELfCut.Off;
            return (ELfCut)IntValue;
        }
        #endregion
        #region Mute

        public static readonly BindableProperty MuteStateFreshProperty = BindableProperty.Create(
            propertyName: nameof(MuteStateFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty MuteStateProperty = BindableProperty.Create(
            propertyName: nameof(MuteState),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty MuteButtonEnabledProperty = BindableProperty.Create(
            propertyName: nameof(MuteButtonEnabled),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: true,
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Expects 2 bytes: a defined EMuteState in byte 0, where nonzero enables the mute button,
        /// and byte 1, where only 0x01 counts as muted.
        /// </summary>
        public void OnMuteStateCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.MuteState);
            if (e?.Value == null || e.Value.Length != 2 || !Enum.IsDefined(typeof(EMuteState), e.Value[0]))
                return;
            SetValue(MuteStateProperty, e.Value[1] == 0x01);
            MuteButtonEnabled = e.Value[0] != 0x00;
            MuteStateFresh = true;
        }
        public bool MuteStateFresh
        {
            get { return (bool)GetValue(MuteStateFreshProperty); }
            private set { SetValue(MuteStateFreshProperty, value); }
        }
        public bool MuteState
        {
            get { return (bool)GetValue(MuteStateProperty); }
            set
            {
                // The write repeats the last reported button-enabled flag in front of the new mute
                // byte, matching the two-byte layout the handler decodes.
                bool OldValue = MuteState;
                SetValue(MuteStateProperty, value);
                if (MuteState == OldValue)
                    return;
                // The measurement mic has to be inserted for this to work
                byte[] Arr = new byte[] { (byte)(MuteButtonEnabled ? 0x01 : 0x00), (byte)(MuteState ? 0x01 : 0x00) };
                MuteStateFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.MuteState, Arr);
            }
        }
        public bool MuteButtonEnabled
        {
            get { return (bool)GetValue(MuteButtonEnabledProperty); }
            private set { SetValue(MuteButtonEnabledProperty, value); }
        }
        #endregion
        #region Record

        public static readonly BindableProperty RecordStatusFreshProperty = BindableProperty.Create(
            propertyName: nameof(RecordStatusFresh),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: false,
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty RecordStatusProperty = BindableProperty.Create(
            propertyName: nameof(RecordStatus),
            returnType: typeof(ERecordState),
            declaringType: typeof(ERecordState),
            defaultValue: ERecordState.RecordOff,
            defaultBindingMode: BindingMode.OneWay,
            coerceValue: RecordStatusCoerceValue
        );

        public static readonly BindableProperty RecordStatusEditableProperty = BindableProperty.Create(
            propertyName: nameof(RecordStatusEditable),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay
        );

        public static readonly BindableProperty RecordingProperty = BindableProperty.Create(
            propertyName: nameof(Recording),
            returnType: typeof(bool),
            declaringType: typeof(bool),
            defaultValue: default(bool),
            defaultBindingMode: BindingMode.OneWay
        );

        /// <summary>
        /// Expects 2 bytes: a defined ERecordState in byte 0 and an editable flag in byte 1.
        /// Recording is derived from the stored, coerced status.
        /// </summary>
        public void OnRecordStatusCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.RecordStatus);
            if (e?.Value == null || e.Value.Length != 2 || !Enum.IsDefined(typeof(ERecordState), e.Value[0]))
                return;
            SetValue(RecordStatusProperty, (ERecordState)e.Value[0]);
            // Recording counts as true when the status is RecordOn or StartRecording.
            SetValue(RecordingProperty, RecordStatus == ERecordState.RecordOn || RecordStatus == ERecordState.StartRecording);
            SetValue(RecordStatusEditableProperty, e.Value[1] != 0);
            RecordStatusFresh = true;
        }
        public bool RecordStatusFresh
        {
            get { return (bool)GetValue(RecordStatusFreshProperty); }
            private set { SetValue(RecordStatusFreshProperty, value); }
        }
        public ERecordState RecordStatus
        {
            get { return (ERecordState)GetValue(RecordStatusProperty); }
            private set { SetValue(RecordStatusProperty, value); }
        }
        public bool RecordStatusEditable
        {
            get { return (bool)GetValue(RecordStatusEditableProperty); }
            private set { SetValue(RecordStatusEditableProperty, value); }
        }
        public bool Recording
        {
            get { return (bool)GetValue(RecordingProperty); }
            set
            {
                // Disallow starting a recording if the unit reports that it's not able to record for some other reason
                if (value && !Recording && RecordStatusFresh)
                    if (RecordStatus == ERecordState.RecordOff || RecordStatus == ERecordState.RecordOn)
                    {
                        // Reached when recording is requested from a fresh RecordOff or RecordOn
                        // status. After this write, control falls through to the general path
                        // below, which finds nothing changed and returns.
                        bool OldValue = Recording;
                        SetValue(RecordingProperty, value);
                        if (Recording == OldValue)
                            return;
                        byte[] Arr = new byte[] { Recording ? (byte)ERecordState.StartRecording : (byte)ERecordState.RecordOff };
                        RecordStatusFresh = false;
                        WriteCharacteristic(BeldeNexUUIDs.RecordStatus, Arr);
                    }
                    else
                    {
                        // Any other fresh status blocks the request. An alert is shown, and the
                        // property is left unchanged at this point.
                        string ErrorMessage = string.Empty;

                        switch (RecordStatus)
                        {
                            case ERecordState.Unknown:
                                ErrorMessage = "No SD Card detected";
                                break;

                            case ERecordState.DiskFull:
                                ErrorMessage = "SD Card is full";
                                break;

                            default:
                                ErrorMessage = "Recorder in unknown state. Please try again.";
                                break;
                        }

                        // Show error message and immediately clear the recording flag, otherwise we'll have UI state desynced
                        Application.Current.MainPage.DisplayAlert("Error", ErrorMessage, "OK").ContinueWith((arg) =>
                        {
                            // Runs after the alert is dismissed. The extra change notification
                            // lets a bound control that was switched on read back false.
                            SetValue(RecordingProperty, false);
                            OnPropertyChanged(RecordingProperty.PropertyName);
                        });
                    return;
                }
                // General path, used when stopping, when Recording is already true, or when the
                // status has not been confirmed since the last write. True sends StartRecording
                // and false sends RecordOff.
                bool OldVal = Recording;
                SetValue(RecordingProperty, value);
                if (Recording == OldVal)
                    return;
                byte[] Arr2 = new byte[] { Recording ? (byte)ERecordState.StartRecording : (byte)ERecordState.RecordOff };
                RecordStatusFresh = false;
                WriteCharacteristic(BeldeNexUUIDs.RecordStatus, Arr2);
            }
        }
        /// <summary>
        /// Values above StopRecording become StopRecording, except 0xff, which is mapped to
        /// RecordOff.
        /// </summary>
        private static object RecordStatusCoerceValue(BindableObject bindable, object value)
        {
            byte IntValue = (byte)value;
            if (IntValue > (byte)ERecordState.StopRecording && IntValue != 0xff)
                IntValue = (byte)ERecordState.StopRecording;
            if (IntValue == 0xff)
                IntValue = (byte)ERecordState.RecordOff;
            return (ERecordState)IntValue;
        }
        #endregion

        #region Universal characteristic handling methods
        /// <summary>
        /// Called when the TX unit responds with a new user group value.
        /// </summary>
        public void OnUserGroupCharacteristicUpdated(object sender, CharacteristicReadEventArgs e)
        {
            // The raw bytes go to UserGroup without any length check here, and no Fresh flag is
            // kept for user groups.
            CancelCharacteristicReadbackTimeout(BeldeNexUUIDs.UserGroups);
            CanRequestUserGroup = true;
            UserGroup.HandleUpdate(e.Value);
        }
        /// <summary>
        /// Writes the given data to the user group characteristic
        /// </summary>
        public void WriteUserGroupCharacteristic(byte[] value)
        {
            // Further user-group requests are held back until the unit answers through
            // OnUserGroupCharacteristicUpdated.
            CanRequestUserGroup = false;
            WriteCharacteristic(BeldeNexUUIDs.UserGroups, value);
        }
        /// <summary>
        /// Writes the given data to the characteristic with the given UUID
        /// </summary>
        private void WriteCharacteristic(string uuid, byte[] value)
        {
            // Characteristics that have not been discovered are skipped without a write or a
            // retry.
            if (!DiscoveredCharacteristics.ContainsKey(uuid))
                return;
            DiscoveredCharacteristics[uuid].Write(value);
            // Not awaited, so this returns right after the write. On timeout the same bytes are
            // written again, which arms a new wait. The write therefore repeats every 4 seconds
            // until the matching handler releases it.
            StartCharacteristicReadbackTimeout(uuid, delegate
            {
                WriteCharacteristic(uuid, value);
            });
        }
        #endregion

        #region Characteristic Readback Timeout
        /// <summary>
        /// Waits up to 4000 ms on this UUID's event and runs OnTimeout only if the event was not
        /// set in that time.
        /// </summary>
        private async Task StartCharacteristicReadbackTimeout(string uuid, Action OnTimeout)
        {
            if (!characteristicReadbackResetEvents.ContainsKey(uuid))
                while (!characteristicReadbackResetEvents.TryAdd(uuid, new ManualResetEventSlim(false)))
                    ;
            // Task.Run keeps the blocking Wait off the caller's thread.
            bool TimedOut = !await Task.Run(() =>
            {
                return characteristicReadbackResetEvents[uuid].Wait(4000);
            });
            // Resetting makes the next wait block again. A Set that lands while no wait is pending
            // stays latched, and the next wait returns at once.
            characteristicReadbackResetEvents[uuid].Reset();
            if (TimedOut)
            {
                OnTimeout();
            }
        }
        public void CancelCharacteristicReadbackTimeout(string uuid)
        {
            // UUIDs that have never been written have no event, so reads of them return here
            // without effect.
            if (!characteristicReadbackResetEvents.ContainsKey(uuid))
                return;
            characteristicReadbackResetEvents[uuid].Set();
        }
        #endregion
        /// <summary>
        /// Stops both timers so no further RSSI or timecode notifications are raised. The null
        /// checks let it run on units built without a device, or more than once.
        /// </summary>
        public void PrepareForDispose()
        {
            if (timerState?.RssiTmr != null)
            {
                timerState.RssiTmr.Dispose();
                timerState.RssiTmr = null;
            }
            if (timerState?.FrTimer != null)
            {
                timerState.FrTimer.Dispose();
                timerState.FrTimer = null;
            }

            timerState = null;
        }

        /// <summary>
        /// Resets the UI state of the character matrix to not-available and not-active.
        /// </summary>
        public void ResetUserGroup()
        {
            UserGroupIsActive = false;
            CanRequestUserGroup = true;
            UserGroup.Reset();
        }

        /// <summary>
        /// Delegates to UserGroup, which decides what request to send.
        /// </summary>
        public void RefreshUserGroup()
        {
            UserGroup.RequestBusyStatus();
        }

        #region Constructors
        /// <summary>
        /// Starts the 1000 ms RSSI timer and the 60 ms timecode refresh timer right away. Both run
        /// until PrepareForDispose is called.
        /// </summary>
        public TxUnit(IDevice d)
        {
            this.BtDevice = d;
            this.UserGroup = new UserGroup(this);
            timerState = new TimerState();
            timerState.RssiTmr = new Timer(UpdateRSSI, timerState, 1000, 1000);
            timerState.FrTimer = new Timer(UpdateFrame, timerState, 60, 60);
        }

        /// <summary>
        /// Builds a unit with no device and no timers; only the user group is set up.
        /// </summary>
        public TxUnit()
        {
            this.UserGroup = new UserGroup(this);
        }
        #endregion
    }
}
