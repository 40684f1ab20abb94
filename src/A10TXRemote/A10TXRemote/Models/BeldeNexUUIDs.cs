/*
 * Holds the Bluetooth LE service and characteristic UUID strings used to find the transmitter's
 * services and to read or write its settings.
 */
namespace A10TXRemote.Models
{
    public class BeldeNexUUIDs
    {
        /// <summary>
        /// Ids in the form 0000xxxx-0000-1000-8000-00805f9b34fb are 16-bit Bluetooth SIG ids
        /// expanded onto the standard Bluetooth base UUID.
        /// </summary>
        public const string DeviceInformationService = "0000180a-0000-1000-8000-00805f9b34fb";
        /// <summary>
        /// Same id as above in its short 16-bit form, kept as a separate string.
        /// </summary>
        public const string DeviceInformationServiceIOS = "180a";

        public const string SerialNumber = "00002a25-0000-1000-8000-00805f9b34fb";
        public const string FirmwareRev = "00002a26-0000-1000-8000-00805f9b34fb";
        public const string Manufacturer = "00002a29-0000-1000-8000-00805f9b34fb";
        public const string AdvertisementData = "00006666-0000-1000-8000-00805f9b34fb";

        /// <summary>
        /// This service and the characteristics that share its da13xxxx-85ce-022f-75bf-f2bc0cae7f36
        /// suffix use custom 128-bit ids. The other characteristics in this group use the Bluetooth
        /// base UUID.
        /// </summary>
        public const string BeldeNexService = "da13f567-85ce-022f-75bf-f2bc0cae7f36";
        public const string Gain = "da13af36-85ce-022f-75bf-f2bc0cae7f36";
        public const string RecordStatus = "da13af39-85ce-022f-75bf-f2bc0cae7f36";
        public const string Frequency = "da13af35-85ce-022f-75bf-f2bc0cae7f36";
        public const string RfPower = "da13af3c-85ce-022f-75bf-f2bc0cae7f36";
        public const string LTCTimecode = "da13af3b-85ce-022f-75bf-f2bc0cae7f36";
        public const string BatteryLevel = "00002a19-0000-1000-8000-00805f9b34fb";
        public const string StandbyState = "0000af34-0000-1000-8000-00805f9b34fb";
        public const string LfCut = "0000af38-0000-1000-8000-00805f9b34fb";
        public const string TimeAndDate = "00002a08-0000-1000-8000-00805f9b34fb";
        public const string FriendlyLabel = "00002a24-0000-1000-8000-00805f9b34fb";
        public const string IdentifyDevice = "da132a06-85ce-022f-75bf-f2bc0cae7f36";
        public const string UserGroups = "0000af36-0000-1000-8000-00805f9b34fb";
        public const string MuteState = "da13af3d-85ce-022f-75bf-f2bc0cae7f36";
    }
}
