/*
 * Event data tagged with vendor, login id and alarm id, with a change set that is never null.
 */
using System;
using System.Collections.Generic;
using BRAVANIA.Common.Utils;

namespace DeviceLib.Events {
    public class UnrecEventArgs : EventArgs {

        public DeviceVendorEnum Vendor { get; private set; }

        public string AlarmUniqueId { get; private set; }

        public object LoginId { get; private set; }

        public List<Tuple<int, bool, int>> Changeset { get; private set; }

        public UnrecEventArgs(DeviceVendorEnum vendor, object loginId, string alarmUniqueId, List<Tuple<int, bool, int>> changeset = null) {
            Vendor = vendor;
            LoginId = loginId;
            AlarmUniqueId = alarmUniqueId;
            // An omitted or null change set becomes a single entry (0, true, 0); an empty list
            // passed in is kept as is.
            Changeset = changeset ?? new List<Tuple<int, bool, int>> { new Tuple<int, bool, int>(0, true, 0) };
        }
    }
}
