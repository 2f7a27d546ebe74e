/*
 * Turns device events into SBN-ARC XML documents and sends them to one receiving centre over a
 * long-lived TcpClient, reading one reply per message. Each public handler builds a Document whose
 * events share a number derived from the alarm GUID. The video variants then add clips through
 * ProcessMediaAttachmentAsync, and every handler hands the document to sendToServerAsync, which
 * runs sends one at a time through theNetSem and retries up to MAX_RETRIES times. The CommType
 * setter owns the connection: CONTINOUS opens the socket and starts a keep-alive timer that pushes
 * AliveDocuments through the same send path, while a failed connect leaves the mode at TIMEOUT
 * with a checker timer probing the server on a separate socket. When a probe succeeds, the checker
 * restores the saved mode through the setter, which reopens the session; Connected, the mode, the
 * TcpClient and both timers are shared between timer threads and caller threads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using BRAVANIA;
using static BRAVANIA.DeviceLib.DeviceDataStructure;
using BRAVANIA.Services.Interfaces;
using TorraTra.Model.Servers.Helpers;
using TorraTra.Model.Servers.SBN.XML;

namespace TorraTra.Model.Servers.SBN
    {
        /// <summary>
        /// Servidor SBN-ARC que usa directamente las clases de la librería BRAVANIA.
        /// </summary>
        public sealed class SBNServer : ARCServer
        {
            #region vars
            /// <summary>
            /// Fires sendKeepAliveAsync every KEEPALIVE_PERIOD ms while the continuous session is
            /// open; it is created only by the CommType setter after a successful connect, and
            /// disposed on every mode change, on connect failure and in Dispose.
            /// </summary>
            private Timer? keepAliveTimer;
            #endregion

            #region Constructor
            /// <summary>
            /// Passes everything to ARCServer; no connection is opened here, that only happens once
            /// CommType is set to CONTINOUS.
            /// </summary>
            public SBNServer(IFilesService filesService, string address, int port, int lineNumber, string? testID = null, int testFrequency = -1, bool enabled = true)
                : base(address, port, lineNumber, testID, testFrequency, enabled, false, filesService)
            {
            }
            #endregion

            #region properties
            /// <summary>
            /// Backing field for CommType; sendToServerAsync, SyncConnectedFromTcpSession and the
            /// checker callback read it through the property, so its value gates every send.
            /// </summary>
            private CommType commType;
            /// <summary>
            /// CommType: NONE, TIMEOUT or CONTINOUS
            /// </summary>
            public override CommType CommType
            {
                get
                {
                    return commType;
                }
                // Changing the mode tears down and rebuilds the whole connection: both timers are
                // disposed and the current TcpClient closed before anything new is opened, so at
                // most one keep-alive timer and one session exist. Setting the value it already
                // holds does nothing at all.
                set
                {

                    if (value != commType)
                    {
                        commType = value;
                        // auxCommType keeps the first value assigned while it was still NONE and
                        // acts as the mode to return to. Example: with auxCommType NONE, setting
                        // CONTINOUS stores CONTINOUS in both; a later set to TIMEOUT turns
                        // commType straight back into CONTINOUS here, so the code below reconnects
                        // at once, and only a failed connect in the catch leaves the mode at
                        // TIMEOUT.
                        if (auxCommType == Servers.CommType.NONE)
                            auxCommType = commType;
                        else if (commType == Servers.CommType.TIMEOUT)
                            commType = auxCommType;

                        try
                        {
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

                            // Closed before reconnecting so an old socket is never left open
                            // beside the new one; when the resulting mode is not CONTINOUS nothing
                            // is reopened and Connected is left as it was.
                            TcpClientContinuous?.Close();

                            if (commType == Servers.CommType.CONTINOUS)
                            {
                            // The TcpClient(host, port) constructor connects synchronously, so the
                            // setter blocks its caller until the connect succeeds or throws; a
                            // refused or unreachable server lands in the catch below. The receive
                            // timeout starts at the value GetAckTimeoutMs gives for an empty
                            // payload.
                            TcpClientContinuous = new TcpClient(Address, Port)
                            {
                                ReceiveTimeout = GetAckTimeoutMs(0)
                            };

                                if (TcpClientContinuous != null)
                                {
                                    if (keepAliveTimer == null)
                                    {
                                    // The async lambda runs on a threading Timer and nobody awaits
                                    // it, so the try/catch keeps exceptions from escaping the
                                    // async void body, where they would be rethrown on the thread
                                    // pool and end the process. A due time of 0 sends the first
                                    // keep-alive right after connecting.
                                    keepAliveTimer = new Timer(async (s) =>
                                    {
                                        try
                                        {
                                            await sendKeepAliveAsync();
                                        }
                                        catch (Exception e)
                                        {
                                            BRAVANIALogger.Error("CRA SBN | Timer", "Timer execution error", e);
                                        }
                                    }, null, 0, KEEPALIVE_PERIOD);
                                    }
                                }

                                // Set true here only once the socket is open; sendToServerAsync
                                // refuses to send while Connected is false.
                                Connected = true;
                            }

                        }
                        catch (Exception e)
                        {
                            // Connect failure path: everything opened above is discarded so the
                            // server ends in TIMEOUT with no session and no keep-alive.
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


                            if (TcpClientContinuous != null)
                                TcpClientContinuous.Close();

                            // Written to the field rather than the property so the setter is not
                            // re-entered; auxCommType still holds the mode the checker will
                            // restore.
                            commType = Servers.CommType.TIMEOUT;

                            // Logged only when Connected was true, so a connect failure while
                            // already marked disconnected stays silent.
                            if (Connected)
                                BRAVANIALogger.Error("CRA SBN | CommType", e);

                            Connected = false;
                            // The checker first fires after CHECK_SERVER_TIMER ms and then every
                            // CHECK_SERVER_TIMER ms until a probe succeeds.
                            theTcpClientConnectionServerCheckerTimer = new Timer(ServerConnectionCheckerTimerCallback,
                                null, CHECK_SERVER_TIMER, CHECK_SERVER_TIMER);
                        }
                    }
                }
            }

            /// <summary>
            /// Reconnection probe run by the checker timer while the mode is TIMEOUT: it opens its
            /// own short-lived TcpClient instead of the shared session, writes one serialized
            /// AliveDocument, waits up to 3000 ms for a reply of at most 256 bytes whose content is
            /// never inspected, and closes the socket.
            /// </summary>
            protected override void ServerConnectionCheckerTimerCallback(object? aMessage)
            {
                try
                {
                    AliveDocument? doc = new();
                    byte[] docBytes = doc.serialize();


                    using (TcpClient? cli = new TcpClient(Address, Port))
                    {
                        cli.ReceiveTimeout = 3000;
                        using (NetworkStream? stream = cli.GetStream())
                        {
                            stream.Write(docBytes, 0, docBytes.Length);

                            byte[] ackResponse = new byte[256];
                            // Read returns when data arrives or the peer closes; a timeout
                            // surfaces as an IOException, which falls into the generic catch and
                            // marks the server disconnected.
                            stream.Read(ackResponse, 0, ackResponse.Length);
                        }
                        // Getting here only needs the write to succeed and the read to return,
                        // even with zero bytes. When auxCommType differs from the current mode,
                        // assigning it through the property runs the setter, which disposes this
                        // checker timer, reopens the continuous session and restarts the
                        // keep-alive; if that reconnect fails the setter returns to TIMEOUT and
                        // schedules a new checker, which is kept.
                        Connected = true;
                        CommType = auxCommType;
                        if (theTcpClientConnectionServerCheckerTimer != null && commType != Servers.CommType.TIMEOUT)
                        {
                            theTcpClientConnectionServerCheckerTimer.Dispose();
                        }
                    }


                }
                catch (SocketException se)
                {
                    // Refused or unreachable connections end here; Connected is left unchanged and
                    // the timer keeps probing on its next tick.
                    BRAVANIALogger.ErrorStatus("CRA SBN | TEST", $"sender: ServerConnectionCheckerTimerCallback :: socket_error_code {se.SocketErrorCode.ToString()} :: Error con el ping :: UUID TEST");
                }
                catch (Exception e)
                {
                    // Any other failure, including a reply timeout, marks the server disconnected;
                    // the timer stays armed.
                    BRAVANIALogger.Error("CRA SBN | TEST", $"sender: ServerConnectionCheckerTimerCallback :: generic_exception :: Server {Address}:{Port} not connected", e);
                    Connected = false;
                }
            }

            #endregion
            #region work
            /// <summary>
            /// Sends one event: EVCODE_DEVICE_ONLINE for ConnectivityLevel.Connected and
            /// EVCODE_DEVICE_OFFLINE for every other level. Nothing is built or sent while Enabled
            /// is false.
            /// </summary>
            public async override Task deviceOnlineStatusChange(string deviceID, ConnectivityLevel connectivityLevel, string? alarmUniqueID = null, string? vendor = null)
            {

                if (Enabled)
                {

                    Document? doc = new Document();
                    // Every event in a document carries this same number; an absent or unparsable
                    // GUID gives 0.
                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);
                    switch (connectivityLevel)
                    {
                        case ConnectivityLevel.Connected:
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_DEVICE_ONLINE, "0", "0"));

                            break;
                        default:
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_DEVICE_OFFLINE, "0", "0"));
                            break;
                    }
                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }

            }
            /// <summary>
            /// Handle event Unrec
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="changeset"></param>
            public async override Task handleUnrecEvent(string deviceId, List<Tuple<int, bool, int>> changeset, string? vendor = null)
            {

                // Only entries whose Item2 is true produce an EVCODE_DEVICE_UNREC event; false
                // entries are dropped, and a changeset with no true entry still sends a document
                // with no events.
                if (Enabled)
                {
                    Document? doc = new Document();

                    // Passing null yields 0, because Guid.TryParse fails on null, so unrec events
                    // never carry a GUID-derived number.
                    uint eventNumber = SumOfGUIDCharacters(null);


                    foreach (var change in changeset)
                    {
                        if (change.Item2)
                        {
                            // Item1 travels as text in the fourth argument; Item3 of the tuple is
                            // not read by any handler in this class.
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_DEVICE_UNREC, change.Item1.ToString(), "0"));
                        }
                    }
                    // alarmUniqueID is null here, so the send's log line has no UUID segment.
                    await sendToServerAsync(doc, deviceId, null, vendor: vendor);
                }

            }

            /// <summary>
            /// Handle event Armed
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="armed"></param>
            public async override Task handleArmedEvent(string deviceId, bool armed, string? alarmUniqueID = null, string? vendor = null)
            {

                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    // One event either way: EVCODE_ARMED_ON or EVCODE_ARMED_OFF, with the boolean
                    // itself also sent as text, so true goes out as "True" and false as "False".
                    if (armed)
                    {
                        doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_ARMED_ON, armed.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_ARMED_OFF, armed.ToString(), "0"));
                    }

                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }

            }
            /// <summary>
            /// Handle event Alarm
            /// </summary>
            /// <param name="deviceID"></param>
            /// <param name="changeset"></param>
            public async override Task handleAlarmEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Each change becomes its own event, all sharing one event number and sent
                // together in one document. Example: changes (1, true) and (2, false) produce
                // ALARM_ON with "1" and ALARM_OFF with "2".
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    foreach (var change in changeset)
                    {
                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ALARM_ON, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ALARM_OFF, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }
            }
            public async override Task handleAlarmEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // Single change with media: the event is added first, then each attachment is
                // fetched and appended as a Media object in list order, and everything goes out in
                // one message.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);

                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ALARM_ON, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ALARM_OFF, change.Item1.ToString(), "0"));
                    }



                    foreach (var videoAttachment in videoAttachments)
                    {
                        // Awaited one at a time; each call may delete the local clip file after
                        // reading it, whether or not its data could be attached.
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    // Releases the clip bytes held by the document once the send has finished or
                    // given up; sendToServerAsync has already serialized them by then.
                    doc.ClearMediaContent();
                    doc = null;
                }
            }
            /// <summary>
            /// Handle event HardDisk
            /// </summary>
            /// <param name="deviceID"></param>
            /// <param name="changeset"></param>
            public async override Task handleHardDiskEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Item2 true maps to EVCODE_HDD_ERROR_ON and false to EVCODE_HDD_ERROR_OFF, one
                // event per entry.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    foreach (var change in changeset)
                    {
                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_HDD_ERROR_ON, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_HDD_ERROR_OFF, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }

            }


            /// <summary>
            /// Handle event Video Loss
            /// </summary>
            /// <param name="deviceID"></param>
            /// <param name="changeset"></param>
            public async override Task handleVideoLossEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Same pattern as the alarm changeset: one VIDEO_LOSS_ON or VIDEO_LOSS_OFF event
                // per entry, all in one document.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    for (int cont = 0; cont < changeset.Count; cont++)
                    {
                        var change = changeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_LOSS_ON, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_LOSS_OFF, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }



            /// <summary>
            /// Handle event Video Masking
            /// </summary>
            /// <param name="deviceID"></param>
            /// <param name="changeset"></param>
            public async override Task handleVideoMaskingEvent(string deviceID, List<Tuple<int, bool, int>> changeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // One VIDEO_MASK_ON or VIDEO_MASK_OFF event per entry, all sharing the
                // GUID-derived number.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    for (int cont = 0; cont < changeset.Count; cont++)
                    {
                        var change = changeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_MASK_ON, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_MASK_OFF, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleVideoMaskingEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // Single masking change plus clips; media is cleared from the document after
                // sending, as in the alarm variant.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_MASK_ON, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_VIDEO_MASK_OFF, change.Item1.ToString(), "0"));
                    }



                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }

            /// <summary>
            /// Handle event Movement Detected
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="aChangeset"></param>
            public async override Task handleMotionDetectionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Every entry becomes EVCODE_MOVEMENT_DETECTED_ON whatever its Item2, so a change
                // with Item2 false is sent as another detection.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    for (int cont = 0; cont < aChangeset.Count; cont++)
                    {
                        var change = aChangeset[cont];


                        doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_MOVEMENT_DETECTED_ON, change.Item1.ToString(), "0"));
                    }
                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleMotionDetectionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // Item2 is not read here either; the one event is always MOVEMENT_DETECTED_ON,
                // followed by any clips.
                if (Enabled)
                {
                    Document? doc = new Document();


                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_MOVEMENT_DETECTED_ON, change.Item1.ToString(), "0"));


                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }



            /// <summary>
            /// Handle event Line Crossing
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="aChangeset"></param>
            public async override Task handleLineCrossingEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Both branches add EVCODE_LINE_CROSSING with identical arguments, so Item2 does
                // not change the message; only the number of entries matters.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    for (int cont = 0; cont < aChangeset.Count; cont++)
                    {
                        var change = aChangeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_LINE_CROSSING, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_LINE_CROSSING, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleLineCrossingEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // As in the changeset variant, both branches give the same EVCODE_LINE_CROSSING
                // event; the clips follow it in the same document.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_LINE_CROSSING, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_LINE_CROSSING, change.Item1.ToString(), "0"));
                    }


                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }

            /// <summary>
            /// Handle event Exit Region
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="aChangeset"></param>
            public async override Task handleExitRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Both branches emit EVCODE_EXIT_REGION, so there is one identical-code event per
                // entry regardless of Item2.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    for (int cont = 0; cont < aChangeset.Count; cont++)
                    {
                        var change = aChangeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_EXIT_REGION, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_EXIT_REGION, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleExitRegionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // One EVCODE_EXIT_REGION event whatever Item2 says, then the clips, then a single
                // send.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_EXIT_REGION, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_EXIT_REGION, change.Item1.ToString(), "0"));
                    }



                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }

            /// <summary>
            /// Handle event Enter Region
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="aChangeset"></param>
            public async override Task handleEnterRegionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Both branches emit EVCODE_ENTER_REGION; each entry gives one event carrying its
                // Item1.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);

                    for (int cont = 0; cont < aChangeset.Count; cont++)
                    {
                        var change = aChangeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_ENTER_REGION, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_ENTER_REGION, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleEnterRegionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // One EVCODE_ENTER_REGION event regardless of Item2, then the clips in list order.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ENTER_REGION, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_ENTER_REGION, change.Item1.ToString(), "0"));
                    }



                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }

            /// <summary>
            /// Handle event Intrusion
            /// </summary>
            /// <param name="deviceId"></param>
            /// <param name="aChangeset"></param>
            public async override Task handleIntrusionEvent(string deviceId, List<Tuple<int, bool, int>> aChangeset, string? alarmUniqueID = null, string? vendor = null)
            {

                // Both branches emit EVCODE_INTRUSION, one event per entry.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);

                    for (int cont = 0; cont < aChangeset.Count; cont++)
                    {
                        var change = aChangeset[cont];

                        if (change.Item2)
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_INTRUSION, change.Item1.ToString(), "0"));
                        }
                        else
                        {
                            doc.addEvent(new Event(eventNumber, deviceId, Event.EVCODE_INTRUSION, change.Item1.ToString(), "0"));
                        }
                    }
                    await sendToServerAsync(doc, deviceId, alarmUniqueID: alarmUniqueID, vendor: vendor);
                }


            }
            public async override Task handleIntrusionEvent(string deviceID, Tuple<int, bool, int> change, List<Tuple<int, string>> videoAttachments, string? alarmUniqueID = null, string? vendor = null)
            {

                // One EVCODE_INTRUSION event regardless of Item2, then the clips, then one send
                // and the media cleanup.
                if (Enabled)
                {
                    Document? doc = new Document();

                    uint eventNumber = SumOfGUIDCharacters(alarmUniqueID);


                    if (change.Item2)
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_INTRUSION, change.Item1.ToString(), "0"));
                    }
                    else
                    {
                        doc.addEvent(new Event(eventNumber, deviceID, Event.EVCODE_INTRUSION, change.Item1.ToString(), "0"));
                    }



                    foreach (var videoAttachment in videoAttachments)
                    {
                        await ProcessMediaAttachmentAsync(doc, eventNumber, deviceID, videoAttachment, alarmUniqueID);
                    }

                    await sendToServerAsync(doc, deviceID, alarmUniqueID: alarmUniqueID, vendor: vendor);
                    doc.ClearMediaContent();
                    doc = null;
                }


            }







            /// <summary>
            /// Envía un keep-alive al servidor SBN.
            /// </summary>
            private async Task sendKeepAliveAsync()
            {

                // keepAliveRunning works as a 0/1 flag: CompareExchange sets it to 1 only if it
                // was 0, so a tick that fires while the previous keep-alive is still waiting on
                // the semaphore or the ack is skipped instead of queuing another.
                if (Enabled && Interlocked.CompareExchange(ref keepAliveRunning, 1, 0) == 0)
                {
                    try
                    {
                        Document? doc = new AliveDocument();

                        // Uses the same send path as events, so it waits its turn on theNetSem,
                        // and a keep-alive that runs out of retries switches the server to TIMEOUT
                        // just like a failed event. The strings only label log lines.
                        await sendToServerAsync(doc, "keepAlive", "keepAlive", vendor: "keepAlive");
                    }
                    catch (Exception e)
                    {
                        BRAVANIALogger.Error("CRA SBN", $"sendKeepAliveAsync :: Error doing keep alive for server {Address}:{Port}", e);
                    }
                    finally
                    {
                        // Cleared in finally so an exception cannot leave the flag at 1 and block
                        // all later keep-alives.
                        Interlocked.Exchange(ref keepAliveRunning, 0);
                    }

                }
            }

            private void SyncConnectedFromTcpSession()
            {
                // True only for the continuous mode with a TcpClient whose last operation
                // succeeded; TcpClient.Connected does not notice a silently dropped peer until a
                // write or read fails.
                Connected = CommType == Servers.CommType.CONTINOUS
                    && TcpClientContinuous != null
                    && TcpClientContinuous.Connected;
            }

            /// <summary>
            /// Envía documento SBN-ARC a la CRA (solo sesión continua).
            /// Las peticiones se serializan para evitar respuestas mezcladas entre eventos.
            /// </summary>
            private async Task sendToServerAsync(Document doc, string deviceId, string? alarmUniqueID, string? videoPath = null, string? vendor = null)
            {
                // Only logs; the return that actually stops the send is the check below.
                if (CommType != Servers.CommType.CONTINOUS)
                {
                    BRAVANIALogger.InfoStatus($"CRA SBN | {vendor} | {deviceId}", $"Conexión no configurada: {CommType}. No se enviará el evento a la CRA.");
                }

                // In TIMEOUT, or whenever Connected is false, the document is dropped with no
                // queuing or retry, and the caller is not told.
                if (!Connected || CommType == Servers.CommType.TIMEOUT)
                {
                    return;
                }

                // _parallelSendCount is static, so it counts sends in flight across every
                // SBNServer instance; it is raised before the semaphore wait so the log can show
                // how many are queued, and every exit path lowers it again.
                int parallelSendCount = Interlocked.Increment(ref _parallelSendCount);
                // Serialized once and reused, so every retry writes identical bytes.
                byte[] docBytes = doc.serialize();
                // Derived from the payload size; used only as the receive timeout when this send
                // has to open a new session.
                int ackTimeoutMs = GetAckTimeoutMs(docBytes.Length);
                // Read once into a local so the same instance is waited on and released even if
                // theNetSem is replaced meanwhile; with no semaphore the send is skipped.
                SemaphoreSlim sendSemaphore = theNetSem;

                if (sendSemaphore == null)
                {
                    Interlocked.Decrement(ref _parallelSendCount);
                    return;
                }

                try
                {
                    logEvents(doc, parallelSendCount, vendor: vendor, alarmUniqueID: alarmUniqueID);

                    // No timeout: sends run strictly one at a time so each reply is read by the
                    // sender that wrote the request, and a slow ack delays every queued event and
                    // keep-alive.
                    await sendSemaphore.WaitAsync();

                    bool sendFailed = true;
                    bool failureHandled = false;

                    // Exhausted retries and SocketException set failureHandled and end this loop;
                    // an IOException or other exception thrown after sendFailed was reset to false
                    // also ends it, with the event logged but not retried.
                    while (sendFailed && !failureHandled)
                    {
                        try
                        {
                            bool sent = false;
                            int failedAttempts = 0;

                            // Up to MAX_RETRIES attempts; only ack timeouts, cancellations,
                            // InvalidOperationException and write IOExceptions count as failed
                            // attempts.
                            while (!sent && failedAttempts < MAX_RETRIES)
                            {
                                if (CommType == Servers.CommType.CONTINOUS)
                                {
                                    // The session is reopened before an attempt when it is missing
                                    // or its last operation failed; a connect error here is a
                                    // SocketException and goes straight to the TIMEOUT handling
                                    // further down.
                                    if (TcpClientContinuous == null || !TcpClientContinuous.Connected)
                                    {
                                        TcpClientContinuous?.Close();
                                        // This sets the size-based timeout, but tryReadAck sets
                                        // ACK_TIMEOUT_MS on the client and stream before each
                                        // read.
                                        TcpClientContinuous = new TcpClient(Address, Port)
                                        {
                                            ReceiveTimeout = ackTimeoutMs
                                        };
                                    }
                                }

                                // Reset before the attempt so a clean write and read leave it
                                // false; each failure path sets it back to true.
                                sendFailed = false;

                                try
                                {
                                    byte[] ackBuffer = new byte[512];
                                    int bytesRead = 0;

                                    // Only the continuous mode writes and reads; in any other mode
                                    // the attempt is treated as sent with zero bytes read, which
                                    // is then logged as an empty response.
                                    if (CommType == Servers.CommType.CONTINOUS)
                                    {
                                        TcpClient? client = TcpClientContinuous;

                                        // The setter can swap the client from another thread; a
                                        // null here ends the attempts without counting one, and
                                        // the still-true sendFailed leads to the switch to
                                        // TIMEOUT.
                                        if (client == null)
                                        {
                                            sendFailed = true;
                                            break;
                                        }

                                        NetworkStream? stream = client.GetStream();
                                        // An IOException from the write, such as a reset session,
                                        // counts as a failed attempt, and the next one reconnects.
                                        await stream.WriteAsync(docBytes, 0, docBytes.Length);

                                        // Every attempt writes the message again, so MAX_RETRIES
                                        // unanswered attempts deliver it MAX_RETRIES times before
                                        // the switch to TIMEOUT.
                                        if (!tryReadAck(client, stream, ackBuffer, out bytesRead))
                                        {
                                            sendFailed = true;
                                            failedAttempts++;
                                            BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: ack_timeout :: Server {Address}:{Port} did not ACK within {ACK_TIMEOUT_MS} ms :: UUID {alarmUniqueID}");
                                            continue;
                                        }
                                    }

                                    // Any reply, even an empty or malformed one, counts as
                                    // delivered: the checks below only log and never cause a
                                    // retry.
                                    sent = true;
                                    // Copies just the bytes received; since there is a single Read
                                    // into 512 bytes, a longer reply or one split across TCP
                                    // segments is seen only in part.
                                    byte[] rawResponse = new byte[bytesRead];
                                    Buffer.BlockCopy(ackBuffer, 0, rawResponse, 0, bytesRead);

                                    try
                                    {
                                        // Zero bytes from Read means the peer closed its side;
                                        // this is only logged.
                                        if (bytesRead == 0 || rawResponse == null || rawResponse.Length == 0)
                                        {
                                            BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: EmptyResponse :: El servidor no envió datos en la respuesta :: UUID {alarmUniqueID}");
                                        }
                                        else
                                        {
                                            // ASCII decoding replaces every byte above 127 with
                                            // '?', so non-ASCII text in a reply appears altered in
                                            // the logs.
                                            string xmlString = Encoding.ASCII.GetString(rawResponse);
                                            if (string.IsNullOrWhiteSpace(xmlString))
                                            {
                                                BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: EmptyXmlString :: La respuesta del servidor está vacía :: UUID {alarmUniqueID}");
                                            }
                                            else if (!xmlString.TrimStart().StartsWith("<"))
                                            {
                                                BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: InvalidXmlFormat :: La respuesta no es XML válido. Contenido recibido: {xmlString} :: UUID {alarmUniqueID}");
                                            }
                                            else
                                            {
                                                // The first sbn_rd element is cut out of any framing
                                                // or trailing data; when none is found the raw
                                                // string is parsed instead.
                                                string parseableXml = extractFirstSbnRdXml(xmlString);
                                                if (string.IsNullOrEmpty(parseableXml))
                                                {
                                                    parseableXml = xmlString;
                                                }

                                                // Parsed only to detect malformed XML for the log;
                                                // the document is discarded and its content does not
                                                // affect the outcome.
                                                XDocument _ = XDocument.Parse(parseableXml);
                                            }
                                        }
                                    }
                                    catch (XmlException xmlEx)
                                    {
                                        BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: XmlException :: UUID {alarmUniqueID}", xmlEx);
                                    }
                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation counts as one failed attempt and is retried
                                    // without a log line.
                                    sendFailed = true;
                                    failedAttempts++;
                                }
                                catch (InvalidOperationException)
                                {
                                    // GetStream throws this for a client that is not connected; it
                                    // counts as a failed attempt, and the next attempt reconnects
                                    // because TcpClient.Connected is false.
                                    sendFailed = true;
                                    failedAttempts++;
                                    BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: invalid_operation_exception :: Server {Address}:{Port} not connected :: UUID {alarmUniqueID}");
                                }
                                catch (IOException ioEx)
                                {
                                    sendFailed = true;
                                    failedAttempts++;
                                    BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: io_exception :: UUID {alarmUniqueID}", ioEx);
                                }
                            }

                            // Setting TIMEOUT runs the CommType setter while this send still holds
                            // the semaphore: it closes the session and synchronously tries one
                            // fresh connect, and the mode stays TIMEOUT with the checker started
                            // only if that connect fails. The current event is not sent again
                            // either way.
                            if (sendFailed)
                            {
                                BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sendToServerAsync :: send_failed :: agotados {MAX_RETRIES} reintentos :: CommType->TIMEOUT :: UUID {alarmUniqueID}");
                                CommType = Servers.CommType.TIMEOUT;
                                failureHandled = true;
                            }
                        }
                        catch (SocketException se)
                        {
                            // A socket error abandons the event at once, goes through the same
                            // setter reconnect as above, and clears Connected, which the finally
                            // then recomputes from the session the setter left.
                            BRAVANIALogger.ErrorStatus($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: socket_error_code {se.SocketErrorCode.ToString()} :: Error enviando evento :: UUID {alarmUniqueID}");
                            sendFailed = true;
                            CommType = Servers.CommType.TIMEOUT;
                            failureHandled = true;
                            Connected = false;
                        }
                        catch (IOException ioEx)
                        {
                            // Logged only; sendFailed was already reset to false for this attempt,
                            // so the outer loop ends and the event is not retried.
                            BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: io_exception :: UUID {alarmUniqueID}", ioEx);
                        }
                        catch (Exception e)
                        {
                            // Logged only; the outer loop repeats just when sendFailed is still
                            // true at this point.
                            BRAVANIALogger.Error($"CRA SBN | {deviceId}", $"sender: sendToServerAsync :: generic_exception :: UUID {alarmUniqueID}", e);
                        }
                        finally
                        {
                            // Runs after every outer pass, so Connected ends up matching the mode
                            // and socket state whichever path the pass took, including a reconnect
                            // done by the setter.
                            SyncConnectedFromTcpSession();
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // Inside a try because the semaphore may have been disposed while this
                        // send waited; errors are ignored so the counter below is still lowered.
                        sendSemaphore?.Release();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception)
                    {
                    }

                    Interlocked.Decrement(ref _parallelSendCount);
                }
            }

            private static string extractFirstSbnRdXml(string raw)
            {
                int start = 0;
                int end = raw.Length;

                while (start < end && (raw[start] == '\u0002' || char.IsWhiteSpace(raw[start])))
                {
                    start++;
                }

                while (end > start && (raw[end - 1] == '\u0003' || char.IsWhiteSpace(raw[end - 1])))
                {
                    end--;
                }

                if (start >= end)
                {
                    return string.Empty;
                }

                raw = raw.Substring(start, end - start);

                // When <sbn_rd is found, any <?xml declaration before it is left out of the
                // result.
                int sbnStart = raw.IndexOf("<sbn_rd", StringComparison.OrdinalIgnoreCase);
                if (sbnStart < 0)
                {
                    sbnStart = raw.IndexOf("<?xml", StringComparison.Ordinal);
                    if (sbnStart < 0)
                    {
                        return string.Empty;
                    }
                }

                // Searched from sbnStart so a closing tag earlier in the text is not matched; with
                // no closing tag the rest of the string is returned.
                int sbnEnd = raw.IndexOf("</sbn_rd>", sbnStart, StringComparison.OrdinalIgnoreCase);
                if (sbnEnd >= 0)
                {
                    return raw.Substring(sbnStart, (sbnEnd + "</sbn_rd>".Length) - sbnStart);
                }

                return raw.Substring(sbnStart);
            }

            /// <summary>
            /// Reads once with ACK_TIMEOUT_MS applied to both the client and the stream; a timeout
            /// or reset surfaces from NetworkStream.Read as an IOException and returns false, while
            /// a peer that closed returns true with bytesRead 0. Other exceptions reach the caller.
            /// </summary>
            private static bool tryReadAck(TcpClient client, NetworkStream stream, byte[] buffer, out int bytesRead)
            {
                bytesRead = 0;

                try
                {
                    client.ReceiveTimeout = ACK_TIMEOUT_MS;
                    stream.ReadTimeout = ACK_TIMEOUT_MS;
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Disposes the keep-alive timer only when disposing is true, but closes and clears the
            /// continuous TcpClient in both cases before calling ARCServer with disposing set to
            /// true; the Disposed check guards against repeat calls.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!Disposed)
                {
                    if (disposing)
                    {
                        // Disposed before the socket is closed so no new keep-alive tick is
                        // scheduled onto a session being torn down.
                        keepAliveTimer?.Dispose();
                        keepAliveTimer = null;
                    }

                    TcpClientContinuous?.Close();
                    TcpClientContinuous = null;

                    base.Dispose(true);
                }
            }

            #endregion

            /**
                 * Function: SumOfGUIDCharacters
                 * Description: GUID by parameter to number type uint
                 * Arguments: 
                     * inputGUID
                 * return: sum of characters guid
                 */
            public uint SumOfGUIDCharacters(string? inputGUID)
            {
                // Returns 0 for null, blank, or any text Guid.TryParse rejects, so events without
                // a valid GUID all carry number 0.
                if (!Guid.TryParse(inputGUID, out _))
                {
                    return 0;
                }
                if (!string.IsNullOrWhiteSpace(inputGUID))
                {
                    // Sums the character codes of every character except '-'. In the hyphenated
                    // form that is 32 hex digits, each from '0' (48) to 'f' (102), so the result
                    // lies between 1536 and 3264; GUIDs whose digits are rearrangements of each
                    // other give the same number.
                    uint sumOfCharacters = (uint)inputGUID
                        .Where(c => c != '-')
                        .Select(c => Convert.ToInt32(c))
                        .Sum();
                    return sumOfCharacters < 0 ? 0 : sumOfCharacters;
                }
                else
                    return (uint)EventIDGenerator.Next();
            }



            /// <summary>
            /// Log de eventos
            /// </summary>
            /// <param name="doc"></param>
            private void logEvents(Document doc, int pendingRequests = 0, string? videoPath = null, string? vendor = null, string? alarmUniqueID = null)
            {
                // Builds one status line per document: each event as code, id, zone and area
                // joined by " | ", a media marker when Objects holds attachments, and the UUID
                // when given; the log source uses the first event's account. A document without
                // events logs nothing except the queue warning.
                if (doc.Events != null && doc.Events.Count > 0)
                {
                    string evSummary = string.Join(" | ", doc.Events.Select(e => $"{e.code} Id: {e.id} Zone: {e.zone} Area: {e.area}"));
                    string videoStatus = string.Empty;

                    if (doc.Objects != null && doc.Objects.Count > 0)
                    {
                        string mediaKind = MediaAttachmentHelper.IsVideoPath(videoPath) ? "VIDEO" : "IMAGEN";
                        videoStatus = $" {mediaKind}: SI";
                        // The file name is appended only for a local-looking path, one that
                        // contains a dot and does not start with http.
                        if (!string.IsNullOrWhiteSpace(videoPath) && videoPath.Contains('.') && !videoPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            videoStatus += " -> " + Path.GetFileNameWithoutExtension(videoPath);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(videoPath))
                    {
                        string mediaKind = MediaAttachmentHelper.IsVideoPath(videoPath) ? "VIDEO" : "IMAGEN";
                        videoStatus = $" {mediaKind}: NO";
                    }

                    string uuidSegment = string.IsNullOrWhiteSpace(alarmUniqueID) ? "" : $" UUID: {alarmUniqueID}";
                    BRAVANIALogger.InfoStatus($"CRA SBN | {vendor} | {doc.Events[0].account}", $"Enviando Evento :: {evSummary}{videoStatus}{uuidSegment}");
                }
                // pendingRequests includes the current send, so a value above 1 means other sends,
                // from any instance, are queued or running at the same time.
                if (pendingRequests > 1)
                {
                    BRAVANIALogger.WarningStatus("CRA SBN", $"Hay {pendingRequests} peticiones pendientes de enviar");
                }
            }

            /// <summary>
            /// Delete video from device
            /// </summary>
            /// <param name="path"></param>
            private void DeleteVideo(string path)
            {
                // Deletes the clip and a companion .temp file named from the text before the first
                // dot of the file name; for example "clip_7.mp4" also removes "clip_7.temp". A
                // failure is logged without its exception and swallowed, so attachment processing
                // carries on.
                try
                {
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        FilesService.DeleteFile(path);
                        string pathTemp = string.Format("{0}.temp", path.Substring(0, path.IndexOf('.', path.Length - Path.GetFileName(path).Length)));
                        FilesService.DeleteFile(pathTemp);
                    }
                }
                catch
                {
                    BRAVANIALogger.ErrorStatus($"CRA SBN", $"sender: DeleteVideo :: sbn_exception_delete_video");
                }
            }

            /// <summary>
            /// Attaches one clip to doc. A path MediaAttachmentHelper does not treat as video is
            /// never attached, and is deleted if it is an existing local file. For a video path the
            /// helper returns the bytes and extension, added as a Media object tied to eventID and
            /// the Item1 channel; a null result is logged together with whether the file exists.
            /// The local file is then deleted either way, before the document is sent, so a failed
            /// send cannot re-read it.
            /// </summary>
            private async Task ProcessMediaAttachmentAsync(Document doc, uint eventID, string deviceID, Tuple<int, string> videoAttachment, string? alarmUniqueID, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "")
            {
                if (!MediaAttachmentHelper.IsVideoPath(videoAttachment.Item2))
                {
                    if (!videoAttachment.Item2.StartsWith("http", StringComparison.OrdinalIgnoreCase) && File.Exists(videoAttachment.Item2))
                    {
                        DeleteVideo(videoAttachment.Item2);
                    }
                    return;
                }
                string logPrefix = $"CRA SBN | {deviceID}";
                var (mediaData, extension) = await MediaAttachmentHelper.GetMediaAttachmentDataAsync(
                    logPrefix,
                    videoAttachment.Item2,
                    alarmUniqueID);

                if (mediaData != null)
                {
                    doc.addObject(new Media(0, extension, eventID, deviceID, videoAttachment.Item1.ToString(), "", mediaData, false));
                }
                else
                {
                    string detailExistencia = File.Exists(videoAttachment.Item2)
                        ? "Fichero vacío o ilegible al adjuntar el vídeo al envío CRA SBN"
                        : "No existe el fichero de vídeo al adjuntar el envío CRA SBN";

                    BRAVANIALogger.Error(logPrefix, $"Error al adjuntar vídeo | causa=fichero_vacio_o_ilegible_cra | {detailExistencia} | {BRAVANIA.Global.UUID_STRING}: {alarmUniqueID} | Canal: {videoAttachment.Item1}");
                }

                // URLs are never deleted; only an existing local file is removed.
                if (!videoAttachment.Item2.StartsWith("http", StringComparison.OrdinalIgnoreCase) && File.Exists(videoAttachment.Item2))
                {
                    DeleteVideo(videoAttachment.Item2);
                }
            }

            #region Inner Attributes
            /// <summary>
            /// Número aleatorio para generar ID de evento
            /// </summary>
            static System.Random EventIDGenerator = new();

            /// <summary>
            /// Hilos de envío pendientes
            /// </summary>
            private static int _parallelSendCount = 0;
            #endregion
        }
    }
