/*
 * Tracks nearby transmitter units over Bluetooth LE and manages one connection at a time.
 * Advertisement packets fill AvailableUnits, sorted by name and refreshed on every packet, and a
 * one-second timer drops units that have gone silent. A connect request goes through adapter
 * events in order: device connected, services discovered, then characteristics discovered, where
 * each characteristic is wired to a handler on the connected TxUnit. Identify mode uses the same
 * connection path but only writes to the identify characteristic, then reports success or failure
 * when the device disconnects. The callbacks stored by ConnectToUnit are shared by all of these
 * handlers and cleared once used.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Threading;
using BluetoothLE.Core;
using Timer = System.Timers.Timer;

using A10TXRemote.Models;
using BluetoothLE.Core.Events;
using Xamarin.Forms;
using A10TXRemote.Helpers;

namespace A10TXRemote
{
	public class UnitConnection
	{
		private bool debugPrints = true;

		private IAdapter BTAdapter { get; set; }
		/// <summary>
		/// Kept sorted by UnitNameLabel through the insertion in OnDeviceDiscovered.
		/// </summary>
		public ObservableCollection<TxUnit> AvailableUnits { get; set; } = new ObservableCollection<TxUnit>();
		/// <summary>
		/// Set in OnDeviceConnected and cleared on disconnect or failed connect; IsConnected is
		/// derived from it.
		/// </summary>
		private TxUnit ConnectedUnit { get; set; }

		/// <summary>
		/// A unit whose LastSeen is older than this is purged. Since the purge runs once a second,
		/// removal happens between 5 and about 6 seconds after its last advertisement.
		/// </summary>
		private static readonly TimeSpan StaleAfterDuration = TimeSpan.FromSeconds(5);
		private static readonly TimeSpan purgeStaleDevicesEvery = TimeSpan.FromSeconds(1);

		/// <summary>
		/// Starts with an empty handler so it can be raised without a null check.
		/// </summary>
		public event EventHandler TxUnitDisconnected = (sender, e) => { };
		/// <summary>
		/// Chooses the characteristic handler in OnServiceDiscovered and the callback path in
		/// OnDeviceDisconnected.
		/// </summary>
		private bool identifyMode = false;
		private bool identifyConfirmedByPeripheral = false;
		private bool IsConnected { get { return ConnectedUnit != null; } }

		/// <summary>
		/// Stored by ConnectToUnit. They are consumed by the first discovered characteristic, by a
		/// disconnect in identify mode, or by a failed connect.
		/// </summary>
		private System.Action onSuccessCallback, onFailedCallback;
		private ICharacteristic identifyCharacteristic;

		public UnitConnection()
		{
			// System.Timers raises Elapsed on a thread-pool thread, so HandleTimer posts its
			// removals to the main thread.
			var timer = new Timer(purgeStaleDevicesEvery.TotalMilliseconds); // define a Timer that goes off every 'purgeStaleDevicesEvery' milliseconds
			
			timer.Elapsed += (sender, e) =>
			{
				HandleTimer();
			};
			timer.Start();

			BTAdapter = new BluetoothLE.Platform.Adapter(true);
			
			// Tell BluetoothLE to abort connecting if it can't connect after 4 seconds
			BTAdapter.ConnectionTimeout = TimeSpan.FromSeconds(4);

			BTAdapter.DeviceDiscovered += OnDeviceDiscovered;
			BTAdapter.DeviceConnected += OnDeviceConnected;
			BTAdapter.DeviceFailedToConnect += OnDeviceFailedToConnect;
			BTAdapter.DeviceDisconnected += OnDeviceDisconnected;
			BTAdapter.AdapterEnabledChanged += OnAdapterStateChanged;
		}

		/// <summary>
		/// The list and identify mode are reset even when Bluetooth is off. OnAdapterStateChanged
		/// calls Scan again once the adapter is enabled.
		/// </summary>
		public void Scan()
		{
			// Clean out old list of available devices
			RemoveAllAvailableUnits();

			// Exit Identify Mode
			identifyMode = false;

			if (!BTAdapter.IsEnabled)
			{
				return;
			}

			// Disconnect from any device we may be connected to
			if (IsConnected)
			{
				ConnectedUnit?.BtDevice?.Disconnect();
				ConnectedUnit?.PrepareForDispose();
			}

			// Start the scanning
			BTAdapter.StartScanningForDevices(new string[] { BeldeNexUUIDs.BeldeNexService });
		}

		/// <summary>
		/// Stale units are collected first and removed afterwards, because changing the collection
		/// during the foreach would throw.
		/// </summary>
		private void HandleTimer()
		{
			//
			// Stop updating any device not heard from in "StaleAfterDuration"
			//
			IList<TxUnit> units = new List<TxUnit>();

			foreach (TxUnit unit in AvailableUnits)
			{
				// For example, if LastSeen is 10:00:00 and now is 10:00:06, the cutoff is
				// 10:00:01, so the unit is stale.
				if (unit.LastSeen < DateTime.Now - StaleAfterDuration)
				{
					units.Add(unit);
				}
			}

			foreach(var unit in units)
			{
				// The collection is bound to the UI, so it is changed on the main thread.
				Device.BeginInvokeOnMainThread(() =>
				{
					RemoveAvailableUnit(unit);
				});
			}
		}

		// start scanning for devices as soon BT become active on the phone
		private void OnAdapterStateChanged(object sender, EventArgs e)
		{
			if (BTAdapter.IsEnabled)
			{
				Scan();
			}
		}

		// Called whenever we see a new unit, or update data from an existing unit
		private void OnDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
		{
			// Units are matched by device Id. The query is deferred and is evaluated by both Count
			// and First.
			var matchingUnits = AvailableUnits.Where(x => x.BtDevice.Id == e.Device.Id);

			if (matchingUnits.Count() == 0)
			{
				// Build up a TX Unit based on what we learned in this advertisement packet. Insert it in the collection at the right spot
				TxUnit newUnit = new TxUnit(e.Device);
				newUnit.LastSeen = DateTime.Now;
				updateUnitWithAdvData(newUnit, e.AdvertisementData.ServiceData);

				// Find the first element that comes after this lexicographically
				int where;
				// Finds the first name that sorts after the new one. With "A" and "C" listed, "B"
				// stops at index 1. Equal names are inserted after the existing ones.
				for (where = 0; where < AvailableUnits.Count; where++)
				{
					if (string.Compare(AvailableUnits.ElementAt(where).UnitNameLabel, newUnit.UnitNameLabel) > 0) break;
				}
				AvailableUnits.Insert(where, newUnit);
			}
			else
			{
				// Update the Unit
				matchingUnits.First().LastSeen = DateTime.Now;
				updateUnitWithAdvData(matchingUnits.First(), e.AdvertisementData.ServiceData);
			}
		}

		/// <summary>
		/// Reads the 20-byte advertisement payload: bytes 0 to 13 hold the name, byte 18 holds
		/// flags and byte 19 holds the battery percent.
		/// </summary>
		private void updateUnitWithAdvData(TxUnit unit, IDictionary<string, byte[]> ServiceData)
		{
			if (ServiceData == null)
			{
				return;
			}

			byte[] serviceData = null;
			try
			{
				serviceData = ServiceData[BeldeNexUUIDs.DeviceInformationService];
			}
			catch (KeyNotFoundException)
			{
			}
			try
			{
				// Both keys are tried. If both are present, the second lookup's value is the one
				// kept.
				serviceData = ServiceData[BeldeNexUUIDs.DeviceInformationServiceIOS];
			}
			catch (KeyNotFoundException)
			{
			}

			// Shorter payloads leave the unit unchanged, since bytes 18 and 19 are needed.
			if (serviceData == null || serviceData.Length < 20)
			{
				return;
			}
			byte[] nameBytes = new byte[14];
			Array.Copy(serviceData, 0, nameBytes, 0, 14);

			string unitNameForPreview = StringUtils.BytesToSanitizedString(nameBytes);

			// A 14-character name becomes its first 12 characters plus "..."; names of 12
			// characters or fewer are kept as they are.
			if(unitNameForPreview.Length >= 13)
			{
				unitNameForPreview = unitNameForPreview.Substring(0, 12);
				unitNameForPreview += "...";
			}

			unit.SetValue(TxUnit.UnitNameLabelProperty, unitNameForPreview);
			// Bits 0 to 4 of byte 18 each map to one flag. A battery byte of 75 becomes 0.75.
			unit.SetValue(TxUnit.RecordingProperty, (serviceData[18] & (1 << 0)) != 0);
			unit.SetValue(TxUnit.RecordStatusEditableProperty, (serviceData[18] & (1 << 1)) != 0);
			unit.SetValue(TxUnit.StandbyStateProperty, (serviceData[18] & (1 << 2)) != 0);
			unit.SetValue(TxUnit.MuteButtonEnabledProperty, (serviceData[18] & (1 << 3)) != 0);
			unit.SetValue(TxUnit.MuteStateProperty, (serviceData[18] & (1 << 4)) != 0);

			// Compute the battery level as a fraction between 0 and 1.0
			unit.SetValue(TxUnit.BatteryLevelProperty, serviceData[19] / 100f);
		}

		/// <summary>
		/// First throws InvalidOperationException if the unit is no longer listed, for example
		/// after a purge. In that case service discovery never starts.
		/// </summary>
		private void OnDeviceConnected(object sender, DeviceConnectionEventArgs e)
		{
			var matchingUnits = AvailableUnits.Where(x => x.BtDevice.Id == e.Device.Id);

			try
			{
				ConnectedUnit = matchingUnits.First();
				ConnectedUnit.ResetUserGroup();
				// The handler is subscribed before discovery starts so that no service event is
				// missed.
				e.Device.ServiceDiscovered += OnServiceDiscovered;
				e.Device.DiscoverServices();
			}
			catch (KeyNotFoundException)
			{
			}
			catch(InvalidOperationException)
			{
			}
		}

		private void OnDeviceDisconnected(object sender, DeviceConnectionEventArgs e)
		{
			if(identifyMode) // We were attempting to identify the device when we got disconnected--hopefully this means the unit flashed its light
			{
				// The callbacks are cleared before one is invoked, so any callbacks the invoked
				// action stores through ConnectToUnit are kept.
				var whatToCallBack = identifyConfirmedByPeripheral ? onSuccessCallback : onFailedCallback;
				onSuccessCallback = null;
				onFailedCallback = null;
				identifyMode = identifyConfirmedByPeripheral = false;
				if (whatToCallBack != null) whatToCallBack();
			}

			// Raised for every disconnect, including identify mode; the list page pops its detail
			// page on it.
			TxUnitDisconnected(this, new EventArgs());
			ConnectedUnit = null;

			// Resume scanning (could stop this in TX Unit Detail View and resume here)
			if (!BTAdapter.IsScanning) Scan();
		}

		private void OnDeviceFailedToConnect(object sender, DeviceConnectionEventArgs e)
		{
			ConnectedUnit = null;
			identifyMode = false;
			// The failure callback runs before the fields are cleared, then scanning restarts.
			if (onFailedCallback != null) onFailedCallback();
			onSuccessCallback = null;
			onFailedCallback = null;
			Scan();
		}

		private void OnServiceDiscovered(object sender, ServiceDiscoveredEventArgs e)
		{
			var service = e.Service;

			// The mode at discovery time decides which handler each service gets.
			if (identifyMode)
			{
				service.CharacteristicDiscovered += OnIdentifyModeCharacteristicDiscovered;
			}
			else { 
				service.CharacteristicDiscovered += OnCharacteristicDiscovered;
			}

			service.DiscoverCharacteristics();
		}

		private void OnCharacteristicDiscovered(object sender, CharacteristicDiscoveredEventArgs e)
		{
			var characteristic = e.Characteristic;

			// An empty dictionary means this is the first characteristic of the connection. At
			// that point the connection is reported as ready, or, if no success callback is
			// stored, the unit is disconnected.
			if(ConnectedUnit.DiscoveredCharacteristics.IsEmpty)
			{
				if (onSuccessCallback == null)
				{
					onSuccessCallback = null;
					onFailedCallback = null;
					DisconnectUnit();
				}

				if (onSuccessCallback != null)
					onSuccessCallback();
			}

			string charID = e.Characteristic.Id.ToString();

			bool skipReadAndUpdates = false;
			// Characteristics with an unknown ID get no handler but are still read and subscribed.
			switch (charID)
			{
				case BeldeNexUUIDs.SerialNumber:
					characteristic.ValueUpdated += ConnectedUnit.SerialNumberCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.FriendlyLabel:
					characteristic.ValueUpdated += ConnectedUnit.OnUnitNameLabelCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.Gain:
					characteristic.ValueUpdated += ConnectedUnit.OnGainCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.RecordStatus:
					characteristic.ValueUpdated += ConnectedUnit.OnRecordStatusCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.Frequency:
					characteristic.ValueUpdated += ConnectedUnit.OnFrequencyCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.RfPower:
					characteristic.ValueUpdated += ConnectedUnit.OnRfPowerCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.LTCTimecode:
					characteristic.ValueUpdated += ConnectedUnit.OnLTCTimecodeCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.BatteryLevel:
					characteristic.ValueUpdated += ConnectedUnit.OnBatteryLevelCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.StandbyState:
					characteristic.ValueUpdated += ConnectedUnit.OnStandbyStateCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.LfCut:
					characteristic.ValueUpdated += ConnectedUnit.OnLfCutCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.MuteState:
					characteristic.ValueUpdated += ConnectedUnit.OnMuteStateCharacteristicUpdated;
					break;
				case BeldeNexUUIDs.UserGroups:
					characteristic.ValueUpdated += ConnectedUnit.OnUserGroupCharacteristicUpdated;
					skipReadAndUpdates = true; // this characteristic is write-only, so we never want to read it. Instead, we'll set our local copy by writting a value to it.
					break;
			}

			// Each characteristic is read once for its current value and then subscribed for
			// notifications where it supports them.
			if(characteristic.CanRead && !skipReadAndUpdates)
			{
				characteristic.Read();
			}

			if(characteristic.CanUpdate)
			{
				characteristic.StartUpdates();
			}

			// Once stored, later characteristics skip the first-characteristic branch above.
			ConnectedUnit.DiscoveredCharacteristics[charID] = characteristic;

			if (skipReadAndUpdates) ConnectedUnit.RefreshUserGroup();
		}

		private void OnIdentifyModeCharacteristicDiscovered(object sender, CharacteristicDiscoveredEventArgs e)
		{
			// If the device hears us write to UUID "da132a06-85ce-022f-75bf-f2bc0cae7f36", it flashes its LED
			if (e.Characteristic.Id.ToString() == BeldeNexUUIDs.IdentifyDevice)
			{
				identifyCharacteristic = e.Characteristic;
				identifyCharacteristic.ValueUpdated += OnIdentifyCharacteristicRead;

				// Updates start before the write so that the unit's response is caught.
				identifyCharacteristic.StartUpdates();

				// Value of FF puts the unit into Identify mode (flashing)
				byte[] value = { 0xFF };
				e.Characteristic.Write(value);
			}
		}

		/// <summary>
		/// Any value update counts as confirmation. The disconnect that follows lets
		/// OnDeviceDisconnected choose the success callback.
		/// </summary>
		private void OnIdentifyCharacteristicRead(Object sender, CharacteristicReadEventArgs e)
		{
			identifyCharacteristic.ValueUpdated -= OnIdentifyCharacteristicRead;
			identifyCharacteristic = null;
			identifyConfirmedByPeripheral = true;
			ConnectedUnit?.BtDevice.Disconnect();
		}

		public void ConnectToUnit(TxUnit unit, Action onConnected, Action onFailed)
		{
			// SingleOrDefault throws if two discovered devices share an Id.
			var matchingDevice = BTAdapter.DiscoveredDevices.Where(d => d.Id.Equals(unit.BtDevice.Id)).SingleOrDefault();

			if (matchingDevice != null)
			{
				// Scanning keeps running in identify mode so the list stays live.
				if(!identifyMode)
				{
					BTAdapter.StopScanningForDevices();
				}
				BTAdapter.ConnectToDevice(matchingDevice);
			} else
			{
				// On this path neither callback is called and none are stored.
				return;
			}
			onSuccessCallback = onConnected;
			onFailedCallback = onFailed;
		}

		public void IdentifyUnit(TxUnit unit, Action onConnected, Action onFailed)
		{
			identifyMode = true;
			identifyConfirmedByPeripheral = false;
			ConnectToUnit(unit, onConnected, onFailed);
		}

		/// <summary>
		/// ConnectedUnit is cleared later, in OnDeviceDisconnected, not here.
		/// </summary>
		public void DisconnectUnit()
		{
			if (IsConnected)
			{
				ConnectedUnit.BtDevice.Disconnect();
				ConnectedUnit.PrepareForDispose();
			}
		}



		private void RemoveAllAvailableUnits()
		{
			foreach (TxUnit unit in AvailableUnits)
			{
				// The connected unit is not disposed, so its handlers stay attached.
				if (unit.BtDevice.State != DeviceState.Connected) unit.PrepareForDispose();
			}
			AvailableUnits.Clear();
		}

		private void RemoveAvailableUnit(TxUnit unit)
		{
			// Remove all KVO observers
			if (unit.BtDevice.State != DeviceState.Connected) unit.PrepareForDispose();

			// Remove unit from available devices
			try
			{
				// Remove returns false rather than throwing when the unit is already gone.
				AvailableUnits.Remove(unit);
			}
			catch (KeyNotFoundException) { }
			catch (IndexOutOfRangeException) { }
			catch (ArgumentOutOfRangeException) { }
		}
	}
}
