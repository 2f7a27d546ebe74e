/*
 * An XSecurity recorder reached through the NetSDK client. The LoginId from DeviceX32 is the SDK
 * session handle. InformOfMissingDisksStatus compares the number of disks the recorder reports
 * with the number of tracked disk slots and stores the difference in theMissingDisks.
 */
using DHNetSDK;

namespace DeviceLib.XSecurity
{
    public class XSecurityDevice : DeviceX32
    {
        /// <summary>
        /// Fewer disks reported than tracked slots counts the rest as missing: with 4 slots and 2
        /// disks, theMissingDisks becomes 2. As many or more disks gives 0.
        /// </summary>
        public void InformOfMissingDisksStatus(DH_HARDDISK_STATE aDiskState)
        {
            if (aDiskState.dwDiskNum < theDiskErrorStatus.Length)
            {
                theMissingDisks = theDiskErrorStatus.Length - aDiskState.dwDiskNum;
            }
            else
            {
                theMissingDisks = 0;
            }
        }
    }
}
