/*
 * Turns camera and recorder events into Packet messages, with one Signal per reported channel,
 * logs them, and sends them to the alarm receiving station framed by START_OF_TEXT and END_OF_TEXT
 * bytes. Assigning CommType opens the link. In CONTINOUS mode it keeps one TcpClient open and
 * starts a heartbeat timer; in DISCONTINOUS mode it probes the server once and starts a periodic
 * test timer. Event, heartbeat and timer test messages go through sendToServerAsync, which
 * serializes sends on theNetSem, retries up to MAX_RETRIES and switches CommType to TIMEOUT when
 * attempts fail. While the link is down, a one-minute checker timer probes the server and restores
 * the mode saved in auxCommType.
 */
using TorraTra.Model.Servers.Manitou.XML;
using TorraTra.Model.Servers.Helpers;
using BRAVANIA;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml;
using System.Xml.Linq;
using TimerCallback = System.Threading.TimerCallback;
using Encoding = System.Text.Encoding;

using static BRAVANIA.DeviceLib.DeviceDataStructure;
using System.Runtime.CompilerServices;

namespace TorraTra.Model.Servers.Manitou
{
    /// <summary>
    /// Implements the ARCServer event handlers. Most handlers do nothing unless Enabled is true,
    /// and each change-set handler builds a single packet for the whole batch.
    /// </summary>
    public sealed class ManitouServer:ARCServer
    {
        /// <summary>
        /// Every framed message is the serialized payload with this byte in front and END_OF_TEXT
        /// behind it, so the frame is always two bytes longer than the payload.
        /// </summary>
        private static readonly byte START_OF_TEXT = 0x02;
        private static readonly byte END_OF_TEXT = 0x03;

        /// <summary>
        /// Exists only in CONTINOUS mode. The CommType setter creates it; CleanTimers and Dispose
        /// dispose it and set it to null, so the setter's null check creates a fresh one.
        /// </summary>
        private System.Threading.Timer heartbeatTimer;
        /// <summary>
        /// The DISCONTINOUS counterpart of heartbeatTimer, with the same lifecycle.
        /// </summary>
        private System.Threading.Timer testTimer;

        /// <summary>
        /// Backing field for CommType. TIMEOUT marks the link as down, and the failure path and the
        /// checker callback write it directly to avoid re-entering the setter.
        /// </summary>
        private CommType commType;

        public override CommType CommType
        {
            get { return commType; }
            // Assigning a mode is a full reconnect: stop the timers, close the persistent client,
            // open the new mode and, on failure, fall back to TIMEOUT with a checker timer.
            set
            {
                // Always assume String Address is set before CommType is evaluated
                if (value != commType && !string.IsNullOrWhiteSpace(Address))
                {
                    commType = value;

                    // The first real mode assigned is remembered in auxCommType. Once it is set,
                    // assigning TIMEOUT is turned back into that mode. For example, the first set
                    // to CONTINOUS stores CONTINOUS; a later set to TIMEOUT from sendToServerAsync
                    // then reconnects in CONTINOUS instead of going idle.
                    if (auxCommType == CommType.NONE)
                    {
                        auxCommType = commType;
                    }
                    else if (commType == CommType.TIMEOUT)
                    {
                        commType = auxCommType;
                    }
                    bool isFaulted = false;
                    try
                    {
                        // Disposes the heartbeat, test and checker timers before any new
                        // connection, so callbacks tied to the old state stop before new timers
                        // start.
                        CleanTimers();
#pragma warning disable CS0618 // Type or member is obsolete
                        // The persistent client is closed whatever the new mode is; only the
                        // CONTINOUS branch opens a new one.
                        TcpClientContinuous?.Close();
#pragma warning restore CS0618 // Type or member is obsolete
                        if (commType == CommType.CONTINOUS)
                        {
                            // The constructor connects synchronously, so an unreachable server
                            // throws here and lands in the SocketException handler below.
                            TcpClientContinuous = new TcpClient(Address, Port);
                            TcpClientContinuous.ReceiveTimeout = ACK_TIMEOUT_MS;
                            if (TcpClientContinuous != null)
                            {
                                if (heartbeatTimer == null)
                                {

                                    // A due time of 0 sends the first heartbeat at once, then one
                                    // every KEEPALIVE_PERIOD milliseconds.
                                    heartbeatTimer = new System.Threading.Timer(async (s) =>await sendHeartbeatAsync(), null, 0, KEEPALIVE_PERIOD);
                                }
                            }
                            Connected = true;
                        }
                        else if (commType == CommType.DISCONTINOUS)
                        {
                            // Opens a connection only to prove the server is reachable. It is
                            // closed when the using block ends, and each later send in this mode
                            // opens its own connection.
                            using (TcpClient testClient = new TcpClient(Address, Port))
                            {
                                if(testClient != null)
                                {
                                    if(testTimer == null)
                                    {
                                        // Starts testing immediately, then repeats every
                                        // TestFrequency milliseconds. With the constructor default
                                        // of -1 (Timeout.Infinite) the test runs only once.
                                        testTimer = new System.Threading.Timer(async (s) => await sendTestMessageAsync(), null, 0, TestFrequency);
                                    }
                                   
                                }
                                Connected = true;
                            }
                        }
                    }
                    catch (SocketException e)
                    {
                        BRAVANIALogger.ErrorStatus("CRA Manitou",
                            $"sender: CommType :: socket_error_code {e.SocketErrorCode.ToString()} :: Server {Address}:{Port} not connected :: Check the IP and Port");
                        // Socket failures log the socket error code; any other exception is logged
                        // with its details. Both set isFaulted for the cleanup in finally.
                        isFaulted = true;
                    }
                    catch (Exception e)
                    {
                        BRAVANIALogger.Error("CRA Manitou",
                            $"sender: CommType :: generic_exception :: Server {Address}:{Port} not connected :: Check the IP and Port",
                            e);
                        isFaulted = true;
                    }
                    finally
                    {
                        if (isFaulted)
                        {
                            // On failure every timer is stopped and the client closed, so no
                            // heartbeat or test keeps firing against a dead link.
                            CleanTimers();
#pragma warning disable CS0618 // Type or member is obsolete
                            TcpClientContinuous?.Close();
#pragma warning restore CS0618 // Type or member is obsolete

                            // Writes the field, not the property. Going through the setter would
                            // swap TIMEOUT for auxCommType and try to reconnect again.
                            this.commType = CommType.TIMEOUT;
                            Connected = false;
                        }
                        if (!Connected)
                        {
                            // Whenever the link is left down, a probe is scheduled one minute
                            // later and repeated every minute until
                            // ServerConnectionCheckerTimerCallback gets through.
                            theTcpClientConnectionServerCheckerTimer = new System.Threading.Timer(ServerConnectionCheckerTimerCallback, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

                        }
                    }
                }
            }
               
        }

        /// <summary>
        /// Each timer is disposed and then set to null, so the setter's null checks create new
        /// timers after a reconnect.
        /// </summary>
        private void CleanTimers()
        {
            if (testTimer != null)
            {
                testTimer.Dispose();
                testTimer = null;
            }
            if (heartbeatTimer != null)
            {
                heartbeatTimer.Dispose();
                heartbeatTimer = null;
            }
            if (theTcpClientConnectionServerCheckerTimer != null)
            {
                theTcpClientConnectionServerCheckerTimer.Dispose();
                theTcpClientConnectionServerCheckerTimer = null;
            }
        }

        /// <summary>
        /// Runs every minute while the link is down. It sends one framed test packet over a
        /// short-lived connection and waits for any reply. On success it assigns auxCommType to
        /// CommType, which reruns the full reconnect in the saved mode.
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(object aMessage)
        {
            try
            {
                // Until an address is configured there is nothing to probe; the timer keeps firing
                // and returns here each time.
                if (string.IsNullOrWhiteSpace(this.Address))
                {
                    return;
                }

                Packet testMessage = new Packet(TestID, GatewayID);
                testMessage.addSignal(new Signal(Signal.EVCODE_TEST));

                byte[] dataMessage = testMessage.serialize();
                // Same framing as sendToServerAsync: a 40-byte payload becomes 42 bytes, with 0x02
                // at index 0 and 0x03 at index 41.
                byte[] testData = new byte[dataMessage.Length + 2];

                testData[0] = START_OF_TEXT;

                Buffer.BlockCopy(dataMessage, 0, testData, 1, dataMessage.Length);

                testData[testData.Length - 1] = END_OF_TEXT;

                using (TcpClient tcpClient = new TcpClient(Address, Port))
                {
                    // The read below is synchronous, so this 3000 ms limit applies to it. A
                    // timeout surfaces as an IOException and is handled by the general catch.
                    tcpClient.ReceiveTimeout = 3000;
                    using (NetworkStream networkStream = tcpClient.GetStream())
                    {
                        networkStream.Write(testData, 0, testData.Length);
                        byte[] recvBuffer = new byte[215];

                        // The reply is read but never inspected; any completed read counts as the
                        // server being reachable.
                        networkStream.Read(recvBuffer, 0, recvBuffer.Length);
                    }

                    // At this point commType is TIMEOUT and auxCommType holds the saved mode, so
                    // the values differ and the setter performs a complete reconnect, including
                    // CleanTimers. A failed reconnect leaves TIMEOUT and a new checker timer,
                    // which is kept so probing goes on.
                    this.CommType = this.auxCommType;

                    if(theTcpClientConnectionServerCheckerTimer != null && this.commType != CommType.TIMEOUT)
                    {
                        theTcpClientConnectionServerCheckerTimer.Dispose();
                    }
                }

                Connected = this.commType != CommType.TIMEOUT;
            }
            catch (SocketException e)
            {
                // A refused or unreachable server only logs here and leaves Connected unchanged.
                // The timer keeps its one-minute period and tries again.
                BRAVANIALogger.ErrorStatus("CRA Manitou | " + Signal.EVCODE_TEST,
                    $"sender: ServerConnectionCheckerTimerCallback :: socket_error_code {e.SocketErrorCode.ToString()} :: Server {Address}:{Port} not connected");
            }
            catch (Exception e)
            {
                BRAVANIALogger.Error("CRA Manitou | " + Signal.EVCODE_TEST,
                    $"sender: ServerConnectionCheckerTimerCallback :: generic_exception :: Server {Address} {Port} not connected",
                    e);

                // Any non-socket failure, such as a read timeout, marks the link as disconnected.
                Connected = false;
            }
        }



        /// <summary>
        /// Passes everything to ARCServer. The defaults give a TestID of "0" and a TestFrequency of
        /// -1, so a DISCONTINOUS test timer fires only once unless a frequency is supplied.
        /// </summary>
        public ManitouServer(BRAVANIA.Services.Interfaces.IFilesService filesService, string anAddress, int aPort,int aLineNumber,string aTestID = "0", int aTestFrequency = -1, bool anIsEnabled = true)
                        :base(anAddress,aPort,aLineNumber,aTestID,aTestFrequency,anIsEnabled,false, filesService)
        {
        }

        /// <summary>
        /// Sends a single-signal packet for deviceId. ONLINE maps to the online code, and every
        /// other level, UNKNOWN included, is reported as offline.
        /// </summary>
        public override async Task deviceOnlineStatusChange(string deviceId, ConnectivityLevel aConnectivityLevel, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);
                switch (aConnectivityLevel)
                {
                    case ConnectivityLevel.ONLINE:
                        packet.addSignal(new Signal(Signal.EVCODE_DEVICE_ONLINE));
                        break;

                    case ConnectivityLevel.OFFLINE:
                    case ConnectivityLevel.UNKNOWN:
                    default:
                        packet.addSignal(new Signal(Signal.EVCODE_DEVICE_OFFLINE));
                        break;
                }

                logEvents(packet, null, vendor);

               await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Only changes whose Item2 is true add a signal, with the channel number Item1 as text. If
        /// none is true, an empty packet is still logged and sent. Item3 of the tuples is not read
        /// by any handler here.
        /// </summary>
        public override async Task handleUnrecEvent(string deviceId, List<Tuple<int, bool, int>> changeset, string vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);
                foreach (var c in changeset)
                {
                    if (c.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_DEVICE_UNREC, c.Item1.ToString(), null));
                    }  
                }

                logEvents(packet, null, vendor);
                
               await sendToServerAsync(packet, deviceId, null);
            }
        }

        /// <summary>
        /// Chooses the ON or OFF code from armed, and passes the text "True" or "False" where the
        /// other handlers pass a channel number.
        /// </summary>
        public override async Task handleArmedEvent(string deviceId, bool armed ,string? alarmUniqueID = null , string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                if (armed)
                {
                    packet.addSignal(new Signal(Signal.EVCODE_ARMED_ON, armed.ToString(), alarmUniqueID));
                }
                else
                {
                    packet.addSignal(new Signal(Signal.EVCODE_ARMED_OFF, armed.ToString(), alarmUniqueID));
                }

                logEvents(packet, null, vendor);
                
               await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Builds one packet for the whole change set. For example, changes (1,true) and (2,false)
        /// give ALARM_ON "1" and ALARM_OFF "2" in a single send.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                foreach (var change in aChangeset)
                {
                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ALARM_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ALARM_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                    
                }

                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }
        /// <summary>
        /// Sends one packet per attachment, one after another, so an empty attachment list sends
        /// nothing. aChange only decides ON or OFF; the channel text comes from each attachment's
        /// Item1.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);
                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ALARM_ON, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ALARM_OFF, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleAlarmEvent");
                }
            }
        }

        /// <summary>
        /// These signals are built without alarmUniqueID, so logEvents shows no UUID for them,
        /// although the UUID still reaches sendToServerAsync for its logs.
        /// </summary>
        public override async Task handleHardDiskEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {                
                Packet packet = new Packet(deviceId, GatewayID);

                foreach (var change in aChangeset)
                {
                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_HDD_ERROR_ON, change.Item1.ToString()));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_HDD_ERROR_OFF, change.Item1.ToString()));
                    }
                }

                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Same batching as the alarm handler: one signal per change, ON when Item2 is true, OFF
        /// otherwise.
        /// </summary>
        public override async Task handleVideoLossEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];
                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_LOSS_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_LOSS_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                }

                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Batches masking on and off signals per channel into one packet, like the video-loss
        /// handler.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                for (int i=0;i<aChangeset.Count;i++)
                {
                    var change = aChangeset[i];
                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_ON, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_OFF, change.Item1.ToString(), alarmUniqueID));
                    }
                }

                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }
        /// <summary>
        /// One packet and one send per attachment; aChange.Item2 picks the masking ON or OFF code
        /// for all of them.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceId,  Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);
                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_ON, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_VIDEO_MASK_OFF, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleVideoMaskingEvent");
                }
            }
        }
        /// <summary>
        /// Every change becomes a MOVEMENT_DETECTED_ON signal whatever its Item2 value, since no
        /// off code is sent for motion.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];

                    packet.addSignal(new Signal(Signal.EVCODE_MOVEMENT_DETECTED_ON, change.Item1.ToString(), alarmUniqueID));
                }

                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }
        /// <summary>
        /// aChange is not read; each attachment produces one motion-on packet with its own channel
        /// number.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);

                    packet.addSignal(new Signal(Signal.EVCODE_MOVEMENT_DETECTED_ON, videoAttachment.Item1.ToString(), alarmUniqueID));

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleMotionDetectionEvent");
                }
            }
        }

        /// <summary>
        /// Both branches emit EVCODE_LINE_CROSSING, so Item2 does not change the output; each
        /// change in the set adds one signal.
        /// </summary>
        public override async Task handleLineCrossingEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];

                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, change.Item1.ToString(), alarmUniqueID));
                    }

                }
                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// One line-crossing packet per attachment; the result is the same whichever way
        /// aChange.Item2 is set.
        /// </summary>
        public override async Task handleLineCrossingEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);

                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_LINE_CROSSING, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleLineCrossingEvent");
                }
            }
        }

        /// <summary>
        /// Every change adds an EVCODE_EXIT_REGION signal for its channel, whether Item2 is true or
        /// false.
        /// </summary>
        public override async Task handleExitRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);

                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];

                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, change.Item1.ToString(), alarmUniqueID));
                    }

                }
                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Sends one exit-region packet per attachment, with the attachment's channel number.
        /// </summary>
        public override async Task handleExitRegionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);
                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_EXIT_REGION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleExitRegionEvent");
                }
            }
        }



        /// <summary>
        /// Every change adds an EVCODE_ENTER_REGION signal for its channel, whether Item2 is true
        /// or false.
        /// </summary>
        public override async Task handleEnterRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);


                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];

                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, change.Item1.ToString(), alarmUniqueID));
                    }

                }
                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Sends one enter-region packet per attachment, with the attachment's channel number.
        /// </summary>
        public override async Task handleEnterRegionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {

                    Packet packet = new Packet(deviceId, GatewayID);
                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_ENTER_REGION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleEnterRegionEvent");
                }
            }
        }

        /// <summary>
        /// Every change adds an EVCODE_INTRUSION signal for its channel, whether Item2 is true or
        /// false.
        /// </summary>
        public override async Task handleIntrusionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                Packet packet = new Packet(deviceId, GatewayID);


                for (int i = 0; i < aChangeset.Count; i++)
                {
                    var change = aChangeset[i];

                    if (change.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_INTRUSION, change.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_INTRUSION, change.Item1.ToString(), alarmUniqueID));
                    }

                }
                logEvents(packet, null, vendor);

                await sendToServerAsync(packet, deviceId, alarmUniqueID);
            }
        }

        /// <summary>
        /// Sends one intrusion packet per attachment, with the attachment's channel number.
        /// </summary>
        public override async Task handleIntrusionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string? alarmUniqueID = null, string? vendor = null)
        {
            if (Enabled)
            {
                foreach (var videoAttachment in aVideoAttachments)
                {
                    Packet packet = new Packet(deviceId, GatewayID);
                    if (aChange.Item2)
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_INTRUSION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }
                    else
                    {
                        packet.addSignal(new Signal(Signal.EVCODE_INTRUSION, videoAttachment.Item1.ToString(), alarmUniqueID));
                    }

                    await ProcessAndSendMediaAttachmentAsync(packet, deviceId, videoAttachment, alarmUniqueID, vendor, "handleIntrusionEvent");
                }
            }
        }
        /// <summary>
        /// Called by testTimer. keepAliveRunning is shared with sendHeartbeatAsync: if a previous
        /// test or heartbeat is still sending, this tick is skipped rather than queued. The finally
        /// block clears the flag even when the send throws.
        /// </summary>
        private async Task sendTestMessageAsync()
        {
            if (Enabled)
            {
                // Check
                if (0 == Interlocked.CompareExchange(ref keepAliveRunning, 1, 0))
                {
                    try
                    {
                        Packet testMessage = new Packet(TestID, GatewayID);
                        testMessage.addSignal(new Signal(Signal.EVCODE_TEST));

                        // The test code stands in for the device ID and the UUID only in
                        // sendToServerAsync's log lines.
                        await sendToServerAsync(testMessage, Signal.EVCODE_TEST, Signal.EVCODE_TEST);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref keepAliveRunning, 0);
                    }
                }
            }
        }
        /// <summary>
        /// Called by heartbeatTimer. It needs theNetSem, because sendToServerAsync would return
        /// without sending otherwise. It uses the same skip-if-busy flag as the test sender.
        /// </summary>
        private async Task sendHeartbeatAsync()
        {
            if (Enabled)
            {
                if (this.theNetSem != null)
                {
                    // CAS
                    if (0 == Interlocked.CompareExchange(ref keepAliveRunning, 1, 0))
                    {
                        try
                        {
                            Heartbeat heartbeatMessage = new Heartbeat();
                            // A Heartbeat is sent through the normal path but not passed to
                            // logEvents, so heartbeats do not appear in the event log.
                            await sendToServerAsync(heartbeatMessage, "heartbeat", "heartbeat");
                        }
                        finally
                        {
                            Interlocked.Exchange(ref keepAliveRunning, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one framed message and waits for a reply, holding theNetSem throughout so that
        /// frames and replies on the shared stream never interleave. Each pass of the outer loop
        /// makes up to MAX_RETRIES write-and-read attempts; exhausting them or a refused connection
        /// sets TIMEOUT.
        /// </summary>
        private async Task sendToServerAsync(Message aMessage, string deviceId, string? alarmUniqueID)
        {
            // While the link is down, messages are dropped here, not queued. Only the checker
            // timer brings the link back.
            if (!Connected || this.CommType == CommType.TIMEOUT)
            {
                return;
            }

            try
            {

                byte[] dataMessage = aMessage.serialize();
                // For example, a 100-byte payload becomes a 102-byte frame: 0x02, the payload at
                // indexes 1 to 100, then 0x03.
                byte[] aMessageData = new byte[dataMessage.Length + 2];

                aMessageData[0] = START_OF_TEXT;

                Buffer.BlockCopy(dataMessage, 0, aMessageData, 1, dataMessage.Length);

                aMessageData[aMessageData.Length - 1] = END_OF_TEXT;

                if(theNetSem != null)
                {
                    // Only one send at a time may hold the connection; heartbeats, tests and
                    // events wait here in turn.
                    await theNetSem.WaitAsync();
                }
                else
                {
                    return;
                }
                

                bool isRejected = true;
                bool isTimeout = false;
                // The outer loop only repeats when a pass ends with isRejected still true without
                // having set isTimeout.
                while (isRejected && !isTimeout)
                {
                    try
                    {
                        bool isResponseReceived = false;
                        int numRetries = 0;

                        while (!isResponseReceived && numRetries < MAX_RETRIES)
                        {                         
                            if (this.CommType == CommType.CONTINOUS)
                            {
                                // In CONTINOUS mode the persistent client is rebuilt when missing
                                // or when Connected is false. A connect failure throws
                                // SocketException to the outer handler.
                                if (TcpClientContinuous == null || !Connected)
                                {
                                    TcpClientContinuous = new TcpClient(Address, Port)
                                    {
                                        ReceiveTimeout = ACK_TIMEOUT_MS
                                    };
                                }

                            }

                            // Reset before every attempt; only the two catches below set it back
                            // to true.
                            isRejected = false;
                            try
                            {
                                int bytesRead;
                                byte[] recvBuffer = new byte[512];
                                bytesRead = 0;

                                if (this.CommType == CommType.CONTINOUS)
                                {
                                    await TcpClientContinuous.GetStream().WriteAsync(aMessageData, 0, aMessageData.Length);

                                    // A single read collects the reply, up to 512 bytes, on the
                                    // persistent stream. The read is synchronous so that
                                    // ReceiveTimeout bounds it with an IOException.
                                    bytesRead = TcpClientContinuous.GetStream().Read(recvBuffer, 0, recvBuffer.Length);
                                }
                                else
                                {
                                    // Other modes open a fresh connection for every attempt and
                                    // close it once the reply is read.
                                    using (TcpClient tcpClient = new TcpClient(Address, Port))
                                    {
                                        tcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;

                                        await tcpClient.GetStream().WriteAsync(aMessageData, 0, aMessageData.Length);

                                        bytesRead = tcpClient.GetStream().Read(recvBuffer, 0, recvBuffer.Length);
                                    }
                                }

                                // Any completed read counts as a response, even one of zero bytes
                                // or malformed XML, so no retry follows.
                                isResponseReceived = true;

                                // Strips the first and last byte as framing. For example, 50 bytes
                                // read become a 48-byte copy starting at index 1. Replies of two
                                // bytes or fewer are not checked.
                                if (bytesRead > 2)
                                {

                                    byte[] newRecvBuffer = new byte[bytesRead - 2];

                                    Buffer.BlockCopy(recvBuffer, 1, newRecvBuffer, 0, newRecvBuffer.Length);

                                    try
                                    {
                                        // The parsed document is discarded. Parsing only detects
                                        // malformed replies, which are logged without a retry.
                                        System.Xml.Linq.XDocument.Parse(Encoding.ASCII.GetString(newRecvBuffer));
                                    }
                                    catch (XmlException xmlExc)
                                    {
                                        BRAVANIALogger.Error("CRA Manitou | " + deviceId,
                                            $"sender: sendToServerAsync :: xml_exception :: UUID {alarmUniqueID}", xmlExc);
                                    }
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                // A failed write or read counts one retry and loops for another
                                // attempt while numRetries is below MAX_RETRIES.
                                isRejected = true;

                                numRetries++;
                                BRAVANIALogger.Error("CRA Manitou | " + deviceId,
                                    $"sender: sendToServerAsync :: invalid_operation_exception :: Server {Address}:{Port} not connected :: UUID {alarmUniqueID}");
                            }
                            catch (IOException)
                            {
                                isRejected = true;

                                numRetries++;
                                BRAVANIALogger.Error("CRA Manitou | " + deviceId,
                                    $"sender: sendToServerAsync :: io_exception :: Server {Address}:{Port} not connected :: UUID {alarmUniqueID}");
                            }
                        }

                        // After the last retry the event is logged as not sent. Setting TIMEOUT
                        // through the property makes the setter reconnect with auxCommType, and
                        // isTimeout ends the outer loop.
                        if (isRejected)
                        {
                            BRAVANIALogger.WarningStatus("CRA Manitou | " + deviceId,
                                $"sender: sendToServerAsync :: event_not_sent_to_arc :: UUID {alarmUniqueID}");
                            this.CommType = CommType.TIMEOUT;
                            isTimeout = true;
                        }
                    }
                    catch (SocketException sockExc)
                    {
                        // Any socket error ends the send. A refused connection also marks the link
                        // down and sets TIMEOUT, whose reconnect then decides Connected; other codes
                        // leave isRejected false, which exits the loop as well.
                        isRejected = sockExc.ErrorCode == WSAECONNREFUSED;

                        BRAVANIALogger.ErrorStatus("CRA Manitou | " + deviceId,
                            $"sender: sendToServerAsync :: socket_error_code {sockExc.SocketErrorCode.ToString()} :: Server {Address}:{Port} not connected :: UUID {alarmUniqueID}");
                        if (isRejected)
                        {
                            Connected = false;
                            this.CommType = CommType.TIMEOUT;
                            isTimeout = true;
                        }
                    }
                    catch (IOException ioExc)
                    {
                        BRAVANIALogger.Error("CRA Manitou | " + deviceId,
                            $"sender: sendToServerAsync :: io_exception :: UUID {alarmUniqueID}", ioExc);
                    }
                    catch (Exception generalExc)
                    {
                        // Other exceptions are only logged; the loop repeats only if isRejected
                        // was left true.
                        BRAVANIALogger.Error("CRA Manitou | " + deviceId,
                            $"sender: sendToServerAsync :: generic_exception :: UUID {alarmUniqueID}", generalExc);
                    }
                    finally
                    {
                        // After every pass, Connected follows isRejected, unless the pass ended
                        // in TIMEOUT, where the CommType setter's reconnect decides it.
                        if (!isTimeout)
                        {
                            Connected = !isRejected;
                        }

                    }
                }
            }
            finally
            {
                // Released in every path, including the early return taken when theNetSem is null.
                theNetSem?.Release();
            }
            
        }

       
        /// <summary>
        /// Disposes the heartbeat and test timers owned here, then the base class. Once Disposed is
        /// true, later calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    if (heartbeatTimer != null)
                    {
                        heartbeatTimer.Dispose();
                        heartbeatTimer = null;
                    }

                    if(testTimer != null)
                    {
                        testTimer.Dispose();
                        testTimer = null;
                    }


                }
                base.Dispose(true);
            }
        }

        /// <summary>
        /// Writes one status line per packet: each signal as "Event Zone: x" joined by " | ", UUID
        /// tags for non-blank tags, and for media the type (VIDEO or IMAGEN) and whether base64
        /// data was attached (SI or NO).
        /// </summary>
        private void logEvents(Packet packet, string? videoPath = null, string? vendor = null)
        {
            var signals = packet.Signals;
            string eventos = string.Join(" | ", signals.Select(s => s.Event + " Zone: " + s.Zone));
            string uuids = string.Join(" | ", signals.Where(s => !string.IsNullOrWhiteSpace(s.Tag)).Select(s => "UUID: " + s.Tag));

            var videoInfo = string.Empty;
            if (!string.IsNullOrWhiteSpace(videoPath))
            {
                var included = packet.Binary?.DataElement != null && !string.IsNullOrWhiteSpace(packet.Binary.DataElement.Base64Data);
                var mediaType = Helpers.MediaAttachmentHelper.IsVideoPath(videoPath) ? "VIDEO" : "IMAGEN";
                videoInfo = $" {mediaType}: {(included ? "SI" : "NO")}";

                if (included && !videoPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // For local files that were attached, the file name is appended after dropping
                    // any query string; for example "/clips/cam1.mp4?x=1" logs "cam1".
                    var fileName = Path.GetFileNameWithoutExtension(videoPath.Split('?')[0]);
                    if (!string.IsNullOrWhiteSpace(fileName))
                    {
                        videoInfo += $" -> {fileName}";
                    }
                }
            }

            string uuidsStr = string.IsNullOrWhiteSpace(uuids) ? "" : $" {uuids}";

            BRAVANIALogger.InfoStatus("CRA Manitou | " + vendor + " | " + packet.ID
                , "Enviando Evento :: " + eventos + videoInfo + uuidsStr);
        }



        /// <summary>
        /// Deletes the media file and a sibling whose name ends in ".temp", cut at the first '.' in
        /// the file name; for example "/data/cam1.mp4" also removes "/data/cam1.temp".
        /// </summary>
        private void DeleteVideo(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    FilesService.DeleteFile(path);
                    // A file name with no '.' makes Substring throw after the main file is
                    // already deleted; the catch below only logs it.
                    string pathTemp = string.Format("{0}.temp", path.Substring(0, path.IndexOf('.', path.Length - Path.GetFileName(path).Length)));
                    FilesService.DeleteFile(pathTemp);
                }
            }
            catch
            {
                BRAVANIALogger.ErrorStatus("CRA Manitou", "sender: DeleteVideo :: manitou_exception_delete_video");
            }
        }

        /// <summary>
        /// Adds the media to the packet when the helper returns data. For video paths with no data
        /// it logs whether the file is missing or empty. In both cases it then logs and sends the
        /// packet, and finally deletes the local source file.
        /// </summary>
        private async Task ProcessAndSendMediaAttachmentAsync(Packet packet, string deviceId, Tuple<int, string> videoAttachment, string? alarmUniqueID, string? vendor, [CallerMemberName] string methodName = "")
        {
            var logPrefix = "CRA Manitou | " + deviceId;
            var (mediaData, extension) = await Helpers.MediaAttachmentHelper.GetMediaAttachmentDataAsync(logPrefix, videoAttachment.Item2, alarmUniqueID);
            
            if (mediaData != null)
            {
                packet.addBinaryData(new Binary(extension, mediaData));
            }
            else if (Helpers.MediaAttachmentHelper.IsVideoPath(videoAttachment.Item2))
            {
                // File.Exists separates a missing video file from one that exists but gave no
                // data, so the log states which cause applied.
                var causeBase = File.Exists(videoAttachment.Item2) ? "Fichero vacío o ilegible al adjuntar el vídeo al envío CRA Manitou" : "No existe el fichero de vídeo al adjuntar el envío CRA Manitou";
                BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=fichero_vacio_o_ilegible_cra | {causeBase} | {Global.UUID_STRING}: {alarmUniqueID} | Canal: {videoAttachment.Item1}");
            }

            logEvents(packet, videoAttachment.Item2, vendor);
            await sendToServerAsync(packet, deviceId, alarmUniqueID);

            // URLs are never deleted. A local file that still exists is removed after the send
            // call returns, whatever its outcome.
            if (!videoAttachment.Item2.StartsWith("http", StringComparison.OrdinalIgnoreCase) && File.Exists(videoAttachment.Item2))
            {
                DeleteVideo(videoAttachment.Item2);
            }
        }

    }
}
