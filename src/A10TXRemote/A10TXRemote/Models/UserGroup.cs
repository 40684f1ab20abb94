/*
 * Tracks the transmitter's user-group state and exchanges packets with it over one characteristic
 * through TxUnit. Requests are written as [0xA2, request type, optional index]. Replies arrive in
 * HandleUpdate, where byte 0 chooses response (0xA4) or notification (0xA8) handling and byte 1
 * chooses the message. A not-busy status reply triggers a group-info request, and that reply sets
 * the user count and active index, then requests the user's info to fill in the name. Changes to
 * IsActive and UserName are pushed back to TxUnit.
 */
using System;
using System.Text;

namespace A10TXRemote.Models
{
    public class UserGroup
    {
        /// <summary>
        /// Receives state changes and writes requests; it is set once, in the constructor.
        /// </summary>
        private readonly TxUnit TxUnit;

        /// <summary>
        /// Upper limits on the name bytes read from group-info and user-info payloads.
        /// </summary>
        private const int MaxGroupNameLength = 12;
        private const int MaxUserNameLength = 12;

        private const byte PacketTypeRequest = 0xA2;
        private const byte PacketTypeResponse = 0xA4;
        private const byte PacketTypeErrorResponse = 0xA5;
        private const byte PacketTypeNotification = 0xA8;

        private const byte NotificationTypeGroupChanged = 0x01;
        private const byte NotificationTypeUserChanged = 0x02;
        private const byte NotificationTypeTxBusyChanged = 0x07;

        private const byte RequestTypeGetGroupInfo = 0x03;
        private const byte RequestTypeGetUserInfo = 0x04;
        private const byte RequestTypeSetUser = 0x05;
        private const byte RequestTypeTxBusyStatus = 0x06;

        /// <summary>
        /// A status byte with its top bit set means busy; exactly 0x81 means busy jamming.
        /// </summary>
        private const byte TxBusyBit = 0x80;
        private const byte TxBusyJamming = 0x01;

        public UserGroup(TxUnit unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            // Reset runs before TxUnit is assigned. This works only because every field already
            // holds its reset value, so the change-checking setters never call into the
            // still-unset TxUnit.
            Reset();

            this.TxUnit = unit;
        }

        private bool _isActive = false;
        public bool IsActive
        {
            get { return _isActive; }
            private set
            {
                // Only an actual change is written to TxUnit.UserGroupIsActive.
                if (value != _isActive)
                {
                    _isActive = value;
                    this.TxUnit.UserGroupIsActive = _isActive;
                }
            }
        }

        public int UserCount { get; private set; } = 0;

        private int _userIndex = 0;
        public int UserIndex {
            get { return _userIndex; }
            set 
            { 
                // The valid range is 0 to UserCount, and any other value is ignored without error.
                // So UserCount must be raised before a larger index is set: with a count of 3,
                // setting index 5 has no effect.
                if (value < 0 || value > UserCount)
                {
                    return;
                }
                if (value != _userIndex)
                {
                    _userIndex = value;
                }
            }
        }

        private string _userName = string.Empty;
        public string UserName
        {
            get { return _userName; }
            private set 
            {
                // Only an actual change is copied to TxUnit.CurrentUGUser.
                if (value != _userName)
                {
                    _userName = value;
                    this.TxUnit.CurrentUGUser = _userName;
                }
            }
        }

        public void Reset()
        {
            IsActive = false;
            UserCount = 0;
            UserIndex = 0;
            UserName = string.Empty;
        }

        public void HandleUpdate(byte[] data)
        {
            if (data == null)
            {
                return;
            }
            if (data.Length == 0)
            {
                return;
            }

            // Any other packet type, including error responses (0xA5), is ignored.
            switch (data[0])
            {
                case PacketTypeResponse:
                    HandleResponse(data);
                    break;
                case PacketTypeNotification:
                    HandleNotification(data);
                    break;
            }
        }

        private void RequestGroupInfo()
        {
            byte[] carray = new byte[] { PacketTypeRequest, RequestTypeGetGroupInfo };
            this.TxUnit.WriteUserGroupCharacteristic(carray);
        }

        public void SetNextUser()
        {
            // Only sends a request; UserIndex changes when the device's set-user reply is handled.
            // At the last user nothing is sent.
            if (IsActive)
            {
                if (UserIndex < UserCount)
                {
                    byte newIndex = (byte)(UserIndex + 1);
                    this.RequestUserChange(newIndex);
                }
            }
        }

        public void SetPrevUser()
        {
            if (IsActive)
            {
                // From user 1 this computes 0, which RequestUserChange rejects, so nothing is sent
                // and the index does not wrap around.
                if (UserIndex >= 1)
                {
                    byte newIndex = (byte)(UserIndex - 1);
                    this.RequestUserChange(newIndex);
                }
            }
        }

        private bool RequestUserChange(byte userIndex)
        {
            // Indexes are 1-based: only values from 1 to UserCount produce a write, and the return
            // value tells whether one was sent.
            if (userIndex > 0 && userIndex <= UserCount)
            {
                byte[] carray = new byte[] { PacketTypeRequest, RequestTypeSetUser, userIndex };
                this.TxUnit.WriteUserGroupCharacteristic(carray);
                return true;
            }
            return false;
        }

        private bool RequestUserInfo(byte userIndex)
        {
            if (userIndex > 0 && userIndex <= UserCount)
            {
                byte[] carray = new byte[] { PacketTypeRequest, RequestTypeGetUserInfo, userIndex };
                this.TxUnit.WriteUserGroupCharacteristic(carray);
                return true;
            }
            return false;
        }

        public void RequestBusyStatus()
        {
            byte[] carray = new byte[] { PacketTypeRequest, RequestTypeTxBusyStatus };
            this.TxUnit.WriteUserGroupCharacteristic(carray);
        }

        private void HandleResponse(byte[] data)
        {
            if (data.Length < 2)
            {
                return;
            }

            // Byte 1 of a response repeats the request type it answers.
            switch (data[1])
            {
                case RequestTypeGetGroupInfo: // Response
                    this.HandleGroupInfo(data);
                    // Asks for the active user's details right after the group info. When the
                    // group is inactive (index 0), RequestUserInfo sends nothing.
                    this.RequestUserInfo((byte)this.UserIndex);
                    break;
                case RequestTypeGetUserInfo: // Response
                    this.HandleUserInfo(data);
                    break;
                case RequestTypeSetUser: // Response
                    this.HandleUserInfo(data);
                    break;
                case RequestTypeTxBusyStatus: // Response
                    // Byte 2 holds the busy status, and group info is requested only when the
                    // device is not busy.
                    if (data.Length >= 3)
                    {
                        this.HandleBusyStatus(data[2]);
                        if (this.TxUnit.TxBusyStatus ==  TxBusyStatus.NotBusy)
                        {
                            RequestGroupInfo();
                        }
                    }
                    break;
            }
        }

        private void HandleNotification(byte[] data)
        {
            if (data.Length < 2)
            {
                return;
            }

            switch (data[1])
            {
                // Notifications share the response layouts, so the same handlers parse them.
                case NotificationTypeGroupChanged:
                    this.HandleGroupInfo(data);
                    this.RequestUserInfo((byte)this.UserIndex);
                    break;
                case NotificationTypeUserChanged:
                    this.HandleUserInfo(data);
                    break;
                case NotificationTypeTxBusyChanged:
                    if (data.Length >= 3)
                    {
                        this.HandleBusyStatus(data[2]);
                        if (this.TxUnit.TxBusyStatus == TxBusyStatus.NotBusy)
                        {
                            RequestGroupInfo();
                        }
                    }
                    break;
            }
        }

        private void HandleGroupInfo(byte[] data)
        {
            if (data.Length >= 4)
            {
                // Layout: byte 2 is the user count, byte 3 the active user index, and the group
                // name starts at byte 4.
                string groupName = DataToString(data, 4, MaxGroupNameLength);
                UpdateGroupInfo(data[2], data[3], groupName);
            }
        }

        private void HandleUserInfo(byte[] data)
        {
            if (data.Length >= 6)
            {
                // Layout: byte 2 is the user index and the name starts at byte 6; bytes 3 to 5 are
                // not read. A packet of exactly 6 bytes gives an empty name.
                string userName = DataToString(data, 6, MaxUserNameLength);
                UpdateUserInfo(data[2], userName);
            }
        }

        private void HandleBusyStatus(byte status)
        {
            // Examples: 0x81 gives BusyJamming, 0x83 gives BusyUnknown, and 0x01 gives NotBusy
            // because its top bit is clear.
            if ((status & TxBusyBit) != 0)
            {
                if (status == (TxBusyBit | TxBusyJamming)) // Busy Jamming
                {
                    this.TxUnit.TxBusyStatus = TxBusyStatus.BusyJamming;
                }
                else
                {
                    this.TxUnit.TxBusyStatus = TxBusyStatus.BusyUnknown;
                }
            }
            else
            {
                this.TxUnit.TxBusyStatus = TxBusyStatus.NotBusy;
            }
        }

        // Private Methods

        private void UpdateGroupInfo(int userCount, int activeUser, string groupName)
        {
            // An active index above the count leaves the count and index unchanged and only marks
            // the group inactive. An index of 0 within range also means inactive.
            if (activeUser <= userCount)
            {
                // The count is set first so that the index setter accepts the new index.
                this.UserCount = userCount;
                this.UserIndex = activeUser;
                this.IsActive = (activeUser != 0);
            }
            else
            {
                this.IsActive = false;
            }
        }

        private void UpdateUserInfo(int userIndex, string userName)
        {
            // Index 0 means no user: the group becomes inactive and the old name is kept.
            if (userIndex <= 0)
            {
                this.IsActive = false;
            }
            else if (userIndex <= this.UserCount)
            {
                // UserName, then IsActive, notify TxUnit in that order.
                this.UserName = userName;
                this.UserIndex = userIndex;
                this.IsActive = true;
            }
            else
            {
                // An index above the known count is not stored and marks the group inactive.
                this.IsActive = false;
            }
        }

        private string DataToString(byte[] data, int offset, int maxLength)
        {
            string stringVal = string.Empty;
            if (data != null && data.Length > offset)
            {
                // Reads at most maxLength bytes, or fewer if the packet ends first; an offset at
                // or past the end gives an empty string.
                int length = Math.Min(maxLength, data.Length - offset);
                stringVal = Encoding.ASCII.GetString(data, offset, length);
                // Trim runs before NULs are removed, so a space before NUL padding survives: "Bob"
                // followed by a space and two NULs becomes "Bob" with a trailing space.
                stringVal = stringVal.Trim();
                stringVal = stringVal.Replace("\0", string.Empty);
            }
            return stringVal;
        }
    }
}
