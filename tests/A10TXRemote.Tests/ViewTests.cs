/*
 * Acts as a user on the Xamarin.Forms pages of one App, built once by AppFixture and shared by
 * every test in ViewTests. The constructor runs before each test: it reloads the simulated units,
 * finds the first tab's navigation page and its units list, and calls Back so the list is on top,
 * refreshed and showing four units. Open selects a cell to connect and push the detail page, and
 * Tap, Toggle and Type wait for a control to be enabled before acting on it. Each check then waits
 * for the simulated unit and the page to agree.
 */
using System.Linq;
using A10TXRemote.Models;
using BluetoothLE.Platform;
using Xamarin.Forms;
using XFRenderers;
using Xunit;

namespace A10TXRemote.Tests
{
    // The app as the start shows it, shared by the view tests as by one user doing one thing after another.
    public class AppFixture
    {
        /// <summary>
        /// IClassFixture makes xUnit build this once for the class, so Forms.Init and
        /// LoadApplication run a single time and the same main page lasts across tests.
        /// </summary>
        public readonly App App = Ui.Run(() =>
        {
            Forms.Init();
            // The About tab shows only the first argument, "1.2.3".
            var app = new App("1.2.3", "45");
            Forms.LoadApplication(app);
            return app;
        });
    }

    // Tests that act as a user through the pages, against the simulated units of test-units.json.
    public class ViewTests : IClassFixture<AppFixture>
    {
        readonly TabbedPage tabs;
        readonly NavigationPage nav;
        readonly ListView list;

        public ViewTests(AppFixture fixture)
        {
            SimulatedUnit.Load();
            tabs = (TabbedPage)fixture.App.MainPage;
            nav = (NavigationPage)tabs.Children[0];
            list = nav.NavigationStack[0].FindByName<ListView>("ItemsListView");
            // Back pops a detail page a previous test may have left open, which also returns the
            // list to four enabled units before the test begins.
            Back();
        }

        static SimulatedUnit Sim(string name) => SimulatedUnit.Named(name);

        void Back()
        {
            Ui.Run(() => nav.PopAsync());
            Ui.Run(list.SendRefreshing);
            // The list is disabled while the app connects or identifies, so an enabled list with
            // four items means nothing is pending.
            Ui.WaitFor(() => list.TemplatedItems.Count == 4 && list.IsEnabled, "the list of units");
        }

        /// <summary>
        /// Single throws if no cell, or more than one, has the given name label, so names are
        /// matched exactly as shown, for example "ZuluRefusesI".
        /// </summary>
        Cell CellOf(string name) => Ui.Run(() => list.TemplatedItems.Single(c => Ui.Find<Label>(c, "Name").Text == name));

        TxUnitDetailPage Open(string name)
        {
            var unit = CellOf(name).BindingContext;
            // Setting SelectedItem is what starts the connection and the push of the detail page.
            Ui.Run(() => list.SelectedItem = unit);
            Ui.WaitFor(() => nav.CurrentPage is TxUnitDetailPage, "the detail page of " + name);
            return (TxUnitDetailPage)nav.CurrentPage;
        }

        static void Tap(Page page, string id)
        {
            var button = Ui.Find<Button>(page, id);
            // Waiting first matters because a click sent to a disabled button would make the check
            // fail later and less clearly.
            Ui.WaitFor(() => button.IsEnabled, id + " enabled");
            Ui.Run(button.SendClicked);
        }

        static void Toggle(Page page, string id, bool on)
        {
            var toggle = Ui.Find<Switch>(page, id);
            Ui.WaitFor(() => toggle.IsEnabled, id + " enabled");
            Ui.Run(() => toggle.IsToggled = on);
        }

        static void Type(Entry entry, string text)
        {
            Ui.WaitFor(() => entry.IsEnabled, "the field enabled");
            Ui.Run(() =>
            {
                entry.Text = text;
                // The value is written only on Completed, so setting Text alone would write
                // nothing to the unit.
                entry.SendCompleted();
            });
        }

        static string Text(Page page, string id) => Ui.Run(() => Ui.Find<Label>(page, id).Text);

        [Fact]
        public void StartShowsTheFindDevicesAndAboutTabs()
        {
            Assert.Equal(new[] { "A10-TX", "About" }, tabs.Children.Select(p => p.Title));
            Assert.Equal("Find Devices", nav.CurrentPage.Title);
            var about = ((NavigationPage)tabs.Children[1]).CurrentPage;
            Assert.Equal("A10-TX Remote 1.2.3", about.FindByName<Label>("Version").Text);
        }

        [Fact]
        public void FindDevicesListsTheUnitsByNameAndRefreshRescans()
        {
            var cells = Ui.Run(() => list.TemplatedItems.ToList());
            Assert.Equal(new[] { "Alpha", "Bravo", "Charlie", "ZuluRefusesI" }, cells.Select(c => Ui.Find<Label>(c, "Name").Text));
            // Alpha's advertised 0.85 is shown rounded to whole percent.
            Assert.Equal("Battery 85 %", Ui.Find<Label>(cells[0], "Battery").Text);
            Assert.Equal(new[] { "Recording: True", "Standby: True", "Muted: True" },
                new[] { "Recording", "Standby", "Muted" }.Select(id => Ui.Find<Label>(cells[3], id).Text));

            Ui.Log.Clear();
            Ui.Run(list.SendRefreshing);
            // A rescan builds new unit objects, so a changed binding context on the first cell
            // proves the list was refilled and not just kept.
            Ui.WaitFor(() => list.TemplatedItems.Count == 4 && list.TemplatedItems[0].BindingContext != cells[0].BindingContext, "a new scan");
            Assert.True(Ui.Log.Has("[ble] scanning"));
        }

        [Fact]
        public void IdentifyFlashesTheUnitAndEnablesTheListAgain()
        {
            var identify = Ui.Find<Button>(CellOf("Alpha"), "Identify");
            // The list is read in the same call as the click, showing it is disabled as soon as
            // identify starts.
            Assert.False(Ui.Run(() => { identify.SendClicked(); return list.IsEnabled; }));
            Ui.WaitFor(() => Sim("Alpha").Flashes == 1 && list.IsEnabled, "the LED flash and the list enabled");
            Assert.Single(nav.NavigationStack);
        }

        [Fact]
        public void SelectingAUnitConnectsAndShowsItsDetails()
        {
            var page = Open("Alpha");
            Ui.WaitFor(() => page.FindByName<Entry>("XamlFriendlyName").Text == "Alpha"
                && page.FindByName<DoneEntry>("XamlFriendlyFrequency").Text == "602.200", "name and frequency");

            Back();
            Ui.Run(() => list.SelectedItem = CellOf("ZuluRefusesI").BindingContext);
            // While the refused connection is pending the list stays disabled, and after the
            // failure it is enabled again without any page having been pushed.
            Assert.False(Ui.Run(() => list.IsEnabled));
            Ui.WaitFor(() => list.IsEnabled, "the list enabled after the refused connection", 8);
            Assert.Single(nav.NavigationStack);
        }

        [Fact]
        public void RenameWritesTheSanitisedNameCutTo12()
        {
            var alpha = Sim("Alpha");
            var name = Open("Alpha").FindByName<Entry>("XamlFriendlyName");
            // The text is first cut to 12 characters, giving "Lead Vocal-L", and then the space
            // and hyphen are removed, giving "LeadVocalL"; removing them first would give
            // "LeadVocalLef".
            Type(name, "Lead Vocal-Left!");
            Ui.WaitFor(() => alpha.Name == "LeadVocalL" && name.Text == "LeadVocalL", "the new name on the unit");
        }

        [Fact]
        public void FrequencyIsTypedOrPickedAndTextThatIsNoNumberWritesNothing()
        {
            var page = Open("Alpha");
            var frequency = page.FindByName<DoneEntry>("XamlFriendlyFrequency");
            Type(frequency, "606.510");
            // The typed 606.510 is stored as 606500, ten below the typed value, and is drawn red
            // as a fine-tuned frequency.
            Assert.Equal(606500, Sim("Alpha").Frequency);
            Ui.WaitFor(() => frequency.TextColor.Equals(Color.Red), "a fine-tuned frequency shown red");

            var channel = Ui.Find<Picker>(page, "Channel");
            Ui.WaitFor(() => channel.IsEnabled && channel.ItemsSource.Contains("37"), "channel 37 offered");
            Ui.Run(() => channel.SelectedIndex = channel.ItemsSource.IndexOf("37"));
            // Picking channel 37 writes 612200, and then sub-channel "02" moves it to 608600.
            Assert.Equal(612200, Sim("Alpha").Frequency);
            var subChannel = Ui.Find<Picker>(page, "SubChannel");
            Ui.WaitFor(() => subChannel.IsEnabled && subChannel.ItemsSource.Contains("02"), "sub-channel 2 offered");
            Ui.Run(() => subChannel.SelectedIndex = subChannel.ItemsSource.IndexOf("02"));
            Assert.Equal(608600, Sim("Alpha").Frequency);

            Type(frequency, "6o6");
            // Text that is not a number leaves the unit's frequency as it was and empties the
            // field.
            Assert.Equal(608600, Sim("Alpha").Frequency);
            Assert.Equal(string.Empty, frequency.Text);
        }

        [Fact]
        public void GainStepsAndThePadAddsTwentyDb()
        {
            var page = Open("Alpha");
            Ui.WaitFor(() => Text(page, "Gain") == "Gain 20 dB", "the gain");
            Tap(page, "GainUp");
            Ui.WaitFor(() => Sim("Alpha").Gain == 21 && Text(page, "Gain") == "Gain 21 dB", "gain up");
            Tap(page, "GainDown");
            Ui.WaitFor(() => Sim("Alpha").Gain == 20, "gain down");
            // The switch is named PadOff, so turning it off puts the pad on: the unit's pad
            // becomes 3 and the shown gain rises from 20 to 40 dB.
            Toggle(page, "PadOff", false);
            Ui.WaitFor(() => Sim("Alpha").Pad == 3 && Text(page, "Gain") == "Gain 40 dB", "the pad on");
        }

        [Fact]
        public void LfCutStepsUpFromOff()
        {
            var page = Open("Alpha");
            // Stepping down first means the step up ends on step 1, shown as "LF cut 40 Hz".
            Tap(page, "LfCutDown");
            Tap(page, "LfCutUp");
            Ui.WaitFor(() => Sim("Alpha").LfCut == 1 && Text(page, "LfCut") == "LF cut 40 Hz", "40 Hz");
        }

        [Fact]
        public void RfPowerStepsUp()
        {
            var page = Open("Alpha");
            Tap(page, "RfPowerUp");
            // One step up sets RfPower to 2, which the page shows as "Med".
            Ui.WaitFor(() => Sim("Alpha").RfPower == 2 && Text(page, "RfPower") == "RF power Med", "medium power");
        }

        [Fact]
        public void RecordStartsAndWithoutAnSdCardAnAlertTurnsTheSwitchBackOff()
        {
            Toggle(Open("Alpha"), "Record", true);
            Ui.WaitFor(() => Sim("Alpha").RecordState == 2, "recording started");

            Back();
            // The switch is looked up before the log is cleared; the toggle below goes through
            // nav.CurrentPage, which is that same Charlie page.
            var record = Ui.Find<Switch>(Open("Charlie"), "Record");
            Ui.Log.Clear();
            Toggle(nav.CurrentPage, "Record", true);
            // Charlie has no SD card, so the alert is logged, the switch flips back off and the
            // unit's record state stays 0.
            Ui.WaitFor(() => Ui.Log.Has("[alert] Error: No SD Card detected [OK]") && !record.IsToggled, "the alert and the switch off");
            Assert.Equal(0, Sim("Charlie").RecordState);
        }

        [Fact]
        public void MuteIsWritten()
        {
            Toggle(Open("Alpha"), "Mute", true);
            Ui.WaitFor(() => Sim("Alpha").Muted, "muted");
        }

        [Fact]
        public void StandbyDisablesTheOtherControlsUntilAwake()
        {
            var page = Open("Alpha");
            var gainUp = Ui.Find<Button>(page, "GainUp");
            Ui.WaitFor(() => gainUp.IsEnabled, "the controls enabled");
            Ui.Run(() => Ui.Find<Switch>(page, "Standby").IsToggled = true);
            // While in standby both the gain button and the Record switch are disabled, and waking
            // the unit enables gain again.
            Ui.WaitFor(() => Sim("Alpha").Standby && !gainUp.IsEnabled && !Ui.Find<Switch>(page, "Record").IsEnabled, "the controls disabled");
            Ui.Run(() => Ui.Find<Switch>(page, "Standby").IsToggled = false);
            Ui.WaitFor(() => !Sim("Alpha").Standby && gainUp.IsEnabled, "the controls enabled again");
        }

        [Fact]
        public void StatusShowsSerialBatterySignalTimecodeAndBusy()
        {
            var page = Open("Charlie");
            Ui.WaitFor(() => Text(page, "Serial") == "Serial A10TX00003" && Text(page, "Battery") == "Battery 40 %", "serial and battery");
            Ui.WaitFor(() => Text(page, "Signal") == "Signal 37 %", "the signal");
            Ui.WaitFor(() => Ui.Find<Label>(page, "Busy").IsVisible && Text(page, "Busy") == "TX is Jamming", "jamming");
            Ui.WaitFor(() => Ui.Find<Label>(page, "Timecode").IsVisible, "the timecode");
            var first = Text(page, "Timecode");
            // Charlie's timecode uses a semicolon before the frames, unlike the colon in Alpha's
            // timecode in UnitConnectionTests.
            Assert.Matches(@"^\d\d:\d\d:\d\d;\d\d$", first);
            Ui.WaitFor(() => Text(page, "Timecode") != first, "the timecode running");
        }

        [Fact]
        public void UserGroupStepsUsersHidesTheFrequencyAndLocksTheName()
        {
            var page = Open("Bravo");
            Ui.WaitFor(() => Text(page, "User") == "Ben" && Ui.Find<StackLayout>(page, "UserGroup").IsVisible, "the active user");
            // With a user group active the frequency section is hidden and the name field is
            // disabled.
            Assert.False(Ui.Find<StackLayout>(page, "Frequency").IsVisible);
            Assert.False(page.FindByName<Entry>("XamlFriendlyName").IsEnabled);
            Tap(page, "NextUser");
            Ui.WaitFor(() => Text(page, "User") == "Cal", "the next user");
            Tap(page, "PrevUser");
            // Going back to Ben leaves the simulated unit's active user at 2, since it counts
            // users from 1.
            Ui.WaitFor(() => Text(page, "User") == "Ben" && Sim("Bravo").UserGroup.ActiveUser == 2, "the previous user");
        }

        [Fact]
        public void LeavingDisconnectsAndAUnitGoingOffTheAirClosesItsPage()
        {
            Open("Alpha");
            Ui.Log.Clear();
            Ui.Run(() => nav.PopAsync());
            // Popping the detail page must both disconnect from Alpha and start a new scan.
            Ui.WaitFor(() => Ui.Log.Has("[ble] disconnected from Alpha") && Ui.Log.Has("[ble] scanning"), "disconnect and rescan");

            Ui.WaitFor(() => list.TemplatedItems.Count == 4, "the list again");
            Open("Bravo");
            Sim("Bravo").TakeOffAir();
            // Bravo leaving the air closes its detail page, leaving only the list on the
            // navigation stack.
            Ui.WaitFor(() => nav.NavigationStack.Count == 1, "the detail page closed");
        }

        [Fact]
        public void PreviewOpensTheDetailPageOfAnEmptyUnit()
        {
            // The list page's single toolbar item opens a detail page that has no connected unit
            // behind it.
            Ui.Run(() => nav.NavigationStack[0].ToolbarItems.Single().Activate());
            Ui.WaitFor(() => nav.CurrentPage is TxUnitDetailPage, "the preview");
            var page = nav.CurrentPage;
            Assert.Equal((string.Empty, "000.000"), Ui.Run(() =>
                (page.FindByName<Entry>("XamlFriendlyName").Text, page.FindByName<DoneEntry>("XamlFriendlyFrequency").Text)));

            // A detail page built from a new view model shows the same zero frequency, "000.000".
            var noUnit = Ui.Run(() => new TxUnitDetailPage(new ViewModels.TxUnitDetailViewModel()));
            Assert.Equal("000.000", noUnit.FindByName<DoneEntry>("XamlFriendlyFrequency").Text);
        }
    }
}
