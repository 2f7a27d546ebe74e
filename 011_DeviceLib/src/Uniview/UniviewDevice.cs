/*
 * Device model for Uniview recorders reached through the NetDEV SDK. The SDK session is a native
 * handle: theDevHandle keeps it as given, and the LoginId from DeviceX64 holds the same value as a
 * long. OfflineScenarioStartUtc is the moment a development outage test marked before cutting the
 * power (DateTime.MinValue while unmarked).
 */
using System;

namespace DeviceLib.Uniview
{
    public class UniviewDevice : DeviceX64
    {
        public IntPtr theDevHandle = IntPtr.Zero;

        public DateTime OfflineScenarioStartUtc { get; set; } = DateTime.MinValue;

        public UniviewDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort, string deviceID) : base(anAddress, aPort, anUser, aPassword, aRtspPort)
        {
            DevVendor = DeviceVendor.UNIVIEW;
            DeviceId = deviceID;
        }

        /// <summary>
        /// Clears the native handle along with LoginId, so both say "no session".
        /// </summary>
        public override void SetUnitializedLoginId()
        {
            base.SetUnitializedLoginId();
            theDevHandle = IntPtr.Zero;
        }
    }
}
