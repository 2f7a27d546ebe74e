/*
 * Device model for recorders whose vendor is not recognised: it is marked unknown, with
 * zero-channel, extra-stream and parallel downloads switched off.
 */
using BRAVANIA.DeviceLib;

namespace DeviceLib {
    public class UnknownDevice: DeviceX64 {
        /// <summary>
        /// Keeps every base default.
        /// </summary>
        public UnknownDevice() {
            
        }
        public UnknownDevice(string anAddress, int aPort, string anUser, string aPassword, int aRtspPort): base(anAddress,aPort,anUser,aPassword,aRtspPort) {
            DevVendor = DeviceVendor.UNKNOWN;
            Status = DeviceDataStructure.DeviceStatus.UNKNOWN_DEVICE;
            SupportsZeroChannel = false;
            SupportsExtraStreamRecording = false;
            SupportsParallelDownloads = false;
        }
    }
}
