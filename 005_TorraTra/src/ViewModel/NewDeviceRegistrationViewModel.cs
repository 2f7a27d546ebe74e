/*
 * Holds the editable fields of a device being registered: names, network address and ports,
 * credentials, group, notes and vendor. Each property notifies bindings only when its value
 * actually changes, and Clear resets them all through those setters.
 */
using DeviceLib;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TorraTra.ViewModel
{
    public sealed class NewDeviceRegistrationViewModel : INotifyPropertyChanged
    {
        private string friendlyName;

        private string deviceId;

        private string ipAddr;

        private string port;

        private string rtspPort;

        private string username;

        private string password;

        private string secretKey;

        private string group;

        private string notes;

        private DeviceVendor vendor;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// With no argument the calling property's name is used, as Group does; the other setters
        /// pass their names explicitly.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string FriendlyName
        {
            get => this.friendlyName;
            // String equality is by value, so assigning equal text raises no notification.
            set { if (this.friendlyName == value) return; this.friendlyName = value; this.RaisePropertyChanged("FriendlyName"); }
        }

        public string DeviceId
        {
            get => this.deviceId;
            set { if (this.deviceId == value) return; this.deviceId = value; this.RaisePropertyChanged("DeviceId"); }
        }

        public string IpAddr
        {
            get => this.ipAddr;
            set { if (this.ipAddr == value) return; this.ipAddr = value; this.RaisePropertyChanged("IpAddr"); }
        }

        public string Port
        {
            get => this.port;
            set { if (this.port == value) return; this.port = value; this.RaisePropertyChanged("Port"); }
        }

        public string RtspPort
        {
            get => this.rtspPort;
            set { if (this.rtspPort == value) return; this.rtspPort = value; this.RaisePropertyChanged("RtspPort"); }
        }

        public string Username
        {
            get => this.username;
            set { if (this.username == value) return; this.username = value; this.RaisePropertyChanged("Username"); }
        }

        public string Password
        {
            get => this.password;
            set { if (this.password == value) return; this.password = value; this.RaisePropertyChanged("Password"); }
        }

        public string SecretKey
        {
            get => this.secretKey;
            set { if (this.secretKey == value) return; this.secretKey = value; this.RaisePropertyChanged("SecretKey"); }
        }

        public string Group
        {
            get { return group; }
            set { if (group == value) return; group = value; RaisePropertyChanged(); }
        }

        public string Notes
        {
            get => this.notes;
            set { if (this.notes == value) return; this.notes = value; this.RaisePropertyChanged("Notes"); }
        }

        public DeviceVendor Vendor
        {
            get => this.vendor;
            // DeviceVendor defines no == operator, so this is a reference comparison: only the
            // same vendor instance, or null on both sides, counts as unchanged.
            set { if (this.vendor == value) return; this.vendor = value; this.RaisePropertyChanged("Vendor"); }
        }

        /// <summary>
        /// Clears all fields.
        /// </summary>
        public void Clear()
        {
            // Goes through the setters, so each field that was not already null raises its own
            // PropertyChanged.
            this.FriendlyName = null;
            this.DeviceId = null;
            this.IpAddr = null;
            this.Port = null;
            this.RtspPort = null;
            this.Username = null;
            this.Password = null;
            this.SecretKey = null;
            this.Group = null;
            this.Notes = null;
            this.Vendor = null;
        }
    }
}
