// Stand-in for A10-TX transmitters: simulated units, read from a data file, that answer as the app's code
// expects a unit to: advertisement, characteristic values, writes applied and notified back, user group requests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace BluetoothLE.Platform
{
    public class SimulatedUserGroup
    {
        public string Name = string.Empty;
        public string[] Users = new string[0];
        public int ActiveUser;
    }

    public class SimulatedUnit
    {
        public const string ServiceUuid = "da13f567-85ce-022f-75bf-f2bc0cae7f36";
        public const string SerialUuid = "00002a25-0000-1000-8000-00805f9b34fb", NameUuid = "00002a24-0000-1000-8000-00805f9b34fb",
            BatteryUuid = "00002a19-0000-1000-8000-00805f9b34fb", GainUuid = "da13af36-85ce-022f-75bf-f2bc0cae7f36",
            FrequencyUuid = "da13af35-85ce-022f-75bf-f2bc0cae7f36", RfPowerUuid = "da13af3c-85ce-022f-75bf-f2bc0cae7f36",
            LfCutUuid = "0000af38-0000-1000-8000-00805f9b34fb", MuteUuid = "da13af3d-85ce-022f-75bf-f2bc0cae7f36",
            RecordUuid = "da13af39-85ce-022f-75bf-f2bc0cae7f36", StandbyUuid = "0000af34-0000-1000-8000-00805f9b34fb",
            LtcUuid = "da13af3b-85ce-022f-75bf-f2bc0cae7f36", IdentifyUuid = "da132a06-85ce-022f-75bf-f2bc0cae7f36",
            UserGroupUuid = "0000af36-0000-1000-8000-00805f9b34fb";
        public static readonly string[] CharacteristicUuids = { SerialUuid, NameUuid, BatteryUuid, GainUuid, FrequencyUuid,
            RfPowerUuid, LfCutUuid, MuteUuid, RecordUuid, StandbyUuid, LtcUuid, IdentifyUuid, UserGroupUuid };

        public Guid Id;
        public string Name = string.Empty, Serial = string.Empty;
        public int Battery, Rssi = -90;
        public byte Region, Band;
        public int Frequency;
        public short Gain;
        public byte Pad;
        public int GainMin, GainMax;
        public bool GainEditable = true;
        public byte LfCut, RfPower = 1;
        public bool RfEnabled = true;
        public byte RecordState = 1;
        public bool RecordEditable = true, MuteEnabled = true, Muted, Standby;
        public byte FrameRate = 8;
        public bool LtcDisplayable;
        public byte Busy;
        public SimulatedUserGroup UserGroup = new SimulatedUserGroup();
        public bool AcceptsConnection = true;
        public bool OnAir = true;
        public int Flashes;
        internal SimulatedDevice Connection;

        static List<SimulatedUnit> all;

        public static IReadOnlyList<SimulatedUnit> All
        {
            get
            {
                if (all == null)
                    Load();
                return all;
            }
        }

        // Puts the units of the data file on the air, anew: A10TX_UNITS names the file, else a10tx-units.json beside the program.
        public static void Load(string path = null)
        {
            path = path ?? Environment.GetEnvironmentVariable("A10TX_UNITS") ?? Path.Combine(AppContext.BaseDirectory, "a10tx-units.json");
            all = JsonConvert.DeserializeObject<List<SimulatedUnit>>(File.ReadAllText(path));
        }

        public static SimulatedUnit Named(string name) => All.Single(u => u.Name == name);

        // Switched off: it stops advertising and drops its connection.
        public void TakeOffAir()
        {
            OnAir = false;
            Console.WriteLine("[ble] " + Name + " switched off");
            Connection?.Disconnect();
        }

        internal byte[] Advertisement()
        {
            var data = new byte[20];
            var name = Encoding.ASCII.GetBytes(Name);
            Array.Copy(name, data, Math.Min(name.Length, 14));
            data[18] = (byte)((RecordState == 2 || RecordState == 3 ? 1 : 0) | (RecordEditable ? 2 : 0) | (Standby ? 4 : 0) |
                (MuteEnabled ? 8 : 0) | (Muted ? 16 : 0));
            data[19] = (byte)Battery;
            return data;
        }

        internal byte[] Value(string uuid)
        {
            switch (uuid)
            {
                case SerialUuid: return Encoding.ASCII.GetBytes(Serial);
                case NameUuid: return Encoding.ASCII.GetBytes(Name);
                case BatteryUuid: return new[] { (byte)Battery };
                case GainUuid:
                    return BitConverter.GetBytes(Gain).Concat(new byte[] { Pad, 0 }).Concat(BitConverter.GetBytes(GainMin))
                        .Concat(BitConverter.GetBytes(GainMax)).Concat(new[] { Flag(GainEditable) }).ToArray();
                case FrequencyUuid: return new[] { (byte)Frequency, (byte)(Frequency >> 8), (byte)(Frequency >> 16), Region, Band };
                case RfPowerUuid: return new[] { RfPower, Flag(RfEnabled) };
                case LfCutUuid: return new[] { LfCut };
                case MuteUuid: return new[] { Flag(MuteEnabled), Flag(Muted) };
                case RecordUuid: return new[] { RecordState, Flag(RecordEditable) };
                case StandbyUuid: return new[] { (byte)(Standby ? 0xac : 0xab) };
                case LtcUuid:
                    return BitConverter.GetBytes((int)DateTime.Now.TimeOfDay.TotalMilliseconds).Concat(new[] { FrameRate, Flag(LtcDisplayable) }).ToArray();
                default: return new byte[1];
            }
        }

        static byte Flag(bool value) => (byte)(value ? 1 : 0);

        // Applies a write as a unit takes it; returns what the unit notifies back.
        internal IEnumerable<byte[]> Write(string uuid, byte[] data)
        {
            switch (uuid)
            {
                case NameUuid: Name = Encoding.ASCII.GetString(data).TrimEnd('\0'); break;
                case GainUuid: Gain = BitConverter.ToInt16(data, 0); Pad = data[2]; break;
                case FrequencyUuid: Frequency = data[0] | data[1] << 8 | data[2] << 16; break;
                case RfPowerUuid: RfPower = data[0]; break;
                case LfCutUuid: LfCut = data[0]; break;
                case MuteUuid: Muted = data[1] != 0; break;
                case RecordUuid:
                    if (data[0] == 1 || data[0] == 2)
                        RecordState = data[0];
                    break;
                case StandbyUuid:
                    bool woke = Standby && data[0] == 0xab;
                    Standby = data[0] == 0xac;
                    if (woke)
                        return new[] { Value(uuid), Value(uuid) };
                    break;
                case IdentifyUuid:
                    if (data[0] == 0xff)
                    {
                        Flashes++;
                        Console.WriteLine("[ble] " + Name + " flashes its LED");
                    }
                    return new[] { data };
                case UserGroupUuid:
                    return UserGroupRequest(data);
            }
            return new[] { Value(uuid) };
        }

        IEnumerable<byte[]> UserGroupRequest(byte[] data)
        {
            if (data.Length < 2 || data[0] != 0xA2)
                return new byte[0][];
            var group = UserGroup;
            switch (data[1])
            {
                case 0x06:
                    return new[] { new byte[] { 0xA4, 0x06, Busy } };
                case 0x03:
                    var name = new byte[12];
                    Encoding.ASCII.GetBytes(group.Name, 0, Math.Min(group.Name.Length, 12), name, 0);
                    return new[] { new byte[] { 0xA4, 0x03, (byte)group.Users.Length, (byte)group.ActiveUser }.Concat(name).ToArray() };
                case 0x04:
                case 0x05:
                    if (data.Length < 3 || data[2] < 1 || data[2] > group.Users.Length)
                        return new byte[0][];
                    if (data[1] == 0x05)
                        group.ActiveUser = data[2];
                    return new[] { new byte[] { 0xA4, data[1], data[2], 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes(group.Users[data[2] - 1])).ToArray() };
            }
            return new byte[0][];
        }
    }
}
