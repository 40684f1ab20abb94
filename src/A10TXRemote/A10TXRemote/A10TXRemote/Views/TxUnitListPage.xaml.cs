/*
 * Lists the units found by a UnitConnection that the page itself creates, and connects to or
 * identifies a unit when the user taps it. The list is disabled while a request is pending.
 * CancelItemSelected re-enables it, and ShowUnitDetailPage pushes the detail page once the
 * connection is ready. Any unit disconnect pops the top page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using BluetoothLE.Platform;
using BluetoothLE.Core.Events;
using BluetoothLE.Core;
using A10TXRemote.Models;
using A10TXRemote.ViewModels;

using Device = Xamarin.Forms.Device;

namespace A10TXRemote
{
	public partial class TxUnitListPage : ContentPage
	{
		TxUnitListViewModel viewModel;

		public TxUnitListPage ()
		{
			InitializeComponent ();

			Title = "Find Devices";
			UnitConnection unitConnection = new UnitConnection();
			unitConnection.TxUnitDisconnected += HideUnitDetailPage;
			BindingContext = viewModel = new TxUnitListViewModel(unitConnection);

			// Pull-to-refresh re-enables the list in case a request left it disabled.
			ItemsListView.RefreshCommand = new Command(() =>
			{
				ItemsListView.IsEnabled = true;
				viewModel.ExecuteLoadItemsCommand();
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			viewModel.StartScanning();
			ItemsListView.IsEnabled = true;
		}

		void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
		{
			if (!(args.SelectedItem is TxUnit)) return;
			// Disabled so that no second connect starts while this one is pending.
			ItemsListView.IsEnabled = false;

			TxUnit unit = (TxUnit)ItemsListView.SelectedItem;

			viewModel.TryConnectToUnit(unit,
				ShowUnitDetailPage, // onConnect
				CancelItemSelected // onFailedConnect
				); // Connect to the unit and show its detail page when we are connected
		}

		void OnShowPreview(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				Navigation.PushAsync(new TxUnitDetailPage(new TxUnitDetailViewModel(new TxUnit())), true);
			});
		}

		void OnIdentifyClicked(object sender, EventArgs e)
		{
			var unit = (TxUnit)(sender as Button).CommandParameter;
			ItemsListView.IsEnabled = false;
			// Both outcomes just restore the list, because identify only flashes the unit.
			viewModel.IdentifyUnit(unit, CancelItemSelected, CancelItemSelected);
		}

		void HideUnitDetailPage(object sender, EventArgs e)
		{
			// Disconnect events arrive off the UI thread, so navigation is posted to the main
			// thread.
			Device.BeginInvokeOnMainThread(async () =>
			{
				await Navigation.PopAsync(true);
			});
		}

		void ShowUnitDetailPage()
		{
			// The selected unit is read before dispatching, because CancelItemSelected clears the
			// selection after the push.
			var selectedUnit = (TxUnit)ItemsListView.SelectedItem;
			Device.BeginInvokeOnMainThread(async () =>
			{
				await Navigation.PushAsync(new TxUnitDetailPage(new TxUnitDetailViewModel(selectedUnit)), true);
				CancelItemSelected();
			});

		}

		void CancelItemSelected()
		{
			// Clearing the selection lets the same unit be tapped again.
			ItemsListView.SelectedItem = null;
			this.ItemsListView.IsEnabled = true;
		}
	}
}
