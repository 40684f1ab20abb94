/*
 * Drives UnitConnection directly, without pages, to check how advertised units become TxUnit
 * objects and what connecting, failing and leaving the air do to them. The constructor reloads the
 * simulated units, builds a connection, starts a scan and blocks until four units are listed, so
 * each test starts from a fresh list. Unit waits for a listed unit by its Bluetooth name, and
 * Connect builds on it by waiting for the success callback. Tests that connect end with
 * DisconnectUnit.
 */
using System.Linq;
using System.Threading;
using A10TXRemote.Models;
using BluetoothLE.Core;
using BluetoothLE.Platform;
using Xunit;

namespace A10TXRemote.Tests
{
    // Below the pages: UnitConnection and TxUnit as the app joins them, against the simulated units of test-units.json.
    public class UnitConnectionTests
    {
        readonly UnitConnection connection;

        public UnitConnectionTests()
        {
            SimulatedUnit.Load();
            connection = Ui.Run(() => new UnitConnection());
            Ui.Run(connection.Scan);
            Ui.WaitFor(() => connection.AvailableUnits.Count == 4, "the four units");
        }

        TxUnit Unit(string name)
        {
            TxUnit found = null;
            // The assignment inside the condition keeps the match in the captured local, so the
            // value that satisfied the wait is the one returned.
            Ui.WaitFor(() => (found = connection.AvailableUnits.FirstOrDefault(u => u.BluetoothName == name)) != null, name + " in the list");
            return found;
        }

        TxUnit Connect(string name)
        {
            var unit = Unit(name);
            bool connected = false;
            // Only the success callback is given; a refused connection would leave the flag false
            // and the wait would fail.
            Ui.Run(() => connection.ConnectToUnit(unit, () => connected = true, null));
            Ui.WaitFor(() => connected, "connected to " + name);
            return unit;
        }

        [Fact]
        public void AdvertisementGivesNamePreviewFlagsAndBattery()
        {
            var names = Ui.Run(() => connection.AvailableUnits.Select(u => u.UnitNameLabel).ToArray());
            // The label is cut to 12 characters, so the unit whose Bluetooth name is
            // "ZuluRefusesIt" shows "ZuluRefusesI"; lookups through Unit still use the full name.
            Assert.Equal(new[] { "Alpha", "Bravo", "Charlie", "ZuluRefusesI" }, names);

            var alpha = Unit("Alpha");
            // Alpha advertises a battery of 0.85, which the list page shows as "Battery 85 %".
            Assert.Equal((false, true, false, true, false, 0.85f),
                (alpha.Recording, alpha.RecordStatusEditable, alpha.StandbyState, alpha.MuteButtonEnabled, alpha.MuteState, alpha.BatteryLevel));
            var zulu = Unit("ZuluRefusesIt");
            Assert.Equal((true, false, true, false, true, 0.1f),
                (zulu.Recording, zulu.RecordStatusEditable, zulu.StandbyState, zulu.MuteButtonEnabled, zulu.MuteState, zulu.BatteryLevel));
        }

        [Fact]
        public void UnitsNotHeardFor5SecondsLeaveTheListButTheConnectedOneIsNotDisposed()
        {
            var bravo = Unit("Bravo");
            // Bravo is fetched before connecting so the test keeps a reference to it after the
            // list drops it.
            var alpha = Connect("Alpha");
            SimulatedUnit.Named("Charlie").TakeOffAir();
            Ui.WaitFor(() => !connection.AvailableUnits.Any(u => u.BluetoothName == "Charlie"), "Charlie purged", 8);
            // Alpha is dropped from the list even though it is connected, since connecting stopped
            // the scan and no more advertisements arrive from it; both waits pass 8, more than the
            // five seconds in the test name.
            Ui.WaitFor(() => !connection.AvailableUnits.Contains(alpha), "Alpha purged, as the scan stopped", 8);

            int alphaTicks = 0, bravoTicks = 0;
            alpha.PropertyChanged += (s, e) => alphaTicks += e.PropertyName == "LTCTimecode" ? 1 : 0;
            bravo.PropertyChanged += (s, e) => bravoTicks += e.PropertyName == "LTCTimecode" ? 1 : 0;
            // Over 600 ms the connected unit must raise more than three timecode changes while the
            // purged Bravo raises none.
            Thread.Sleep(600);
            Assert.True(alphaTicks > 3, "the connected unit's timers still run");
            Assert.True(bravoTicks == 0, "a purged unit's timers are disposed");
            Assert.Equal(DeviceState.Connected, alpha.BtDevice.State);
            Ui.Run(connection.DisconnectUnit);
        }

        [Fact]
        public void ARefusedConnectionCallsOnFailedAndRescans()
        {
            var zulu = Unit("ZuluRefusesIt");
            bool failed = false;
            Ui.Run(() => connection.ConnectToUnit(zulu, null, () => failed = true));
            Ui.WaitFor(() => failed, "onFailed", 8);
            // A fresh scan lists four new objects, so the refused unit's old instance is no longer
            // among them.
            Ui.WaitFor(() => connection.AvailableUnits.Count == 4 && !connection.AvailableUnits.Contains(zulu), "a new scan's units");
        }

        [Fact]
        public void UserGroupIsReadOnConnectingAndStepsWithinItsUsers()
        {
            var bravo = Connect("Bravo");
            Ui.WaitFor(() => bravo.CurrentUGUser == "Ben" && bravo.UserGroupIsActive, "the active user");
            Assert.Equal(TxBusyStatus.NotBusy, bravo.TxBusyStatus);

            // The users are Ann, Ben and Cal. Starting from Ben, two steps forward stop at Cal and
            // three steps back stop at Ann, so stepping past either end leaves the user unchanged.
            foreach (var (step, user) in new (bool next, string user)[] { (true, "Cal"), (true, "Cal"), (false, "Ben"), (false, "Ann"), (false, "Ann") })
            {
                Ui.Run(step ? (System.Action)bravo.SetNextUserGroupUser : bravo.SetPrevUserGroupUser);
                // Waiting for CanRequestUserGroup as well keeps the next step from being sent
                // while a request is still in progress.
                Ui.WaitFor(() => bravo.CurrentUGUser == user && bravo.CanRequestUserGroup, user);
            }
            // The simulated unit counts users from 1, so Ann, the first, is 1; the view test
            // expects Ben as 2.
            Assert.Equal(1, SimulatedUnit.Named("Bravo").UserGroup.ActiveUser);
            Ui.Run(connection.DisconnectUnit);

            var charlie = Connect("Charlie");
            Ui.WaitFor(() => charlie.TxBusyStatus == TxBusyStatus.BusyJamming, "jamming");
            Assert.False(charlie.UserGroupIsActive);
            Ui.Run(connection.DisconnectUnit);
        }

        [Fact]
        public void LtcUpdatesMakeTheTimecodeRunAndFrameRateOffReadsDashes()
        {
            var alpha = Connect("Alpha");
            Ui.WaitFor(() => alpha.LTCTimecodeFresh, "an LTC update");
            var first = alpha.LTCTimecode;
            // Alpha's timecode has the form hh:mm:ss:ff, and after 1.1 seconds it must differ from
            // the first reading.
            Assert.Matches(@"^\d\d:\d\d:\d\d:\d\d$", first);
            Thread.Sleep(1100);
            Assert.NotEqual(first, alpha.LTCTimecode);
            Ui.Run(connection.DisconnectUnit);

            var bravo = Connect("Bravo");
            Ui.WaitFor(() => bravo.LTCTimecodeFresh, "an LTC update with frame rate Off");
            // Bravo's frame rate is Off, so even a fresh LTC update shows dashes.
            Assert.Equal("--:--:--:--", bravo.LTCTimecode);
            Ui.Run(connection.DisconnectUnit);
        }
    }
}
