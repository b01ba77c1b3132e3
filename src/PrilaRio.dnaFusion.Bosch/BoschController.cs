/*
 * Keeps one TCP connection to a panel and runs it through a fixed cycle: connect, identify and log
 * in, subscribe to notifications, discover the configuration, then serve queued commands until the
 * link fails, a restart is asked for or the driver stops, waiting ReconnectDelay seconds before
 * trying again. A separate reader task splits incoming bytes into command replies, handed to the
 * single outstanding Send, and notifications, which update the area, point and output model and
 * publish statuses. Commands from outside join a queue that the connection loop drains between its
 * own requests, so panel requests go through Send one at a time. The model dictionaries are
 * replaced whole on each discovery and changed in place by notifications, all under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrilaRio.dnaFusion.Bosch.Status;

namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// One Bosch panel: its Mode 2 connection, its discovered areas, points and outputs, and its commands
    /// </summary>
    public class BoschController : BaseMessenger
    {
        // Mode 2 commands
        private const byte WhatAreYou = 0x01;
        private const byte Passcode = 0x06;
        private const byte RequestPermission = 0x07;
        private const byte SilenceBells = 0x19;
        private const byte PanelSystemStatus = 0x20;
        private const byte EventMemoryDetail = 0x23;
        private const byte ConfiguredAreas = 0x24;
        private const byte AreaStatus = 0x26;
        private const byte ArmPanelAreas = 0x27;
        private const byte AreaName = 0x29;
        private const byte ConfiguredOutputs = 0x30;
        private const byte OutputStatus = 0x31;
        private const byte SetOutputState = 0x32;
        private const byte OutputName = 0x33;
        private const byte ConfiguredPoints = 0x35;
        private const byte PointsInArea = 0x36;
        private const byte PointsBypassed = 0x39;
        private const byte BypassPoints = 0x3A;
        private const byte UnbypassPoints = 0x3B;
        private const byte PointName = 0x3C;
        private const byte ExtendedPointStatus = 0x59;
        private const byte SetSubscriptions = 0x5F;

        // The user functions' codes and layouts are not in the protocol facts we hold: these are the
        // driver's own choice, and the panel stand-in answers the same
        private const byte SetUserPasscode = 0x41;   // [user16][ASCII passcode][00]
        private const byte SetUserAuthority = 0x42;  // [user16][area16][level], level 0 = no authority
        private const byte SetUserCard = 0x43;       // [user16][card slot][credential number, 8 bytes]
        private const byte DeleteUser = 0x44;        // [user16]

        // Authorities asked for with RequestPermission
        private const byte AddModifyUserAuthority = 0x1F;
        private const byte DeleteUserAuthority = 0x20;

        // Reply and notification framing
        private const byte AsyncProtocolId = 0x02;
        private const byte Ack = 0xFC;
        private const byte Nak = 0xFD;
        private const byte AckWithData = 0xFE;
        /// <summary>
        /// Sent as the first byte of the Passcode command, ahead of the ASCII passcode.
        /// </summary>
        private const byte AutomationUser = 0x01;
        /// <summary>
        /// One subscription flag per notification type; HandleAsync knows the types 0x00 to 0x09,
        /// ten in all.
        /// </summary>
        private const int AsyncTypeCount = 10;
        /// <summary>
        /// Most ids put in one AreaStatus or ExtendedPointStatus request; Batches splits longer
        /// lists.
        /// </summary>
        private const int StatusRequestSize = 50;

        /// <summary>
        /// Maps each arm or disarm message type to the arm type byte sent with ArmPanelAreas;
        /// ExecuteCommand looks up here any message it has no other case for, so a type missing
        /// from the map throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Type, BoschArmType> ArmTypes = new Dictionary<Type, BoschArmType>
        {
            { typeof(Command.Disarm), BoschArmType.Disarm },
            { typeof(Command.MasterArmInstant), BoschArmType.MasterInstantArm },
            { typeof(Command.MasterArmDelay), BoschArmType.MasterDelayArm },
            { typeof(Command.MasterArmInstantForce), BoschArmType.ForceMasterInstantArm },
            { typeof(Command.MasterArmDelayForce), BoschArmType.ForceMasterDelayArm },
            { typeof(Command.PerimeterArmInstant), BoschArmType.PerimeterInstantArm },
            { typeof(Command.PerimeterArmDelay), BoschArmType.PerimeterDelayArm },
            { typeof(Command.PerimeterArmInstantForce), BoschArmType.ForcePerimeterInstantArm },
            { typeof(Command.PerimeterArmDelayForce), BoschArmType.ForcePerimeterDelayArm },
            { typeof(Command.Stay1Arm), BoschArmType.Stay1Arm },
            { typeof(Command.Stay1ArmForce), BoschArmType.ForceStay1Arm },
            { typeof(Command.Stay2Arm), BoschArmType.Stay2Arm },
            { typeof(Command.Stay2ArmForce), BoschArmType.ForceStay2Arm },
            { typeof(Command.AwayArm), BoschArmType.AwayArm },
            { typeof(Command.AwayArmForce), BoschArmType.ForceAwayArm }
        };

        /// <summary>
        /// ReadyState and AlarmPriority are not read by discovery; they come from notifications and
        /// event memory and are carried over when discovery replaces the model.
        /// </summary>
        private class AreaModel
        {
            public string Name;
            public BoschAreaStatus Status;
            public BoschAreaReadyState ReadyState;
            public BoschAlarmPriority AlarmPriority;
        }

        /// <summary>
        /// Area stays 0 unless a PointsInArea reply for some discovered area names the point.
        /// </summary>
        private class PointModel
        {
            public string Name;
            public ushort Area;
            public BoschPointStatus Status;
            public bool Bypassed;
        }

        private class OutputModel
        {
            public string Name;
            public BoschOutputStatus Status;
        }

        /// <summary>
        /// Guards the three model dictionaries and the items in them; notifications, discovery,
        /// commands and status snapshots all go through this lock.
        /// </summary>
        private readonly object _modelLock = new object();
        private readonly Dictionary<ushort, AreaModel> _areas = new Dictionary<ushort, AreaModel>();
        private readonly Dictionary<ushort, PointModel> _points = new Dictionary<ushort, PointModel>();
        private readonly Dictionary<ushort, OutputModel> _outputs = new Dictionary<ushort, OutputModel>();
        private BoschPanelType _panelType;
        /// <summary>
        /// One bit per alarm priority, bit n for priority n, set while event memory holds that
        /// priority; swapped with Interlocked.Exchange so the old value tells whether a panel
        /// status must be sent.
        /// </summary>
        private int _alarmPriorityMask;

        /// <summary>
        /// Guards _client, _stream and _pendingReply, which the connection loop, Send, the reader
        /// and CloseConnection touch from different threads.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Lets only one Send be outstanding, so a single _pendingReply is enough to pair a reply
        /// with its command.
        /// </summary>
        private readonly SemaphoreSlim _commandLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at zero; each Release cuts short one wait in ProcessCommands or in the reconnect
        /// delay, so new work, a closed link or a restart is seen at once, and releases no wait
        /// took end later waits early.
        /// </summary>
        private readonly SemaphoreSlim _wakeUp = new SemaphoreSlim(0);
        /// <summary>
        /// Outside commands, each with the task that completes when it has run; drained by
        /// ProcessCommands and failed by FailQueuedCommands.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<Command.Message, TaskCompletionSource<bool>>> _priorityCommands =
            new ConcurrentQueue<Tuple<Command.Message, TaskCompletionSource<bool>>>();
        private TcpClient _client;
        private NetworkStream _stream;
        private TaskCompletionSource<List<byte>> _pendingReply;
        /// <summary>
        /// Read from other threads, by AddPriorityCommandToQueue and DiscoverCommand among others,
        /// hence volatile.
        /// </summary>
        private volatile ConnectionState _state = ConnectionState.None;
        private volatile bool _stopping;
        private volatile bool _restart;
        private volatile bool _rediscover;
        private volatile bool _refreshEventMemory;
        /// <summary>
        /// Makes StartListening run once for the controller's life, after the first pass that gets
        /// through discovery, not on every reconnect.
        /// </summary>
        private bool _listening;
        private Bosch_Panel _panel;

        public BoschController(Bosch_Panel panel) : base(panel.ID)
        {
            _panel = panel;
            // The connection loop starts as soon as the controller exists and runs until
            // StopCommunications.
            Task.Run(RunCommunications);
        }

        private string Address => $"{_panel.Site}.P{_panel.ID}";

        #region Connection

        /// <summary>
        /// Each pass makes a fresh TcpClient and stream; any exception in the pass, a refused
        /// log-in, a timeout or a NAK during negotiation or discovery included, lands in the catch
        /// and leads to a reconnect.
        /// </summary>
        private async Task RunCommunications()
        {
            while (!_stopping)
            {
                try
                {
                    SetState(ConnectionState.Starting);
                    var client = new TcpClient();
                    // Stored before connecting so CloseConnection, from a restart or a stop, can
                    // abort a connect that is still pending.
                    lock (_connectionLock) _client = client;
                    await client.ConnectAsync(_panel.IPAddress, _panel.Port);
                    lock (_connectionLock) _stream = client.GetStream();

                    // The reader must run before Negotiate, since every Send waits for a reply
                    // only ReadFrames delivers; it is not awaited, and it ends by closing its own
                    // stream.
                    Task.Run(() => ReadFrames(client.GetStream()));
                    SetState(ConnectionState.Negotiating);
                    await Negotiate();
                    SetState(ConnectionState.Running);
                    await Discover();

                    if (!_listening)
                    {
                        _listening = true;
                        StartListening();
                    }

                    // Returns when a restart is asked for, the driver stops, or CloseConnection
                    // clears _client after a lost link or a timeout.
                    await ProcessCommands();
                }
                catch (Exception ex)
                {
                    Log.WriteLineError($"Controller {Address}: connection failed - {ex.Message}");
                    SiSession.LogException(ex);
                }

                // Read before the state changes: a link that had reached Running becomes Failed
                // and republishes the panel as offline, while one that failed earlier becomes
                // StartupFailed and publishes nothing.
                var wasRunning = _state == ConnectionState.Running;
                CloseConnection(null);
                // Queued commands would otherwise wait forever, since only ProcessCommands
                // completes them.
                FailQueuedCommands();
                if (_stopping) break;

                SetState(wasRunning ? ConnectionState.Failed : ConnectionState.StartupFailed);
                if (wasRunning) SendStatus(PanelStatus());

                // A restart skips the delay and connects again with the panel row RequestRestart
                // just read.
                if (_restart)
                {
                    _restart = false;
                    continue;
                }

                // The wait re-checks the clock after each wake-up because _wakeUp is also released
                // by closed connections and queued work; Math.Max keeps the timeout from going
                // negative, which WaitAsync rejects. Example: with ReconnectDelay 30, a wake-up
                // after 10 s waits about 20 s more.
                var until = DateTime.Now.AddSeconds(AppSettings.ReconnectDelay);
                Log.WriteLine($"Controller {Address}: reconnecting at {until:T}");
                while (!_stopping && !_restart && DateTime.Now < until)
                    await _wakeUp.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(0, (until - DateTime.Now).TotalMilliseconds)));
                // Cleared here as well, so a restart asked for during the delay ends only this
                // delay and not the next one.
                _restart = false;
            }

            // Assigned directly because SetState ignores every change once _stopping is true.
            _state = ConnectionState.Stopped;
            Log.WriteLine($"Controller {Address}: stopped");
        }

        private void SetState(ConnectionState state)
        {
            // Once stopping, the Stopping state set by StopCommunications stays until the loop
            // sets Stopped.
            if (_stopping) return;
            _state = state;
            Log.WriteLine($"Controller {Address}: {state}");
        }

        /// <summary>
        /// Runs in a fixed order: identify the panel, log in as the automation user, read the
        /// firmware, then subscribe; a failure at any step throws and ends the connection pass.
        /// </summary>
        private async Task Negotiate()
        {
            var whatAreYou = new WhatAreYouReport(await Send(Frame(WhatAreYou)));
            _panelType = whatAreYou.ReportedPanelType;
            Log.WriteLine($"Controller {Address}: panel is {_panelType}, automation protocol {whatAreYou.AutomationProtocolMajor}.{whatAreYou.AutomationProtocolMinor}");

            // Example: passcode "1234" gives 01 31 32 33 34 00, the user byte, the ASCII digits
            // and a closing zero byte; a null passcode sends just 01 00.
            var passcode = new List<byte> { AutomationUser };
            passcode.AddRange(Encoding.ASCII.GetBytes(_panel.AutomationPasscode ?? ""));
            passcode.Add(0x00);
            var login = new PasscodeReport(await Send(Frame(Passcode, passcode.ToArray())));
            if (login.Authorized != UserAuthorization.Authorized)
                throw new InvalidOperationException($"Panel log-in refused: {login.Authorized}");

            // Firmware version and revision form FirmwareVersion, which PanelStatus reports.
            var systemStatus = new PanelSystemStatusReport(await Send(Frame(PanelSystemStatus)));
            FirmwareVersion = new Version(systemStatus.FirmwareVersion, systemStatus.FirmwareRevision);
            Log.WriteLine($"Controller {Address}: firmware {FirmwareVersion}");

            // A leading 0x01 followed by ten 0x01 flags, one per notification type.
            var subscriptions = new List<byte> { 0x01 };
            subscriptions.AddRange(Enumerable.Repeat((byte)0x01, AsyncTypeCount));
            await Send(Frame(SetSubscriptions, subscriptions.ToArray()));
        }

        /// <summary>
        /// Each pass drains the whole queue first, then any rediscovery or event memory refresh
        /// flagged by notifications, then sleeps up to a second or until woken. A failing command
        /// fails only its own task; the loop goes on unless the failure also closed the connection.
        /// </summary>
        private async Task ProcessCommands()
        {
            while (!_stopping && !_restart && _client != null)
            {
                while (_priorityCommands.TryDequeue(out var item))
                {
                    try
                    {
                        await ExecuteCommand(item.Item1);
                        item.Item2.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLineError($"Controller {Address}: {item.Item1.GetType().Name} failed - {ex.Message}");
                        item.Item2.TrySetException(ex);
                    }
                }

                if (_rediscover)
                {
                    _rediscover = false;
                    await Discover();
                }

                if (_refreshEventMemory)
                {
                    _refreshEventMemory = false;
                    await RefreshEventMemory();
                }

                await _wakeUp.WaitAsync(TimeSpan.FromSeconds(1));
            }
        }

        /// <summary>
        /// With a stream given, only that stream's connection is closed, so a late timeout or the
        /// reader of an old connection cannot close a newer one; with null, whatever is current is
        /// closed. A Send still waiting gets an IOException at once instead of waiting out its
        /// timeout.
        /// </summary>
        private void CloseConnection(NetworkStream onlyStream)
        {
            lock (_connectionLock)
            {
                if (onlyStream != null && !ReferenceEquals(onlyStream, _stream)) return;
                _client?.Close();
                _client = null;
                _stream = null;
                _pendingReply?.TrySetException(new IOException("Connection to the panel closed"));
                _pendingReply = null;
            }

            // Wakes ProcessCommands or the reconnect wait so the loop sees the change without
            // waiting out its timeout.
            _wakeUp.Release();
        }

        private void FailQueuedCommands()
        {
            while (_priorityCommands.TryDequeue(out var item))
                item.Item2.TrySetException(new InvalidOperationException($"Panel {Address} is not connected"));
        }

        /// <summary>
        /// Re-reads the panel's row, then disconnects and connects again
        /// </summary>
        public void RequestRestart()
        {
            // The row is looked up by UniqueKey, the panel id given to the base class; if it is
            // gone, the old settings are kept.
            using (var context = DNAFusion.DbContext())
            {
                var panel = context.Bosch_Panel.FirstOrDefault(p => p.ID == UniqueKey);
                if (panel != null) _panel = panel;
            }

            Log.WriteLine($"Controller {Address}: restart requested");
            // Set before closing so the loop, woken by the close, sees the restart and reconnects
            // without the delay.
            _restart = true;
            CloseConnection(null);
        }

        public void StopCommunications()
        {
            Log.WriteLine($"Controller {Address}: stopping communications");
            // Assigned before _stopping because SetState refuses changes once _stopping is set;
            // the status published below then shows the panel offline.
            _state = ConnectionState.Stopping;
            _stopping = true;
            StopListening();
            CloseConnection(null);
            SendStatus(PanelStatus());
        }

        #endregion

        #region Frames

        /// <summary>
        /// Builds [ProtocolId][data length + 1][command][data], the length counting the command
        /// byte. Example: AreaName for area 3 has data 00 03 00 and gives ProtocolId, 04, 29, 00,
        /// 03, 00; bytes 3 and 4 of the frame are then the area number, which the name reports are
        /// given.
        /// </summary>
        private BoschMessageContainer Frame(byte command, params byte[] data)
        {
            var bytes = new List<byte> { Util.ProtocolId, (byte)(data.Length + 1), command };
            bytes.AddRange(data);
            return new BoschMessageContainer
            {
                TargetType = BoschHardware.Panel,
                TargetNumber = Util.MakePanelKey(_panel.Site, _panel.ID),
                MessageBytes = bytes
            };
        }

        /// <summary>
        /// Sends one command and waits for its reply; only one command is outstanding at a time
        /// </summary>
        private async Task<List<byte>> Send(BoschMessageContainer message)
        {
            // Count minus the three header bytes is the data length.
            if (message.MessageBytes.Count - 3 > Util.MaxCommandDataSize)
                throw new ArgumentException($"{message.MessageName}: too much data");

            await _commandLock.WaitAsync();
            try
            {
                // Continuations run asynchronously so TrySetResult, called by the reader under
                // _connectionLock, does not run the rest of Send on the reader's thread inside
                // that lock.
                var reply = new TaskCompletionSource<List<byte>>(TaskCreationOptions.RunContinuationsAsynchronously);
                NetworkStream stream;
                lock (_connectionLock)
                {
                    // The stream is captured together with the pending reply, so a timeout closes
                    // only this connection even if a reconnect has replaced _stream meanwhile.
                    stream = _stream;
                    if (stream == null) throw new IOException($"Panel {Address} is not connected");
                    _pendingReply = reply;
                }

                Log.WriteVerbose($"Controller {Address}: sending {message.MessageName}");
                await stream.WriteAsync(message.MessageBytes.ToArray(), 0, message.MessageBytes.Count);

                // CommandWaitTime is in seconds; zero or less means 5 seconds.
                var waitTime = TimeSpan.FromSeconds(_panel.CommandWaitTime > 0 ? _panel.CommandWaitTime : 5);
                if (await Task.WhenAny(reply.Task, Task.Delay(waitTime)) != reply.Task)
                {
                    // After a missed reply the connection is dropped and the loop reconnects; the
                    // timeout is thrown to the caller.
                    CloseConnection(stream);
                    throw new TimeoutException($"{message.MessageName}: no reply from panel {Address} in {waitTime.TotalSeconds}s");
                }

                var bytes = await reply.Task;
                // The first reply byte decides: Ack gives an empty list, AckWithData gives the
                // bytes after it, and anything else, an empty reply included, is a NAK. The NAK
                // code is the second byte, or 0 when there is none, and the error names the
                // refused command.
                switch (bytes.Count > 0 ? bytes[0] : Nak)
                {
                    case Ack:
                        return new List<byte>();
                    case AckWithData:
                        return bytes.GetRange(1, bytes.Count - 1);
                    default:
                        var nak = new NakReport(bytes.Count > 1 ? bytes.GetRange(1, bytes.Count - 1) : new List<byte> { 0 }, message);
                        throw new InvalidOperationException($"{nak.TransmittedMessage.MessageName}: NAK {nak.NakCode} from panel {Address}");
                }
            }
            finally
            {
                _commandLock.Release();
            }
        }

        /// <summary>
        /// Runs for one connection and ends on the first read error or when the panel closes the
        /// link, then closes that connection only.
        /// </summary>
        private async Task ReadFrames(NetworkStream stream)
        {
            try
            {
                while (true)
                {
                    // Notification frames are [02][length high][length low][payload]. Example:
                    // length bytes 01 2C give a 300-byte payload.
                    var protocol = (await Read(stream, 1))[0];
                    if (protocol == AsyncProtocolId)
                    {
                        var length = await Read(stream, 2);
                        HandleAsync(await Read(stream, (length[0] << 8) + length[1]));
                        continue;
                    }

                    // For a reply the first byte is dropped and the next is the length of the
                    // rest, which starts with the Ack, AckWithData or NAK byte that Send checks.
                    var reply = await Read(stream, (await Read(stream, 1))[0]);
                    lock (_connectionLock)
                    {
                        // A reply is delivered only to a Send waiting on this same connection;
                        // either way the pending reply is cleared so a second reply cannot
                        // complete it.
                        if (_pendingReply != null && ReferenceEquals(stream, _stream))
                            _pendingReply.TrySetResult(reply);
                        else
                            Log.WriteLineWarning($"Controller {Address}: reply with no command outstanding");
                        _pendingReply = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the loss of the current connection is logged; the reader of a closed,
                // replaced connection ends quietly.
                if (ReferenceEquals(stream, _stream))
                    Log.WriteLine($"Controller {Address}: connection lost - {ex.Message}");
            }

            CloseConnection(stream);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so reading repeats until count bytes have
        /// come; a read of 0 bytes means the panel closed the connection.
        /// </summary>
        private static async Task<List<byte>> Read(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException("Panel closed the connection");
                read += n;
            }

            return buffer.ToList();
        }

        /// <summary>
        /// One notification frame can hold several entries, each a type byte followed by data the
        /// report's constructor parses, reporting how many bytes it used. Example: a type 04 entry
        /// using 6 bytes moves the index past the type byte and those 6 bytes, onto the next type
        /// byte.
        /// </summary>
        private void HandleAsync(List<byte> payload)
        {
            try
            {
                for (var index = 0; index < payload.Count;)
                {
                    var type = payload[index++];
                    var entries = payload.GetRange(index, payload.Count - index);
                    int processed;
                    IBoschProtocolMessage report;
                    switch (type)
                    {
                        case 0x00: report = new ConfidenceAsyncMessage(entries, out processed); break;
                        case 0x01: report = new EventMemorySummaryAsyncReport(entries, out processed); break;
                        case 0x02: report = new EventLogAsyncReport(entries, out processed); break;
                        case 0x03: report = new ConfigurationChangeAsyncReport(entries, out processed); break;
                        case 0x04: report = new AreaStatusAsyncReport(entries, out processed); break;
                        case 0x05: report = new AreaReadyStateAsyncReport(entries, out processed); break;
                        case 0x06: report = new OutputStatusAsyncReport(entries, out processed); break;
                        case 0x07: report = new PointExtStatusAsyncReport(entries, out processed); break;
                        case 0x08: report = new DoorStateAsyncReport(entries, out processed); break;
                        case 0x09: report = new WalkTestAsyncReport(entries, out processed); break;
                        // An unknown type ends parsing of the rest of the frame, since its length
                        // cannot be known.
                        default:
                            Log.WriteLineWarning($"Controller {Address}: unknown notification type {type:x2}");
                            return;
                    }

                    HandleReport(report);
                    // A report that used no bytes would never move the index, so parsing stops
                    // there.
                    if (processed <= 0) return;
                    index += processed;
                }
            }
            catch (Exception ex)
            {
                // Parse errors are only logged, so the reader goes on with the next frame.
                Log.WriteException($"Controller {Address}: bad notification", ex);
            }
        }

        /// <summary>
        /// Runs on the reader task. Work needing Send is only flagged here and done by
        /// ProcessCommands, since the reader must keep reading for Send's replies to arrive.
        /// </summary>
        private void HandleReport(IBoschProtocolMessage report)
        {
            switch (report)
            {
                case ConfidenceAsyncMessage _:
                    Log.WriteVerbose($"Controller {Address}: confidence message");
                    break;
                case ConfigurationChangeAsyncReport _:
                    Log.WriteLine($"Controller {Address}: configuration changed, rediscovering");
                    _rediscover = true;
                    _wakeUp.Release();
                    break;
                case EventMemorySummaryAsyncReport _:
                    _refreshEventMemory = true;
                    _wakeUp.Release();
                    break;
                case EventLogAsyncReport eventLog:
                    foreach (var entry in eventLog.EventEntries)
                        Log.WriteLine($"Controller {Address}: event {entry.EventLogNumber} id {entry.EventId} area {entry.AreaNumber} at {entry.EventTime} - {entry.LogEntry}");
                    break;
                case DoorStateAsyncReport doors:
                    foreach (var door in doors.DoorStates)
                        Log.WriteLine($"Controller {Address}: door {door.DoorNumber} unlocked={door.Unlocked} secured={door.Secured}");
                    break;
                case WalkTestAsyncReport walkTest:
                    foreach (var entry in walkTest.WalkTestStates)
                        Log.WriteLine($"Controller {Address}: walk test point {entry.PointNumber} {entry.PointStatus}, {entry.UntestedPointCount} untested");
                    break;
            }

            // Any report that is also an IBoschStatus builds its own statuses from this
            // controller, and they are published after the type-specific handling above.
            if (report is IBoschStatus status)
                SendStatus(status.ConvertToStatus(this));
        }

        /// <summary>
        /// Each number becomes two bytes, high byte first; only the low 16 bits are kept. Example:
        /// 300 gives 01 2C.
        /// </summary>
        private static byte[] Numbers(IEnumerable<int> numbers) =>
            numbers.SelectMany(n => new[] { (byte)(n >> 8), (byte)n }).ToArray();

        private static byte[] Numbers(params int[] numbers) => Numbers((IEnumerable<int>)numbers);

        /// <summary>
        /// Splits ids, in order, into arrays of at most StatusRequestSize. Example: 120 ids give
        /// arrays of 50, 50 and 20.
        /// </summary>
        private static IEnumerable<ushort[]> Batches(IEnumerable<ushort> numbers) =>
            numbers.Select((n, i) => new { n, i }).GroupBy(x => x.i / StatusRequestSize, x => x.n).Select(g => g.ToArray());

        #endregion

        #region Discovery

        /// <summary>
        /// Reads the panel's configuration and status, and publishes them against the previous discovery
        /// </summary>
        public async Task DiscoverCommand()
        {
            // Needs a running connection; otherwise discovery is skipped with a log line rather
            // than an error. It goes through Send, so it takes turns with the loop's own requests.
            if (_state != ConnectionState.Running)
            {
                Log.WriteLine($"Controller {Address}: not discovered, the panel is {_state}");
                return;
            }

            await Discover();
        }

        /// <summary>
        /// Builds fresh area, output and point models from the panel, one request per name plus
        /// batched status requests, then swaps them into the model under the lock and publishes
        /// them. A failed request throws before the model is touched, so a half-read configuration
        /// is never published.
        /// </summary>
        private async Task Discover()
        {
            Log.WriteLine($"Controller {Address}: discovery started");

            var areas = new Dictionary<ushort, AreaModel>();
            foreach (var area in new ConfiguredAreasReport(await Send(Frame(ConfiguredAreas))).ConfiguredAreas)
            {
                var request = Frame(AreaName, Numbers(area).Concat(new byte[] { 0 }).ToArray());
                // GetRange(3, 2) hands the report the area number bytes from the request frame.
                areas[area] = new AreaModel { Name = new AreaNameReport(request.MessageBytes.GetRange(3, 2), await Send(request)).AreaName };
            }

            foreach (var batch in Batches(areas.Keys))
            {
                var report = new AreaStatusReport(await Send(Frame(AreaStatus, Numbers(batch.Select(a => (int)a)))));
                // Statuses for areas not in the configured list are ignored; a null map counts as
                // empty.
                foreach (var status in report.AreaStatuses ?? new Dictionary<ushort, BoschAreaStatus>())
                    if (areas.TryGetValue(status.Key, out var area)) area.Status = status.Value;
            }

            var outputs = new Dictionary<ushort, OutputModel>();
            foreach (var output in new ConfiguredOutputsReport(await Send(Frame(ConfiguredOutputs))).ConfiguredOutputs)
            {
                var request = Frame(OutputName, Numbers(output).Concat(new byte[] { 0 }).ToArray());
                outputs[output] = new OutputModel { Name = new OutputNameReport(request.MessageBytes.GetRange(3, 2), await Send(request)).OutputName };
            }

            var outputStatuses = new OutputStatusReport(await Send(Frame(OutputStatus))).OutputStatuses ?? new Dictionary<ushort, BoschOutputStatus>();
            foreach (var output in outputs)
                output.Value.Status = outputStatuses.TryGetValue(output.Key, out var status) ? status : BoschOutputStatus.Inactive;

            var points = new Dictionary<ushort, PointModel>();
            foreach (var point in new ConfiguredPointsReport(await Send(Frame(ConfiguredPoints))).ConfiguredPoints)
            {
                var request = Frame(PointName, Numbers(point).Concat(new byte[] { 0 }).ToArray());
                points[point] = new PointModel { Name = new PointNameReport(request.MessageBytes.GetRange(3, 2), await Send(request)).PointName };
            }

            // A point named by several areas ends with the last such area's number.
            foreach (var area in areas.Keys)
            {
                var request = Frame(PointsInArea, Numbers(area));
                foreach (var point in new PointsInAreaReport(request.MessageBytes.GetRange(3, 2), await Send(request)).PointsInArea ?? new List<ushort>())
                    if (points.TryGetValue(point, out var model)) model.Area = area;
            }

            foreach (var batch in Batches(points.Keys))
            {
                var report = new PointExtStatusReport(await Send(Frame(ExtendedPointStatus, Numbers(batch.Select(p => (int)p)))));
                foreach (var status in report.PointStatuses ?? new Dictionary<ushort, BoschPointStatus>())
                    if (points.TryGetValue(status.Key, out var point)) point.Status = status.Value;
            }

            var bypassed = await ReadBypassedPoints();
            foreach (var point in points)
                point.Value.Bypassed = bypassed.Contains(point.Key);

            // The panel status leads the list, then removed, updated and added areas, points and
            // outputs in that order.
            var statuses = new List<BoschStatus> { PanelStatus() };
            lock (_modelLock)
            {
                // Discovery reads no ready state or alarm priority, so areas kept from the last
                // discovery keep theirs and new areas start with default values.
                foreach (var area in areas)
                    if (_areas.TryGetValue(area.Key, out var previous))
                    {
                        area.Value.ReadyState = previous.ReadyState;
                        area.Value.AlarmPriority = previous.AlarmPriority;
                    }

                Replace(_areas, areas, AreaStatusOf, statuses);
                Replace(_points, points, PointStatusOf, statuses);
                Replace(_outputs, outputs, OutputStatusOf, statuses);
            }

            Log.WriteLine($"Controller {Address}: discovered {areas.Count} areas, {points.Count} points, {outputs.Count} outputs");
            SendStatus(statuses.ToArray());
            // Event memory is read after publishing, bringing area alarm priorities and the
            // panel's mask up to date for the new model.
            await RefreshEventMemory();
        }

        /// <summary>
        /// Puts the discovered items in the model; each one's status is marked Added, Updated or Removed
        /// </summary>
        private static void Replace<T>(Dictionary<ushort, T> model, Dictionary<ushort, T> discovered,
            Func<ushort, T, BoschStatus> statusOf, List<BoschStatus> statuses)
        {
            // Items in the model but not rediscovered are reported as Removed; every rediscovered
            // item is reported, Updated if it was known and Added otherwise, whether or not it
            // changed. The model dictionary is then refilled in place with the discovered items.
            foreach (var removed in model.Where(item => !discovered.ContainsKey(item.Key)))
            {
                var status = statusOf(removed.Key, removed.Value);
                status.Removed = true;
                statuses.Add(status);
            }

            foreach (var item in discovered)
            {
                var status = statusOf(item.Key, item.Value);
                if (model.ContainsKey(item.Key)) status.Updated = true;
                else status.Added = true;
                statuses.Add(status);
            }

            model.Clear();
            foreach (var item in discovered)
                model[item.Key] = item.Value;
        }

        private async Task<HashSet<ushort>> ReadBypassedPoints()
        {
            var bypassed = new HashSet<ushort>();
            ushort start = 1;
            while (true)
            {
                // Each reply lists bypassed points from start on, with a resume point; 0 ends the
                // loop. Example: a resume point of 201 asks again from point 201.
                var report = new PointsBypassedReport(await Send(Frame(PointsBypassed, Numbers(start))), out var resumePoint);
                bypassed.UnionWith(report.PointsBypassed ?? new List<ushort>());
                if (resumePoint == 0) return bypassed;
                start = resumePoint;
            }
        }

        private async Task RefreshEventMemory()
        {
            var reports = new List<EventMemoryDetailReport>();
            // One EventMemoryDetail request per priority from BurgTrouble to FireAlarm, both
            // included; reports with no area list are dropped.
            for (var priority = BoschAlarmPriority.BurgTrouble; priority <= BoschAlarmPriority.FireAlarm; priority++)
            {
                var request = Frame(EventMemoryDetail, (byte)priority);
                var report = new EventMemoryDetailReport(await Send(request), request);
                if (report.Areas != null) reports.Add(report);
            }

            var statuses = new Dictionary<int, BoschStatus>();
            List<ushort> cleared;
            int mask;
            lock (_modelLock)
            {
                // Areas named in no report are cleared to NoPriority; the mask gets bit n for each
                // report's priority n. Example: reports for priorities 2 and 5 give binary 100100,
                // 36.
                cleared = _areas.Keys.Where(a => !reports.Any(r => r.Areas.Contains(a))).ToList();
                mask = reports.Aggregate(0, (m, r) => m | (1 << (int)r.AlarmPriority));
            }

            // Statuses are keyed by area id, so when an area appears more than once the last
            // status wins: cleared areas come first, then reports in ascending priority.
            foreach (var status in UpdateAndGenerateStatusFromAreas(BoschAlarmPriority.NoPriority, cleared)
                         .Concat(reports.SelectMany(r => r.ConvertToStatus(this))))
                statuses[status.AreaId.Value] = status;

            // The panel status, under key 0, is added only when the mask changed; Exchange returns
            // the old mask.
            if (Interlocked.Exchange(ref _alarmPriorityMask, mask) != mask)
                statuses[0] = PanelStatus();

            // One publish covers the cleared areas, the priority reports and any panel change.
            SendStatus(statuses.Values.ToArray());
        }

        #endregion

        #region Status

        private BoschStatus NewStatus(BoschHardware type, string name) =>
            new BoschStatus { Site = _panel.Site, PanelId = _panel.ID, Type = type.ToString(), Name = name };

        /// <summary>
        /// Online is true only in Running, so a status sent while connecting, failed or stopping
        /// shows the panel offline.
        /// </summary>
        private BoschStatus PanelStatus()
        {
            var status = NewStatus(BoschHardware.Panel, _panel.Name);
            status.PanelType = _panelType;
            status.Online = _state == ConnectionState.Running;
            status.FirmwareVersion = FirmwareVersion?.ToString();
            status.AlarmPriorityMask = _alarmPriorityMask;
            return status;
        }

        private BoschStatus AreaStatusOf(ushort id, AreaModel area)
        {
            var status = NewStatus(BoschHardware.Area, area.Name);
            status.AreaId = id;
            status.AreaStatus = area.Status;
            status.AreaReadyState = area.ReadyState;
            status.AlarmPriority = area.AlarmPriority;
            return status;
        }

        private BoschStatus PointStatusOf(ushort id, PointModel point)
        {
            var status = NewStatus(BoschHardware.Point, point.Name);
            status.AreaId = point.Area;
            status.PointId = id;
            status.PointStatus = point.Status;
            status.ByPassed = point.Bypassed;
            return status;
        }

        private BoschStatus OutputStatusOf(ushort id, OutputModel output)
        {
            var status = NewStatus(BoschHardware.Output, output.Name);
            status.PointId = id;
            // Only Active counts as energized; every other output status is reported as not
            // energized.
            status.Energized = output.Status == BoschOutputStatus.Active;
            return status;
        }

        /// <summary>
        /// The whole model: the panel, then every area, point and output
        /// </summary>
        public BoschStatus[] GenerateStatusFromController()
        {
            // Built inside the lock so the snapshot stays consistent while notifications change
            // the model.
            lock (_modelLock)
            {
                return new[] { PanelStatus() }
                    .Concat(_areas.Select(a => AreaStatusOf(a.Key, a.Value)))
                    .Concat(_points.Select(p => PointStatusOf(p.Key, p.Value)))
                    .Concat(_outputs.Select(o => OutputStatusOf(o.Key, o.Value)))
                    .ToArray();
            }
        }

        /// <summary>
        /// Applies a change to the items named, and returns the statuses of those that changed
        /// </summary>
        private BoschStatus[] Update<T>(Dictionary<ushort, T> model, IEnumerable<ushort> ids, Func<ushort, T, bool> change,
            Func<ushort, T, BoschStatus> statusOf)
        {
            // ToArray runs the query inside the lock; change has side effects and runs in Where,
            // so a lazy query would change items after the lock was released. Ids not in the model
            // are skipped, and items whose value did not change give no status.
            lock (_modelLock)
            {
                return ids.Where(id => model.TryGetValue(id, out var item) && change(id, item))
                    .Select(id => statusOf(id, model[id])).ToArray();
            }
        }

        private static bool Changed<TValue>(TValue current, TValue value, Action<TValue> set)
        {
            // Example: current Active and value Active returns false and sets nothing.
            if (EqualityComparer<TValue>.Default.Equals(current, value)) return false;
            set(value);
            return true;
        }

        internal BoschStatus[] UpdateAndGenerateStatusFromAreas(Dictionary<ushort, BoschAreaStatus> areaStatuses) =>
            Update(_areas, areaStatuses.Keys, (id, area) => Changed(area.Status, areaStatuses[id], v => area.Status = v), AreaStatusOf);

        /// <summary>
        /// When an area appears several times, the last entry's ready state is used; later
        /// occurrences find it already set and add no second status.
        /// </summary>
        internal BoschStatus[] UpdateAndGenerateStatusFromAreas(List<AreaReadyStateEntry> readyStates) =>
            Update(_areas, readyStates.Select(r => r.AreaNumber), (id, area) =>
                Changed(area.ReadyState, readyStates.Last(r => r.AreaNumber == id).AreaReadyState, v => area.ReadyState = v), AreaStatusOf);

        /// <summary>
        /// A null list is taken as empty.
        /// </summary>
        internal BoschStatus[] UpdateAndGenerateStatusFromAreas(BoschAlarmPriority alarmPriority, List<ushort> areas) =>
            Update(_areas, areas ?? new List<ushort>(), (id, area) => Changed(area.AlarmPriority, alarmPriority, v => area.AlarmPriority = v), AreaStatusOf);

        /// <summary>
        /// Starts from the current mask and, for each entry with a real priority, sets its bit when
        /// the alarm count is above zero and clears it otherwise. Example: mask 0 and an entry of
        /// priority 3 with count 2 give 8. Returns the panel status only if the mask changed, and
        /// touches no area.
        /// </summary>
        internal BoschStatus[] UpdateAndGenerateStatusFromAreas(List<EventMemoryStateEntry> eventMemory)
        {
            var mask = _alarmPriorityMask;
            foreach (var entry in eventMemory.Where(e => e.AlarmPriority != BoschAlarmPriority.NoPriority))
                mask = entry.AlarmCount > 0 ? mask | (1 << (int)entry.AlarmPriority) : mask & ~(1 << (int)entry.AlarmPriority);
            return Interlocked.Exchange(ref _alarmPriorityMask, mask) == mask ? new BoschStatus[0] : new[] { PanelStatus() };
        }

        internal BoschStatus[] UpdateAndGenerateStatusFromPoints(Dictionary<ushort, BoschPointStatus> pointStatuses) =>
            Update(_points, pointStatuses.Keys, (id, point) => Changed(point.Status, pointStatuses[id], v => point.Status = v), PointStatusOf);

        internal BoschStatus[] UpdateAndGenerateStatusFromOutputs(Dictionary<ushort, BoschOutputStatus> outputStatuses) =>
            Update(_outputs, outputStatuses.Keys, (id, output) => Changed(output.Status, outputStatuses[id], v => output.Status = v), OutputStatusOf);

        #endregion

        #region Commands

        /// <summary>
        /// Each panel command message goes to RunCommand; the user commands reach the queue through
        /// their own public methods instead.
        /// </summary>
        protected override void BuildCommands(MessageHandler handler)
        {
            handler.Register<Command.SendStatus>(RunCommand);
            handler.Register<Command.Disarm>(RunCommand);
            handler.Register<Command.MasterArmInstant>(RunCommand);
            handler.Register<Command.MasterArmDelay>(RunCommand);
            handler.Register<Command.MasterArmInstantForce>(RunCommand);
            handler.Register<Command.MasterArmDelayForce>(RunCommand);
            handler.Register<Command.PerimeterArmInstant>(RunCommand);
            handler.Register<Command.PerimeterArmDelay>(RunCommand);
            handler.Register<Command.PerimeterArmInstantForce>(RunCommand);
            handler.Register<Command.PerimeterArmDelayForce>(RunCommand);
            handler.Register<Command.Stay1Arm>(RunCommand);
            handler.Register<Command.Stay1ArmForce>(RunCommand);
            handler.Register<Command.Stay2Arm>(RunCommand);
            handler.Register<Command.Stay2ArmForce>(RunCommand);
            handler.Register<Command.AwayArm>(RunCommand);
            handler.Register<Command.AwayArmForce>(RunCommand);
            handler.Register<Command.BypassPoint>(RunCommand);
            handler.Register<Command.UnbypassPoint>(RunCommand);
            handler.Register<Command.ActivateOutput>(RunCommand);
            handler.Register<Command.DeactivateOutput>(RunCommand);
            handler.Register<Command.SilenceBells>(RunCommand);
        }

        /// <summary>
        /// A command from the controller's own queue: it runs as a priority command, and its failure fails the message
        /// </summary>
        private void RunCommand(Command.Message command)
        {
            // Blocks the calling thread until the command has run on the connection loop;
            // GetResult rethrows the command's own exception, not an AggregateException, so the
            // failure reaches the message handler.
            AddPriorityCommandToQueue(command).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Queues a command ahead of the controller's routine requests; the task ends when the panel has taken it.
        /// A SendStatus while the panel is not running publishes the model at once, offline panel included
        /// </summary>
        public Task AddPriorityCommandToQueue(Command.Message command)
        {
            var item = Tuple.Create(command, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
            // A SendStatus runs at once with no panel request, publishing the model with the panel
            // offline; any other command fails at once. A command queued just before the link
            // drops is failed by FailQueuedCommands.
            if (_state != ConnectionState.Running)
            {
                if (command is Command.SendStatus) return ExecuteCommand(command);
                Log.WriteLineWarning($"Controller {Address}: {command.GetType().Name} not run, the panel is {_state}");
                item.Item2.SetException(new InvalidOperationException($"Panel {Address} is not connected"));
                return item.Item2.Task;
            }

            _priorityCommands.Enqueue(item);
            // Wakes ProcessCommands so the command runs without waiting out the one-second sleep.
            _wakeUp.Release();
            return item.Item2.Task;
        }

        public Task AddUserCommand(Command.AddUser command) => AddPriorityCommandToQueue(command);

        public Task EditUserCommand(Command.EditUser command) => AddPriorityCommandToQueue(command);

        public Task RemoveUserCommand(Command.RemoveUser command) => AddPriorityCommandToQueue(command);

        public Task DownloadAllUsersCommand(Command.DownloadAllUsers command) => AddPriorityCommandToQueue(command);

        private async Task ExecuteCommand(Command.Message command)
        {
            Log.WriteLine($"Controller {Address}: running {command.GetType().Name} A{command.AreaId} I{command.PointId} U{command.BoschUserId}");
            switch (command)
            {
                case Command.SendStatus _:
                    SendStatus(GenerateStatusFromController());
                    break;
                case Command.BypassPoint _:
                case Command.UnbypassPoint _:
                    // After bypassing or unbypassing, the whole bypass list is read again and
                    // every point whose flag changed is published, not only the commanded point.
                    await Send(Frame(command is Command.BypassPoint ? BypassPoints : UnbypassPoints, Numbers(command.PointId)));
                    var bypassed = await ReadBypassedPoints();
                    SendStatus(Update(_points, _points.Keys.ToList(), (id, point) =>
                        Changed(point.Bypassed, bypassed.Contains(id), v => point.Bypassed = v), PointStatusOf));
                    break;
                case Command.ActivateOutput _:
                case Command.DeactivateOutput _:
                    // Data is the output number, two bytes, then 1 to activate or 0 to deactivate.
                    await Send(Frame(SetOutputState, Numbers(command.PointId).Concat(new[] { (byte)(command is Command.ActivateOutput ? 1 : 0) }).ToArray()));
                    break;
                case Command.SilenceBells _:
                    await Send(Frame(SilenceBells));
                    break;
                case Command.AddUser _:
                case Command.EditUser _:
                    using (var context = DNAFusion.DbContext())
                        await SendUser(context, command.BoschUserId);
                    break;
                case Command.RemoveUser _:
                    // Deleting needs the delete-user authority first; a refusal throws before the
                    // delete is sent.
                    await AskPermission(DeleteUserAuthority);
                    await Send(Frame(DeleteUser, Numbers(command.BoschUserId)));
                    break;
                case Command.DownloadAllUsers _:
                    // Users are sent one by one; the first user that fails ends the download and
                    // fails the command.
                    using (var context = DNAFusion.DbContext())
                        foreach (var user in UsersOfPanel(context))
                            await SendUser(context, user);
                    break;
                default:
                    // The area mask is a bitmap, one bit per area with area 1 in the top bit of
                    // the first byte, just long enough for the commanded area. Example: area 10
                    // gives byte index 1 and bit 0x80 >> 1 = 0x40, so the mask is 00 40 and the
                    // data is the arm type then 00 40.
                    var areaMask = new byte[(command.AreaId - 1) / 8 + 1];
                    areaMask[(command.AreaId - 1) / 8] = (byte)(0x80 >> ((command.AreaId - 1) % 8));
                    await Send(Frame(ArmPanelAreas, new[] { (byte)ArmTypes[command.GetType()] }.Concat(areaMask).ToArray()));
                    break;
            }
        }

        private async Task AskPermission(byte authority)
        {
            // A reply with no data or a first byte of 0 counts as refused.
            var reply = await Send(Frame(RequestPermission, authority));
            if (reply.Count == 0 || reply[0] == 0)
                throw new InvalidOperationException($"Panel {Address} refused permission {authority:x2}");
        }

        /// <summary>
        /// Distinct ids of users in any group that has an area level on this panel.
        /// </summary>
        private List<int> UsersOfPanel(dnaModel context) =>
            context.Bosch_UserGroupLevels
                .Join(context.Bosch_AreaLevel.Where(al => al.Panel == _panel.ID), ugl => ugl.GroupID, al => al.GroupID, (ugl, al) => ugl.UserID)
                .Distinct().ToList();

        /// <summary>
        /// Puts a user on the panel as the database has it: passcode, authority per area, and cards
        /// </summary>
        private async Task SendUser(dnaModel context, int userId)
        {
            var user = context.Bosch_User.FirstOrDefault(u => u.ID == userId)
                       ?? throw new InvalidOperationException($"User {userId} is not in the database");
            // Per area, the highest level over all the user's groups. Example: groups giving area
            // 2 levels 3 and 5 leave area 2 at 5.
            var levels = context.Bosch_UserGroupLevels.Where(ugl => ugl.UserID == userId)
                .Join(context.Bosch_AreaLevel.Where(al => al.Panel == _panel.ID), ugl => ugl.GroupID, al => al.GroupID, (ugl, al) => al)
                .GroupBy(al => al.Area).ToDictionary(g => g.Key, g => g.Max(al => al.Level));
            var cards = context.Bosch_UserCard.Where(c => c.UserID == userId)
                .Select(c => new CardInfo { KeyCardId = c.KeyCardId, Number = c.Number }).ToList();

            // Checked before permission is asked, so a user with no authority on this panel sends
            // nothing; a user missing from the database has already thrown.
            if (!levels.Any())
                throw new InvalidOperationException($"User {userId} ({user.Name}) has no authority on panel {Address}");

            await AskPermission(AddModifyUserAuthority);
            Log.WriteLine($"Controller {Address}: sending user {userId} ({user.Name}) with {levels.Count} areas and {cards.Count} cards");

            // The passcode goes as the two-byte user id, the ASCII text and a zero byte; a null
            // passcode sends just the zero byte.
            await Send(Frame(SetUserPasscode, Numbers(userId).Concat(Encoding.ASCII.GetBytes(user.Passcode ?? "")).Concat(new byte[] { 0 }).ToArray()));

            List<int> areas;
            lock (_modelLock)
                areas = _areas.Keys.Select(a => (int)a).Union(levels.Keys).ToList();
            foreach (var area in areas)
                await Send(Frame(SetUserAuthority, Numbers(userId, area).Concat(new[] { (byte)(levels.TryGetValue(area, out var level) ? level : 0) }).ToArray()));

            foreach (var card in cards)
                await Send(Frame(SetUserCard, Numbers(userId).Concat(new[] { (byte)card.KeyCardId })
                    .Concat(BitConverter.GetBytes(card.Number).Reverse()).ToArray()));
        }

        #endregion
    }
}
