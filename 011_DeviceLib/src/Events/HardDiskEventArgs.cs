/*
 * Describes a disk condition reported by a device: which of the four kinds it is, plus the change
 * set, vendor and login id, all read-only after construction.
 */
using System;
using System.Collections.Generic;
using BRAVANIA.Common.Utils;

namespace DeviceLib.Events {
    public class HardDiskEventArgs : EventArgs {
        public enum HardDiskEvent {
            FULL,
            NOT_FORMATTED,
            ERROR,
            ERR_OFF
        }

        private HardDiskEvent eventType;

        public HardDiskEvent EventType => eventType;

        /// <summary>
        /// The list is exposed as is, so holders of the event can still change its contents.
        /// </summary>
        private List<Tuple<int, bool, int>> changeset;
        public List<Tuple<int, bool, int>> Changeset => changeset;

        public DeviceVendorEnum Vendor { get; private set; }

        public object LoginId { get; private set; }

       
        public HardDiskEventArgs(HardDiskEvent eventType, List<Tuple<int, bool, int>> changeset, DeviceVendorEnum vendor, object loginId) {
            this.eventType = eventType;
            this.changeset = changeset;
            Vendor = vendor;
            LoginId = loginId;
        }

    }
}
