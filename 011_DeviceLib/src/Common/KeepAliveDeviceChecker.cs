/*
 * Probes a device by opening a TCP connection, sending a payload and waiting for any reply, with
 * one retry before reporting failure. Check drives the attempts and TestRealm performs each one,
 * turning every exception into false.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DeviceLib.Common {
    public class KeepAliveDeviceChecker {
        int thePort;
        string theAddressOrName = string.Empty;

        public KeepAliveDeviceChecker(string anAddressOrName, int aPort) {
            theAddressOrName = anAddressOrName;
            thePort = aPort;
        }

        /// <summary>
        /// With retryCount at 2, Check waits 1 s and tries silently, and success returns true. On
        /// failure it waits another 1 s, tries again with logging and returns that result. Each
        /// call blocks for at least a second.
        /// </summary>
        public bool Check(byte[]? aData) {
            bool result = true;
            int retryCount = 2;

            do {
                if (retryCount is 1 or 2) {
                    Task.Delay(1000).Wait();
                    result = TestRealm(aData, retryCount == 1);
                    if (result) retryCount = 0;      
                }
                retryCount--;
            } while (retryCount > 0);
            return result;
        }

        private bool TestRealm(byte[]? aData, bool logError = true) {
            bool result = true;
            try {
                using (TcpClient client = new TcpClient(theAddressOrName, thePort)) {
                    // Read waits up to 3 s, and a timeout throws and counts as failure. Any reply
                    // counts as success, including zero bytes from a closed connection, while a
                    // null aData fails at Write.
                    client.ReceiveTimeout = 3000;
                    using (NetworkStream stream = client.GetStream()) {
                        stream.Write(aData, 0, aData.Length);
                        Byte[] readBuffer = new Byte[256];
                        Int32 bytes = stream.Read(readBuffer, 0, readBuffer.Length);
                    }
                }
            } catch (SocketException ex) {
                result = false;
                if (logError) BRAVANIA.BRAVANIALogger.Debug($"KeepAliveDeviceChecker | TestRealm",$"EXCEPTION REALM :: {theAddressOrName} FAILED | SocketException: {ex.SocketErrorCode}");
            } catch (Exception ex) {
                result = false;
                if (logError) BRAVANIA.BRAVANIALogger.Debug($"KeepAliveDeviceChecker | TestRealm",$"EXCEPTION REALM :: {theAddressOrName} FAILED",ex);
            }
            return result;
        }
    }

}
