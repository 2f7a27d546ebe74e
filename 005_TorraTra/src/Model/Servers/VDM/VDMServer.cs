/*
 * Turns device event callbacks into VDM XML messages and writes them over TCP to the receiving
 * centre, waiting for a reply to each. The CommType setter controls the connection. CONTINOUS
 * keeps one long-lived client plus a keep-alive timer. DISCONTINOUS opens a client per send inside
 * sendToServerAsync. A failure to connect switches to TIMEOUT and starts a checker timer that
 * probes the server and restores the remembered mode (auxCommType) when it answers. Every event
 * handler and the keep-alive go through sendToServerAsync, which holds a shared semaphore, retries
 * and, when retries run out, sets CommType to TIMEOUT. Handlers that take video attachments embed
 * each non-empty file as media and delete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using TorraTra.Model.Servers.VDM.XML;
using TorraTra.Properties;
using BRAVANIA;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;

namespace TorraTra.Model.Servers.VDM
{
    /// <summary>
    /// VDM Protocol
    /// </summary>
    public sealed class VDMServer : ARCServer
    {
        /// <summary>
        /// The timer of the connection checker
        /// </summary>
        private Timer keepAliveTimer = null;

        /// <summary>
        /// The communication type.
        /// </summary>
        private CommType commType;

        /// <summary>
        /// The communication type setter
        /// </summary>
        public override CommType CommType
        {
            get => commType;
            set
            {
                // Only a real change does anything, so assigning the current mode again neither
                // reconnects nor restarts the timers.
                if (value != commType)
                {
                    commType = value;

                    // auxCommType latches the first mode assigned while it is still NONE. Once it
                    // is set, a request for TIMEOUT is turned back into that latched mode, so a
                    // reconnection is tried first. Trace: with aux CONTINOUS, a failed send
                    // assigns TIMEOUT, commType becomes CONTINOUS again and the block below
                    // reopens the client; only if that throws does the catch leave the field at
                    // TIMEOUT.
                    if (auxCommType == CommType.NONE)
                        auxCommType = commType;
                    else if (commType == CommType.TIMEOUT)
                        commType = auxCommType;

                    // Both timers and the old client are torn down before anything is rebuilt, so
                    // at most one keep-alive timer and one checker timer exist after the setter
                    // runs.
                    try
                    {
                        if (keepAliveTimer != null)
                        {
                            keepAliveTimer.Dispose();
                            keepAliveTimer = null;
                        }

                        // Disposing the checker here is what ends the periodic probing once a mode
                        // switch succeeds.
                        if (theTcpClientConnectionServerCheckerTimer != null)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                            theTcpClientConnectionServerCheckerTimer = null;
                        }

                        if (TcpClient != null)
                            TcpClient.Close();

                        if (commType == CommType.CONTINOUS)
                        {
                            // This TcpClient constructor connects synchronously and throws if the
                            // host is unreachable, which sends control to the catch block below.
                            // ReceiveTimeout makes each acknowledgement read give up after
                            // ACK_TIMEOUT_MS with an IOException.
                            TcpClient = new TcpClient(Address, Port);
                            TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;

                            if (TcpClient != null && keepAliveTimer == null)
                            {
                                // A due time of 0 fires the first keep-alive at once, then every
                                // KEEPALIVE_PERIOD ms. Overlapping ticks are filtered inside
                                // sendKeepAliveAsync, not by the timer.
                                keepAliveTimer = new Timer(async (s) => await sendKeepAliveAsync(), null, 0, KEEPALIVE_PERIOD);
                            }

                            Connected = true;
                        }
                        else if (commType == CommType.DISCONTINOUS)
                        {
                            // In this mode the client is disposed as soon as the using block ends,
                            // so the connection here serves only as a reachability test.
                            // sendToServerAsync opens its own client for each message.
                            using (TcpClient = new TcpClient(Address, Port))
                            {
                                if (TcpClient != null && keepAliveTimer == null)
                                {
                                    keepAliveTimer = new Timer(async (s) => await sendKeepAliveAsync(), null, 0, KEEPALIVE_PERIOD);
                                }

                                Connected = true;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // On any failure the same teardown runs, so no half-built timer or client
                        // survives.
                        if (keepAliveTimer != null)
                        {
                            keepAliveTimer.Dispose();
                            keepAliveTimer = null;
                        }

                        if (theTcpClientConnectionServerCheckerTimer != null)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                            theTcpClientConnectionServerCheckerTimer = null;
                        }

                        if (TcpClient != null)
                            TcpClient.Close();

                        // The field is written directly rather than through the property, because
                        // assigning the property here would re-enter this setter. Leaving the
                        // field at TIMEOUT means a later assignment of the latched mode counts as
                        // a change and triggers a reconnect.
                        commType = CommType.TIMEOUT;
                        // The error is logged only on the transition from connected to failed, so
                        // repeated failures while offline do not flood the log.
                        if (Connected)
                            BRAVANIALogger.Error("VDMServer | CommType", e);

                        Connected = false;

                        // The checker first runs after CHECK_SERVER_TIMER ms and then repeats at
                        // that period until a probe succeeds.
                        theTcpClientConnectionServerCheckerTimer = new Timer(ServerConnectionCheckerTimerCallback, null, CHECK_SERVER_TIMER, CHECK_SERVER_TIMER);
                    }
                }
            }
        }

        /// <summary>
        /// Checks if the ARC is online
        /// </summary>
        protected override void ServerConnectionCheckerTimerCallback(object aMessage)
        {
            // The probe uses its own short-lived client, so it never touches the shared TcpClient
            // used for events.
            try
            {
                byte[] keepAliveMessageBytes = new KeepAliveMessage().serialize();

                using (TcpClient aTcpClient = new TcpClient(Address, Port))
                {
                    // The probe waits at most 3000 ms for a reply. On timeout, Read throws
                    // IOException and control goes to the catch below.
                    aTcpClient.ReceiveTimeout = 3000;
                    using (NetworkStream ns = aTcpClient.GetStream())
                    {
                        ns.Write(keepAliveMessageBytes, 0, keepAliveMessageBytes.Length);

                        Byte[] recvBuffer = new Byte[256];
                        // The reply's content is not inspected; any bytes returned within the
                        // timeout count as the server being up.
                        ns.Read(recvBuffer, 0, recvBuffer.Length);
                    }
                    Connected = true;
                    // Assigning the property runs the setter. Because the field is still TIMEOUT,
                    // the setter treats this as a change, disposes the checker timer and reopens
                    // the latched mode. A failed reopen leaves TIMEOUT and a new checker timer,
                    // which is kept.
                    CommType = auxCommType;

                    if (theTcpClientConnectionServerCheckerTimer != null && commType != CommType.TIMEOUT)
                        theTcpClientConnectionServerCheckerTimer.Dispose();
                }
            }
            catch (Exception e)
            {
                // The checker timer stays alive on failure, so the probe repeats on its next tick.
                Connected = false;
                BRAVANIALogger.Debug("ARC ServerConnection | VDMServer", $" VDM SERVER {Address}:{Port} IS OFFLINE. EXCEPTION {e.StackTrace}");
            }
        }

        /// <summary>
        ///     Creates a new instance of the server.
        /// </summary>
        /// <param name="anAddress">           The dns / ipv4 / ipv6 address. </param>
        /// <param name="aPort">               The tcp port. </param>
        /// <param name="aLineNumber">         Line number. </param>
        /// <param name="aTestID">             [opt] identifier for the a test. </param>
        /// <param name="aTestFrequency">  [opt] length of the a timespan. </param>
        /// <param name="anEnabled">           [opt] true if an enabled. </param>
        public VDMServer(IFilesService filesService, string anAddress, int aPort, int aLineNumber,
            string aTestID = null, int aTestFrequency = -1, bool anEnabled = true) : base(anAddress, aPort, aLineNumber, aTestID, aTestFrequency, anEnabled, false, filesService)
        {

        }
        #region Events

        /// <summary>
        /// Method that reports that a camera is disconnected or connected from the server.
        /// </summary>
        public override async Task deviceOnlineStatusChange(string deviceId, ConnectivityLevel aConnectivityLevel, string alarmUniqueID = null, string vendor = null)
        {
            // When the server is disabled, events are dropped, not queued; nothing is sent later.
            if (Enabled)
            {
                EventMessage anEventMessage = null;

                // Only ONLINE maps to the online code; every other connectivity level is reported
                // as offline.
                switch (aConnectivityLevel)
                {
                    case ConnectivityLevel.ONLINE:
                        anEventMessage = new EventMessage(Event.EVCODE_DEVICE_ONLINE, deviceId);
                        break;
                    default:
                        anEventMessage = new EventMessage(Event.EVCODE_DEVICE_OFFLINE, deviceId);
                        break;
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports the arming/disarming from the server.
        /// </summary>
        public override async Task handleArmedEvent(string deviceId, bool armed, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage = null;

                if (armed)
                {
                    // The flag is also sent as text, so the third field is "True" or "False" from
                    // bool.ToString.
                    anEventMessage = new EventMessage(Event.EVCODE_ARMED_ON, deviceId, armed.ToString());
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_ARMED_OFF, deviceId, armed.ToString());
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status of a camera from the server.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                // One message is sent per tuple, in list order, each awaited before the next, so
                // an empty changeset sends nothing. Item1 goes out as text, Item2 picks ON or OFF,
                // and Item3 is not read.
                foreach (Tuple<int, bool, int> change in aChangeset)
                {
                    EventMessage anEventMessage = null;

                    if (change.Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_ALARM_ON, deviceId, change.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_ALARM_OFF, deviceId, change.Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports an unrecognized event and a changeset. This is purely for software status since physical alarm panels are analog and can't detect them.
        /// </summary>
        public override async Task handleUnrecEvent(string deviceId, List<Tuple<int, bool, int>> changeset, string vendor = null)
        {
            if (Enabled)
            {
                foreach (Tuple<int, bool, int> change in changeset)
                {
                    // Only entries whose Item2 is true are reported; false entries are skipped
                    // without a message.
                    if (change.Item2)
                    {
                        EventMessage anEventMessage = new EventMessage(Event.EVCODE_DEVICE_UNREC, deviceId, change.Item1.ToString());

                        await sendToServerAsync(anEventMessage);
                    }
                }
            }
        }
        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a video attachment of a camera from the server.
        /// </summary>
        public override async Task handleAlarmEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage;
                // The single change picks ON or OFF as in the changeset overload. All attachments
                // then go into this one message.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_ALARM_ON, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_ALARM_OFF, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }

                // Each attachment pairs a number (Item1, sent as text) with a file path (Item2).
                // The media type is the extension without its dot, so "clip.mp4" becomes "mp4". A
                // missing file is skipped, and a zero-byte file is deleted without being attached.
                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            // The file is deleted right after reading, before the send, so the
                            // clip is gone from disk even if the send later fails.
                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        // Only IOException is caught. The loop moves on to the next attachment,
                        // and the event is still sent with whatever media was attached.
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleAlarmEvent)}", e);
                    }
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a hard disk error of a camera from the server.
        /// </summary>
        public override async Task handleHardDiskEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                // The hard disk error state maps to ON or OFF per tuple, one message each, in
                // order.
                foreach (Tuple<int, bool, int> change in aChangeset)
                {
                    EventMessage anEventMessage = null;

                    if (change.Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_HDD_ERROR_ON, deviceId, change.Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_HDD_ERROR_OFF, deviceId, change.Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a video loss of a camera from the server.
        /// </summary>
        public override async Task handleVideoLossEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                // Video loss follows the same per-tuple ON or OFF pattern, awaiting each send
                // before the next.
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_VIDEO_LOSS_ON, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_VIDEO_LOSS_OFF, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a video masking of a camera from the server.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                // Masking uses the same per-tuple ON or OFF pattern as the other changesets.
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_VIDEO_MASK_ON, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_VIDEO_MASK_OFF, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a video masking (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleVideoMaskingEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage;
                // Attachments are read, embedded and deleted exactly as in the video alarm
                // overload.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_VIDEO_MASK_ON, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_VIDEO_MASK_OFF, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleVideoMaskingEvent)}", e);
                    }
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a motion detection of a camera from the server.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                // Item2 is ignored here: every entry, true or false, is reported as movement
                // detected.
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    anEventMessage = new EventMessage(Event.EVCODE_MOVEMENT_DETECTED_ON, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a motion detection (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleMotionDetectionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage;
                // As in the changeset overload, the state flag does not affect the code; only
                // Item1 and the attachments shape the message.
                anEventMessage = new EventMessage(Event.EVCODE_MOVEMENT_DETECTED_ON, deviceId, aChange.Item1.ToString(), alarmUniqueID);

                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleMotionDetectionEvent)}", e);
                    }
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a line crossing of a camera from the server.
        /// </summary>
        public override async Task handleLineCrossingEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    // Both branches build the same line crossing code, so the state value does not
                    // change the message; each tuple still produces one send.
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_LINE_CROSSING, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_LINE_CROSSING, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a line crossing (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleLineCrossingEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage = null;
                // The state value does not change the event code. The attachments are handled as
                // in the other video overloads.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_LINE_CROSSING, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_LINE_CROSSING, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleLineCrossingEvent)}", e);
                    }
                }
                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a exit region of a camera from the server.
        /// </summary>
        public override async Task handleExitRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    // Exit region sends one message per tuple with the same code whatever Item2
                    // holds.
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_EXIT_REGION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_EXIT_REGION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a exit region (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleExitRegionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage = null;
                // Either state yields the exit region code, followed by the shared attachment
                // handling.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_EXIT_REGION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_EXIT_REGION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleExitRegionEvent)}", e);
                    }
                }

                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a enter region of a camera from the server.
        /// </summary>
        public override async Task handleEnterRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    // Enter region sends one message per tuple with the same code for either
                    // state.
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_ENTER_REGION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_ENTER_REGION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a enter region (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleEnterRegionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage = null;
                // Either state yields the enter region code, and the clips are read, embedded and
                // deleted before sending.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_ENTER_REGION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_ENTER_REGION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }

                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleEnterRegionEvent)}", e);
                    }
                }
                await sendToServerAsync(anEventMessage);
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a intrusion of a camera from the server.
        /// </summary>
        public override async Task handleIntrusionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                for (int i = 0; i < aChangeset.Count; i++)
                {
                    EventMessage anEventMessage = null;
                    // Intrusion sends one message per tuple with the same code for either state.
                    if (aChangeset[i].Item2)
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_INTRUSION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }
                    else
                    {
                        anEventMessage = new EventMessage(Event.EVCODE_INTRUSION, deviceId, aChangeset[i].Item1.ToString(), alarmUniqueID);
                    }

                    await sendToServerAsync(anEventMessage);
                }
            }
        }

        /// <summary>
        /// Method that reports a changeset with an alarm status that comes with a intrusion (and a video attachment) of a camera from the server.
        /// </summary>
        public override async Task handleIntrusionEvent(string deviceId, Tuple<int, bool, int> aChange, List<Tuple<int, string>> aVideoAttachments, string alarmUniqueID = null, string vendor = null)
        {
            if (Enabled)
            {
                EventMessage anEventMessage = null;
                // Either state yields the intrusion code, and attachments are handled as in the
                // other video overloads.
                if (aChange.Item2)
                {
                    anEventMessage = new EventMessage(Event.EVCODE_INTRUSION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }
                else
                {
                    anEventMessage = new EventMessage(Event.EVCODE_INTRUSION, deviceId, aChange.Item1.ToString(), alarmUniqueID);
                }


                foreach (Tuple<int, string> attachment in aVideoAttachments)
                {
                    try
                    {
                        if (File.Exists(attachment.Item2))
                        {
                            byte[] fileData = File.ReadAllBytes(attachment.Item2);

                            if (fileData.Length > 0)
                                anEventMessage.addMedia(new Media(Path.GetExtension(attachment.Item2).Replace(".", ""), attachment.Item1.ToString(), fileData));

                            File.Delete(attachment.Item2);
                        }
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {deviceId} | {nameof(handleIntrusionEvent)}", e);
                    }
                }
                await sendToServerAsync(anEventMessage);
            }
        }


        /// <summary>
        ///     Sends the keep alive.
        /// </summary>
        private async Task sendKeepAliveAsync()
        {
            // Keep-alives stop while the server is disabled, although the timer keeps ticking.
            if (!Enabled) return;

            // evita que se solapen 2 KeepAlives
            if (Interlocked.CompareExchange(ref keepAliveRunning, 1, 0) != 0)
                return;

            // The flag is cleared in finally, so an exception during the send cannot block every
            // later keep-alive.
            try
            {
                await sendToServerAsync(new KeepAliveMessage());
            }
            finally
            {
                Interlocked.Exchange(ref keepAliveRunning, 0);
            }
        }

        /// <summary>
        /// Logs an event message that has been sent to the server
        /// </summary>
        /// <param name="message">sent message</param>
        private static void LogVdmEventSentIfApplicable(Message message)
        {
            // Keep-alives and any message without an event element are not logged, so the status
            // log shows only real events.
            if (message is not EventMessage evt || evt.eventElement == null)
                return;

            var e = evt.eventElement;

            // Missing device or type values are shown as "?" instead of failing the log line.
            var id = e.device?.id ?? "?";
            var eventType = e.type ?? "?";
            var eventSrc = e.device?.eventSrc;
            var rawNo = e.rawNo;

            // Video is marked "SI" when at least one media element was attached, otherwise "NO".
            var hasVideo = (e.mediaElements != null && e.mediaElements.Count > 0) ? "SI" : "NO";
            // The UUID segment is added only when rawNo has visible text, so blank identifiers
            // leave no trailing label.
            var uuidPart = string.IsNullOrWhiteSpace(rawNo) ? "" : $" UUID: {rawNo}";

            var srcPortion = string.IsNullOrWhiteSpace(eventSrc) ? $"{eventType} Id: {id}" : $"{eventType} Id: {id} Src: {eventSrc}";
            BRAVANIALogger.InfoStatus("CRA VDM | " + id, $"Enviando Evento :: {srcPortion} Video: {hasVideo}{uuidPart}");
        }
        private async Task sendToServerAsync(Message message)
        {
            // The message is serialized once, before taking the semaphore, so every retry resends
            // identical bytes.
            byte[] messageBytes = message.serialize();
            // While the link is down there is no client to send on; the message is dropped and
            // only the checker timer brings the link back.
            if (commType == CommType.TIMEOUT)
                return;
            try
            {
                // theNetSem lets only one send, keep-alives included, run at a time, so writes and
                // their replies on the shared client do not interleave.
                await theNetSem.WaitAsync();

                bool anIsRejected = true;
                bool anIsTimeout = false;
                // The outer loop ends when an attempt gets a reply (anIsRejected false) or when a
                // full round of retries fails (anIsTimeout true).
                while (anIsRejected && !anIsTimeout)
                {
                    try
                    {
                        bool anIsResponseReceived = false;
                        //Sends the message until it is confirmed or the number of retries is reached
                        int aNumberRetries = 0;
                        // Each failed write or read uses up one retry. For example, if MAX_RETRIES
                        // were 3, three consecutive IOExceptions would leave the loop with
                        // anIsRejected still true.
                        while (!anIsResponseReceived && aNumberRetries < MAX_RETRIES)
                        {
                            // In DISCONTINOUS mode every attempt opens a fresh client with the
                            // acknowledgement timeout. CONTINOUS reuses the client opened by the
                            // CommType setter.
                            if (commType == CommType.DISCONTINOUS)
                            {
                                TcpClient = new TcpClient(Address, Port);
                                TcpClient.ReceiveTimeout = ACK_TIMEOUT_MS;
                            }

                            // The flag is cleared before the attempt, so it stays false only if
                            // neither catch below runs.
                            anIsRejected = false;
                            try
                            {
                                // Write and read share one stream, and the read waits for the
                                // server's reply, bounded by ReceiveTimeout because it is
                                // synchronous.
                                await TcpClient.GetStream().WriteAsync(messageBytes, 0, messageBytes.Length);

                                Byte[] recvBuffer = new Byte[512];

                                // Número de bytes leídos desde el servidor VDM
                                int bytesRead = TcpClient.GetStream().Read(recvBuffer, 0, recvBuffer.Length);
                                // Any completed read counts as a reply, including one that returns
                                // 0 bytes; the attempt is then not retried.
                                anIsResponseReceived = true;
                                LogVdmEventSentIfApplicable(message);

                                // The reply is trimmed to the bytes actually read. Anything beyond
                                // 512 bytes is not read by this call.
                                Byte[] finalvdmServerResponse = new Byte[bytesRead];
                                Buffer.BlockCopy(recvBuffer, 0, finalvdmServerResponse, 0, bytesRead);

                                // El Parse es computacionalmente costoso...
                                // ... comprueba que la respuesta desde el cliente sea un XML válido
                                try
                                {
                                    // The parsed document is discarded. An invalid reply is only
                                    // logged and does not count as a rejection or trigger a retry.
                                    XDocument.Parse(System.Text.Encoding.ASCII.GetString(finalvdmServerResponse));
                                }
                                catch (XmlException xe)
                                {
                                    BRAVANIALogger.Error($"{nameof(VDMServer)} | {nameof(sendToServerAsync)}", xe);
                                }
                            }
                            catch (InvalidOperationException e)
                            {
                                // GetStream throws InvalidOperationException when the client is
                                // not connected, so it is treated like a failed send and counts as
                                // a retry.
                                anIsRejected = true;
                                ++aNumberRetries;
                                BRAVANIALogger.Error($"{nameof(VDMServer) + " | " + nameof(sendToServerAsync)}" + Resources.MessageConectionToServerFailed, e);
                            }
                            catch (IOException e)
                            {
                                // An IOException covers both a broken write and a read that hit
                                // ReceiveTimeout. Both cost one retry.
                                anIsRejected = true;
                                ++aNumberRetries;
                                BRAVANIALogger.Error($"{nameof(VDMServer) + " | " + nameof(sendToServerAsync)}" + Resources.MessageConectionToServerFailed, e);
                            }
                            finally
                            {
                                //sale de un envío discontinuo: cierra la ventana SIEMPRE (DISCONTINOUS)
                                if (commType == CommType.DISCONTINOUS && TcpClient != null)
                                {
                                    // Errors while closing are only logged at debug level.
                                    // TcpClient is set to null either way, so the next attempt
                                    // opens a new client.
                                    try
                                    {
                                        TcpClient.Dispose();
                                    }
                                    catch (Exception ignore) { BRAVANIALogger.Debug("CRA VDM | sendToServerAsync | finally", "Error al cerrar TcpClient", ignore); }
                                    finally { TcpClient = null; }
                                }
                            }
                        }

                        //If no response is received from the server the device is assumed to be disconnected
                        if (anIsRejected)
                        {
                            // Running out of retries marks the server as disconnected before the
                            // mode switch.
                            Connected = !anIsRejected;
                            // Assigning TIMEOUT runs the setter, which tries an immediate
                            // reconnect in the latched mode and, if that fails, starts the checker
                            // timer. All of this happens while the semaphore is still held.
                            CommType = CommType.TIMEOUT;
                            //Exits the while loop
                            anIsTimeout = true;
                        }
                        
                    }
                    catch (SocketException e)
                    {
                        // A SocketException, such as one from opening the per-message client, is
                        // logged and ends the send in TIMEOUT, like running out of retries.
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {nameof(sendToServerAsync)}", e);
                        CommType = CommType.TIMEOUT;
                        anIsTimeout = true;
                    }
                    catch (IOException e)
                    {
                        BRAVANIALogger.Error($"{nameof(VDMServer)} | {nameof(sendToServerAsync)}", e);
                    }
                    finally
                    {
                        // This runs after every outer pass, so Connected ends up reflecting the
                        // outcome of the last attempt, unless the pass ended in TIMEOUT, where the
                        // CommType setter's reconnect decides it.
                        if (!anIsTimeout)
                            Connected = !anIsRejected;
                    }
                }
            }
            finally
            {
                // The semaphore is released even when an exception escapes, so later sends are not
                // blocked.
                theNetSem.Release();
            }
        }
        #endregion
        #region Dispose
        protected override void Dispose(bool disposing)
        {
            // The Disposed flag makes a second call do nothing.
            if (!Disposed)
            {
                if (disposing)
                {
                    // Only the keep-alive timer is released here; the checker timer and the client
                    // are not touched in this method.
                    if (keepAliveTimer != null)
                    {
                        keepAliveTimer.Dispose();
                        keepAliveTimer = null;
                    }
                }

                // The base is always called with true, whatever value of disposing this override
                // received.
                base.Dispose(true);
            }
        }
        #endregion
    }
}
