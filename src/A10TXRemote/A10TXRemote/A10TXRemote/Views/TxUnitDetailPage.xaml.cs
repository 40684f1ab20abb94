/*
 * Edits a connected unit's name and frequency and mirrors its live changes. The entries read from
 * and write to viewModel.Unit, and Unit_PropertyChanged updates the entries on the main thread
 * whenever the unit reports a change.
 */
using A10TXRemote.Helpers;
using A10TXRemote.Models;
using A10TXRemote.ViewModels;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace A10TXRemote
{
	public partial class TxUnitDetailPage : ContentPage
	{
		TxUnitDetailViewModel viewModel;

		private const string freqFormatString = "000.000";

		public TxUnitDetailPage()
		{
			BindingContext = viewModel = new TxUnitDetailViewModel(new TxUnit());
			initialize();
		}

		public TxUnitDetailPage(TxUnitDetailViewModel vModel)
		{
			InitializeComponent();

			BindingContext = viewModel = vModel;
			initialize();

			XamlFriendlyName.Text = viewModel.Unit.UnitNameLabel;
			// Frequencies are stored in kHz and shown in MHz: 470125 is shown as "470.125".
			XamlFriendlyFrequency.Text = (viewModel.Unit.FrequencyKHz/1000.0).ToString(freqFormatString);
		}

		void initialize()
		{
			viewModel.Unit.PropertyChanged += Unit_PropertyChanged;
		}

		private void Unit_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				if (e.PropertyName == TxUnit.UnitNameLabelProperty.PropertyName)
				{
					XamlFriendlyName.Text = (sender as TxUnit).UnitNameLabel;
				}

				if (e.PropertyName == TxUnit.FrequencyKHzProperty.PropertyName)
				{
					XamlFriendlyFrequency.Text = ((sender as TxUnit).FrequencyKHz / 1000.0).ToString(freqFormatString);
					// Red marks a fine-tuned frequency.
					XamlFriendlyFrequency.TextColor = viewModel.FineTuned ? Color.Red : Color.FromHex("00687F");
				}
			});
		}

		/// <summary>
		/// After a one-second delay the entry is reset to the unit's stored name, which discards
		/// any text that was not committed.
		/// </summary>
		void FriendlyNameUnfocused(object sender, EventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				Task.Delay(TimeSpan.FromSeconds(1.0d)).Wait();

				Device.BeginInvokeOnMainThread(() =>
				{
					XamlFriendlyName.Text = viewModel.Unit.UnitNameLabel;
				});
			});
		}

		void FriendlyNameEditingCompleted(object sender, EventArgs e)
		{
			// Writing the entry back shows whatever name the unit kept after the assignment.
			viewModel.Unit.UnitNameLabel = (sender as Entry).Text;
			(sender as Entry).Text = viewModel.Unit.UnitNameLabel;
		}

		void FriendlyNameTextChanged(object sender, TextChangedEventArgs e)
		{
			// Remove(n) keeps the first n characters, so typing beyond the limit is cut off.
			if (e.NewTextValue.Length > TxUnit.FriendlyLabelMaxLength)
			{
				(sender as Entry).Text = e.NewTextValue.Remove(TxUnit.FriendlyLabelMaxLength);
			}
		}

		void FrequencyUnfocused(object sender, EventArgs e)
		{
			Task.Factory.StartNew(() =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					Entry entry = sender as Entry;
					if (entry != null)
					{
						entry.Text = (viewModel.Unit.FrequencyKHz/1000.0).ToString(freqFormatString);
					}
				});
			});
		}

		void FrequencyEditingCompleted(object sender, EventArgs e)
		{
			double MHz;
			if (!double.TryParse((sender as Entry).Text, out MHz))
			{
				(sender as Entry).Text = string.Empty;
				return;
			}
			// Adding 0.5 before the cast rounds to the nearest kHz: 470.1255 MHz becomes 470126.
			int newFreqKHz = (int)(MHz * 1000d + 0.5);
			viewModel.Unit.FrequencyKHz = newFreqKHz;
			// Reading back shows the value FrequencyKHz now holds, which may differ from the value
			// typed.
			MHz = viewModel.Unit.FrequencyKHz / 1000.0d;
			(sender as Entry).Text = MHz.ToString(freqFormatString);
		}
	}
}
