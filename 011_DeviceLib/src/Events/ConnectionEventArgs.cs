/*
 * Carries a connectivity change for a device: the new level, the vendor, the login id as an
 * untyped object and the related alarm id, all fixed at construction.
 */
using System;
using BRAVANIA.Common.Utils;
using static BRAVANIA.DeviceLib.DeviceDataStructure;

namespace DeviceLib.Events {
    public class ConnectionEventArgs : EventArgs {
       
        public DeviceVendorEnum Vendor { get; private set; }

        public string AlarmUniqueId { get; private set; }

        private ConnectivityLevel connectivityLevel;
        public ConnectivityLevel ConnectivityLevel => connectivityLevel;

        public object LoginId { get; private set; }


        /// <summary>
        /// Nothing is validated; nulls are stored as given.
        /// </summary>
        public ConnectionEventArgs(ConnectivityLevel connectivityLevel, DeviceVendorEnum vendor, object loginId, string alarmUniqueId) {
            this.connectivityLevel = connectivityLevel;
            Vendor = vendor;
            LoginId = loginId;
            AlarmUniqueId = alarmUniqueId;
        }

    }
}
