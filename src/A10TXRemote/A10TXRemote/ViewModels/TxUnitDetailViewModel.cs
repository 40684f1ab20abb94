/*
 * Binds one TxUnit to a detail view. It turns the unit's region, band and kHz into channel and
 * subchannel picker lists, works out a pad-adjusted gain, and exposes Valid flags that gate each
 * setting. The constructor hooks twelve handlers to Unit.PropertyChanged. Each handler filters by
 * property name and then either rebuilds picker state on the main thread or raises a change
 * notification for a computed property. User edits go back through the ChannelIndex,
 * SubChannelIndex and PadOff setters and the step commands, which write to Unit; Unit's own change
 * events then refresh the derived values here.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using A10TXRemote.Models;
using Xamarin.Forms;

namespace A10TXRemote.ViewModels
{
    public class TxUnitDetailViewModel : BindableObject
    {
        /// <summary>
        /// Both indices start at -1, meaning nothing is selected. The setters below use -1 to skip
        /// writing a frequency until both pickers have a selection.
        /// </summary>
        public static readonly BindableProperty ChannelIndexProperty = BindableProperty.Create(
            "ChannelIndex", typeof(int), typeof(int), -1, BindingMode.TwoWay);
        public static readonly BindableProperty SubChannelIndexProperty = BindableProperty.Create(
            "SubChannelIndex", typeof(int), typeof(int), -1, BindingMode.TwoWay);
        public static readonly BindableProperty FineTunedProperty = BindableProperty.Create(
            "FineTuned", typeof(bool), typeof(bool), false, BindingMode.TwoWay);
        public static readonly BindableProperty PadAdjustedGainProperty = BindableProperty.Create(
            "PadAdjustedGain", typeof(int), typeof(int), default(int), BindingMode.TwoWay);
        public static readonly BindableProperty PadOffProperty = BindableProperty.Create(
            "PadOff", typeof(bool), typeof(bool), false, BindingMode.TwoWay);
        public static readonly BindableProperty PadVisibleProperty = BindableProperty.Create(
            "PadVisible", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        /// <summary>
        /// For GainValid, the other Valid properties, CanEditFriendyName and IsFrequencyVisible,
        /// these bindable properties are only used for their PropertyName in OnPropertyChanged. The
        /// CLR getters compute the value from Unit and never read GetValue.
        /// </summary>
        public static readonly BindableProperty GainValidProperty = BindableProperty.Create(
            "GainValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty RecordStatusValidProperty = BindableProperty.Create(
            "RecordStatusValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty MuteStateValidProperty = BindableProperty.Create(
            "MuteStateValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty LfCutValidProperty = BindableProperty.Create(
            "LfCutValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty FrequencyValidProperty = BindableProperty.Create(
            "FrequencyValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty RfPowerValidProperty = BindableProperty.Create(
            "RfPowerValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty UserGroupValidProperty = BindableProperty.Create(
            "UserGroupValid", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty CanEditFriendyNameProperty = BindableProperty.Create(
            "CanEditFriendyName", typeof(bool), typeof(bool), default(bool), BindingMode.TwoWay);
        public static readonly BindableProperty IsFrequencyVisibleProperty = BindableProperty.Create(
            "IsFrequencyVisible", typeof(bool), typeof(bool), true, BindingMode.TwoWay);
        /// <summary>
        /// TxIsBusy and BusyDescription are stored values that only updateBusyStatus writes.
        /// Several Valid getters read TxIsBusy.
        /// </summary>
        public static readonly BindableProperty TxIsBusyProperty = BindableProperty.Create(
            "TxIsBusy", typeof(bool), typeof(bool), false, BindingMode.TwoWay);
        public static readonly BindableProperty BusyDescriptionProperty = BindableProperty.Create(
            "BusyDescription", typeof(string), typeof(string), string.Empty, BindingMode.TwoWay);

        public TxUnit Unit { get; set; }
        public ObservableCollection<string> Channels { get; set; }
        public ObservableCollection<string> SubChannels { get; set; }
        public ICommand GainUpClickedCommand { get; }
        public ICommand GainDownClickedCommand { get; }
        public ICommand LfCutUpClickedCommand { get; }
        public ICommand LfCutDownClickedCommand { get; }
        public ICommand RfPowerUpClickedCommand { get; }
        public ICommand RfPowerDownClickedCommand { get; }
        public ICommand UserGroupUserDownClickedCommand { get; }
        public ICommand UserGroupUserUpClickedCommand { get; }

        /// <summary>
        /// Two-digit zero padding for picker entries, so 3 becomes "03". The same format is used
        /// when the current channel is looked up with IndexOf. If the two formats differed, the
        /// lookup would return -1.
        /// </summary>
        private string chSubChFormatStr = "00";

        /// <summary>
        /// When item is null, a fresh TxUnit is used and the pickers stay empty until its region,
        /// band and kHz are all set.
        /// </summary>
        public TxUnitDetailViewModel(TxUnit item = null)
        {
            Unit = item ?? new TxUnit();

            // The handlers are attached before Channels and SubChannels are created.
            // updateFrequencyPickers touches those collections only inside a main-thread callback,
            // which runs after this call has queued it.
            Unit.PropertyChanged += updateFrequencyPickers;
            Unit.PropertyChanged += updateAdjustedGain;
            Unit.PropertyChanged += updateGainValid;
            Unit.PropertyChanged += updateRecordValid;
            Unit.PropertyChanged += updateLfCutValid;
            Unit.PropertyChanged += updateFrequencyValid;
            Unit.PropertyChanged += updateRfPowerValid;
            Unit.PropertyChanged += updateUserGroupValid;
            Unit.PropertyChanged += updateCanEditFriendlyName;
            Unit.PropertyChanged += updateIsFrequencyVisible;
            Unit.PropertyChanged += updateBusyStatus;
            Unit.PropertyChanged += updateMuteValid;

            // Each command steps a value on Unit by one. Any limit on the result is left to
            // TxUnit. The PropertyChanged event that follows drives the derived properties here.
            GainUpClickedCommand = new Command(() => { Unit.Gain += 1; });
            GainDownClickedCommand = new Command(() => { Unit.Gain -= 1; });
            LfCutUpClickedCommand = new Command(() => { Unit.LfCut++; });
            LfCutDownClickedCommand = new Command(() => { Unit.LfCut--; });
            RfPowerUpClickedCommand = new Command(() => { Unit.RfPower++; });
            RfPowerDownClickedCommand = new Command(() => { Unit.RfPower--; });
            UserGroupUserDownClickedCommand = new Command(() => { Unit.SetPrevUserGroupUser(); });
            UserGroupUserUpClickedCommand = new Command(() => { Unit.SetNextUserGroupUser(); });

            Channels = new ObservableCollection<string>();
            SubChannels = new ObservableCollection<string>();

            // Populate Lists/Pickers correctly for Edit
            if (item != null)
                updateFrequencyPickers(item, new System.ComponentModel.PropertyChangedEventArgs(TxUnit.FrequencyKHzProperty.PropertyName));
        }

        public int ChannelIndex
        {
            get { return (int)GetValue(ChannelIndexProperty); }
            // Maps the chosen list entry back to a frequency. The string is parsed to a channel
            // number, combined with the current subchannel through the unit's region, and written
            // to Unit.FrequencyKHz. That write fires updateFrequencyPickers, which rebuilds both
            // lists.
            set
            {
                // Ignores the same index coming back, for example through the two-way binding
                // after updateFrequencyPickers has already set it, so an unchanged selection
                // writes no frequency.
                if (value == ChannelIndex) return;
                SetValue(ChannelIndexProperty, value);

                // Checked after SetValue so the new index is stored even while the other picker
                // has no selection. No frequency is derived from a half-made choice.
                if (ChannelIndex == -1 || SubChannelIndex == -1) return;

                FrequencyAggregate agg = Region.RegionsByCode[Unit.FrequencyRegion].AggregateFromChannelSubChannel(
                    int.Parse(Channels[ChannelIndex]), int.Parse(SubChannels[SubChannelIndex]));
                Unit.FrequencyKHz = agg.KHz;
            }
        }

        public int SubChannelIndex
        {
            get { return (int)GetValue(SubChannelIndexProperty); }
            // Same path as ChannelIndex, with the subchannel as the changed half. A subchannel of
            // 2 under channel "03", for instance, is parsed to 3 and 2 and turned into kHz by the
            // region.
            set
            {
                if (value == SubChannelIndex) return;
                SetValue(SubChannelIndexProperty, value);

                if (ChannelIndex == -1 || SubChannelIndex == -1) return;

                FrequencyAggregate agg = Region.RegionsByCode[Unit.FrequencyRegion].AggregateFromChannelSubChannel(
                    int.Parse(Channels[ChannelIndex]), int.Parse(SubChannels[SubChannelIndex]));
                Unit.FrequencyKHz = agg.KHz;
            }
        }

        /// <summary>
        /// Set only from the frequency aggregate in updateFrequencyPickers. The setter is private,
        /// so the view can only show it.
        /// </summary>
        public bool FineTuned
        {
            get { return (bool)GetValue(FineTunedProperty); }
            private set { SetValue(FineTunedProperty, value); }
        }

        /// <summary>
        /// Displayed gain. It is Unit.Gain plus 20 when the pad is enabled and on;
        /// updateAdjustedGain recomputes it.
        /// </summary>
        public int PadAdjustedGain
        {
            get { return (int)GetValue(PadAdjustedGainProperty); }
            set { SetValue(PadAdjustedGainProperty, value); }
        }

        public bool PadOff
        {
            get { return (bool)GetValue(PadOffProperty); }
            // Turns the switch into an EPad value. The value starts from EPad.Nada, adds Enabled
            // if the unit already reports the pad enabled, and adds On unless the pad is now off.
            // Example: an enabled pad switched off writes just Enabled. The Pad change then
            // reaches updateAdjustedGain, which drops the 20 dB.
            set
            {
                // Stops a write to Unit.Pad when the value is unchanged.
                if (value == PadOff) return;
                SetValue(PadOffProperty, value);
                
                EPad newPadValue = EPad.Nada;
                if (PadVisible) newPadValue |= EPad.Enabled;
                if (!PadOff) newPadValue |= EPad.On;
                Unit.Pad = newPadValue;
            }
        }

        /// <summary>
        /// Read straight from Unit.Pad. Its change notice is raised by hand in updateAdjustedGain.
        /// </summary>
        public bool PadVisible
        {
            get { return Unit.Pad.HasFlag(EPad.Enabled); }
        }

        /// <summary>
        /// Gain can be edited only while its reading is fresh, the TX is not busy, and the unit is
        /// known to be out of standby. An unknown standby state blocks editing as well.
        /// </summary>
        public bool GainValid
        {
            get
            {
                return
                    Unit.GainFresh == true &&
                    TxIsBusy != true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        /// <summary>
        /// No TxIsBusy check here or in MuteStateValid, so record and mute state stay usable while
        /// the TX is busy.
        /// </summary>
        public bool RecordStatusValid
        {
            get
            {
                return
                    Unit.RecordStatusFresh == true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        public bool MuteStateValid
        {
            get
            {
                return
                    Unit.MuteStateFresh == true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        public bool LfCutValid
        {
            get
            {
                return
                    Unit.LfCutFresh == true &&
                    TxIsBusy != true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        /// <summary>
        /// The strictest gate. Besides freshness, busy and standby, the unit must not be recording,
        /// and RecordStatusFresh must not be false. updateFrequencyValid listens to all five Unit
        /// properties this reads.
        /// </summary>
        public bool FrequencyValid
        {
            get
            {
                return
                    Unit.FrequencyFresh == true &&
                    TxIsBusy != true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true &&
                    Unit.Recording == false &&
                    Unit.RecordStatusFresh != false;
            }
        }

        public bool RfPowerValid
        {
            get
            {
                return
                    Unit.RfPowerFresh == true &&
                    TxIsBusy != true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        /// <summary>
        /// Depends on CanRequestUserGroup rather than a freshness flag. updateUserGroupValid
        /// watches it together with the standby properties.
        /// </summary>
        public bool UserGroupValid
        {
            get
            {
                return
                    Unit.CanRequestUserGroup == true &&
                    TxIsBusy != true &&
                    Unit.StandbyState == false &&
                    Unit.StandbyStateFresh == true;
            }
        }

        /// <summary>
        /// The name label is editable only while it is fresh and no user group is active.
        /// </summary>
        public bool CanEditFriendyName
        {
            get { return Unit.UnitNameLabelFresh == true && Unit.UserGroupIsActive == false; }
        }

        /// <summary>
        /// Frequency is hidden whenever a user group is active.
        /// </summary>
        public bool IsFrequencyVisible
        {
            get { return !Unit.UserGroupIsActive; }
        }

        public bool TxIsBusy
        {
            get { return (bool)GetValue(TxIsBusyProperty); }
            private set { SetValue(TxIsBusyProperty, value); }
        }

        public string BusyDescription
        {
            get { return (string)GetValue(BusyDescriptionProperty); }
            private set { SetValue(BusyDescriptionProperty, value); }
        }

        /// <summary>
        /// Rebuilds the channel and subchannel lists whenever region, band or kHz changes, then
        /// selects the entries for the current frequency.
        /// </summary>
        private void updateFrequencyPickers(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TxUnit updated = sender as TxUnit;
            if (e.PropertyName == TxUnit.FrequencyRegionProperty.PropertyName ||
                e.PropertyName == TxUnit.FrequencyBandProperty.PropertyName ||
                e.PropertyName == TxUnit.FrequencyKHzProperty.PropertyName)
            {
                // Runs on the main thread because it changes collections and bindable values that
                // the view is bound to, whichever thread raised the event.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // While any of region, band or kHz still holds its default value, the whole
                    // rebuild is skipped and the old lists are left as they are.
                    if (updated.FrequencyRegion == (ERegionCodes)TxUnit.FrequencyRegionProperty.DefaultValue ||
                    updated.FrequencyBand == (EFrequencyBand)TxUnit.FrequencyBandProperty.DefaultValue ||
                    updated.FrequencyKHz == (int)TxUnit.FrequencyKHzProperty.DefaultValue)
                        return;

                    Region region = Region.RegionsByCode[updated.FrequencyRegion];
                    FrequencyBand band = FrequencyBand.BandsByCode[updated.FrequencyBand];
                    FrequencyAggregate agg = region.AggregateFromKHz(updated.FrequencyKHz);

                    // The band edges are converted to channels through the region. Example: if
                    // MinFreq falls in channel 3, subchannel 5 and MaxFreq in channel 7,
                    // subchannel 2, the channel list is "03" to "07".
                    int aggMinChannel = region.AggregateFromKHz(band.MinFreq).Channel;
                    int aggMaxChannel = region.AggregateFromKHz(band.MaxFreq).Channel;

                    Channels.Clear();
                    for (int iCh = aggMinChannel; iCh <= aggMaxChannel; iCh++)
                        Channels.Add(iCh.ToString(chSubChFormatStr));

                    // Subchannels usually run from 1 to SubChannelsPerChannel. In the example,
                    // channel 3 would list from 5 up, and channel 7 would list only 1 and 2, so
                    // frequencies outside the band cannot be picked.
                    int subChMin = 1;
                    int subChMax = region.SubChannelsPerChannel;
                    if (agg.Channel == aggMinChannel) subChMin = region.AggregateFromKHz(band.MinFreq).SubChannel;
                    else if (agg.Channel == aggMaxChannel) subChMax = region.AggregateFromKHz(band.MaxFreq).SubChannel;
                    SubChannels.Clear();
                    for (int iSubCh = subChMin; iSubCh <= subChMax; iSubCh++)
                        SubChannels.Add(iSubCh.ToString(chSubChFormatStr));
                    // SetValue is used here and not the CLR setters, so choosing the current
                    // frequency's entries does not write a kHz value back to Unit. If the value is
                    // not in a list, IndexOf returns -1 and the pickers show no selection.
                    SetValue(ChannelIndexProperty, Channels.IndexOf(agg.Channel.ToString(chSubChFormatStr)));
                    SetValue(SubChannelIndexProperty, SubChannels.IndexOf(agg.SubChannel.ToString(chSubChFormatStr)));

                    SetValue(FineTunedProperty, agg.FineTuned);
                });
            }
        }

        /// <summary>
        /// Keeps PadVisible, PadOff and PadAdjustedGain in step with the unit's Gain and Pad.
        /// </summary>
        private void updateAdjustedGain(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            TxUnit updated = sender as TxUnit;
            if (e.PropertyName == TxUnit.GainProperty.PropertyName ||
                e.PropertyName == TxUnit.PadProperty.PropertyName)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // PadVisible has no stored value, so its change is announced by hand before it
                    // is read below.
                    OnPropertyChanged(PadVisibleProperty.PropertyName);
                    // Written with SetValue to avoid the PadOff setter, which would write Unit.Pad
                    // again.
                    SetValue(PadOffProperty, !updated.Pad.HasFlag(EPad.On));
                    int padDb = 0;
                    // Example: Gain 30 with Pad set to Enabled and On gives 50. With only Enabled
                    // set, PadOff is true and the result is 30.
                    if (PadVisible && !PadOff) padDb = 20;
                    PadAdjustedGain = updated.Gain + padDb;
                });
            }
        }

        /// <summary>
        /// This handler and the next six do the same job: when any Unit property that a computed
        /// getter reads changes, they raise a change notice for that getter. When a getter's
        /// conditions change, its list of names must change with it.
        /// </summary>
        private void updateGainValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.GainFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(GainValidProperty.PropertyName);
        }

        private void updateRecordValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.RecordStatusFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(RecordStatusValidProperty.PropertyName);
        }
        private void updateMuteValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.MuteStateFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(MuteStateValidProperty.PropertyName);
        }
        private void updateLfCutValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.LfCutFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(LfCutValidProperty.PropertyName);
        }

        private void updateFrequencyValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.FrequencyFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.RecordingProperty.PropertyName ||
                e.PropertyName == TxUnit.RecordStatusFreshProperty.PropertyName)
                OnPropertyChanged(FrequencyValidProperty.PropertyName);
        }

        private void updateRfPowerValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.RfPowerFreshProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(RfPowerValidProperty.PropertyName);
        }

        private void updateUserGroupValid(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.CanRequestUserGroupProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateProperty.PropertyName ||
                e.PropertyName == TxUnit.StandbyStateFreshProperty.PropertyName)
                OnPropertyChanged(UserGroupValidProperty.PropertyName);
        }

        private void updateCanEditFriendlyName(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.UserGroupIsActiveProperty.PropertyName ||
                e.PropertyName == TxUnit.UnitNameLabelFreshProperty.PropertyName)
                OnPropertyChanged(CanEditFriendyNameProperty.PropertyName);
        }

        private void updateIsFrequencyVisible(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.UserGroupIsActiveProperty.PropertyName)
                OnPropertyChanged(IsFrequencyVisibleProperty.PropertyName);
        }

        /// <summary>
        /// Maps the unit's busy status to TxIsBusy and a display text, then refreshes all seven
        /// Valid flags. Five of them read TxIsBusy, and none of them is stored.
        /// </summary>
        private void updateBusyStatus(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TxUnit.TxBusyStatusProperty.PropertyName)
            {
                if (Unit.TxBusyStatus == TxBusyStatus.NotBusy)
                {
                    // When the TX stops being busy, the flag is cleared before the text.
                    TxIsBusy = false;
                    BusyDescription = string.Empty;
                }
                else
                {
                    string description = "TX is Busy";
                    // Only the jamming status gets its own text. Every other busy value shows the
                    // generic text.
                    if (Unit.TxBusyStatus == TxBusyStatus.BusyJamming) description = "TX is Jamming";
                    // The text is set before TxIsBusy turns true, so a view reacting to the flag
                    // already has the message.
                    BusyDescription = description;
                    TxIsBusy = true;
                }
                OnPropertyChanged(RecordStatusValidProperty.PropertyName);
                OnPropertyChanged(MuteStateValidProperty.PropertyName);
                OnPropertyChanged(GainValidProperty.PropertyName);
                OnPropertyChanged(LfCutValidProperty.PropertyName);
                OnPropertyChanged(RfPowerValidProperty.PropertyName);
                OnPropertyChanged(FrequencyValidProperty.PropertyName);
                OnPropertyChanged(UserGroupValidProperty.PropertyName);
            }
        }
    }
}
