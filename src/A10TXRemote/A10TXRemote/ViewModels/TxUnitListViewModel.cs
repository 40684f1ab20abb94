/*
 * Exposes the units that a UnitConnection holds as a bindable list, and passes scan, connect and
 * identify requests straight through to that connection. Items returns the connection's own
 * ObservableCollection, so any change the connection makes to it reaches a bound list without this
 * class taking part.
 */
using System;
using System.Collections.ObjectModel;
using A10TXRemote.Models;

namespace A10TXRemote.ViewModels
{
    public class TxUnitListViewModel
    {
        private readonly UnitConnection unitConnection;

        public TxUnitListViewModel(UnitConnection unitConnection)
        {
            this.unitConnection = unitConnection;
        }

        public ObservableCollection<TxUnit> Items
        {
            get { return unitConnection.AvailableUnits; }
        }

        public void StartScanning()
        {
            unitConnection.Scan();
        }

        public void ExecuteLoadItemsCommand()
        {
            unitConnection.Scan();
        }

        public void TryConnectToUnit(TxUnit unit, Action onConnected, Action onFailed)
        {
            unitConnection.ConnectToUnit(unit, onConnected, onFailed);
        }

        public void IdentifyUnit(TxUnit unit, Action onConnected, Action onFailed)
        {
            unitConnection.IdentifyUnit(unit, onConnected, onFailed);
        }
    }
}
