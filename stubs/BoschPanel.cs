// Stand-in for a Bosch intrusion panel (B/G series, Solution, AMAX): a plain Mode 2 automation
// listener on 127.0.0.1. Its areas, points, outputs and users come from its own JSON file; it answers
// each command from that state, NAKs what it does not know, refuses a wrong passcode, and pushes the
// subscribed notifications when its state changes. It prints each command it receives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PrilaRio.StandIns
{
    public class PanelState
    {
        public int Port { get; set; }
        public byte PanelType { get; set; } = 0xA4;
        public byte FirmwareVersion { get; set; } = 3;
        public int FirmwareRevision { get; set; } = 1;
        public string Passcode { get; set; }
        public bool UserChangesAllowed { get; set; } = true;
        public bool BellsOn { get; set; }
        public Dictionary<int, PanelArea> Areas { get; set; } = new Dictionary<int, PanelArea>();
        public Dictionary<int, PanelPoint> Points { get; set; } = new Dictionary<int, PanelPoint>();
        public Dictionary<int, PanelOutput> Outputs { get; set; } = new Dictionary<int, PanelOutput>();
        public Dictionary<int, PanelUser> Users { get; set; } = new Dictionary<int, PanelUser>();
        public List<PanelEvent> EventMemory { get; set; } = new List<PanelEvent>();
    }

    public class PanelArea
    {
        public string Name { get; set; }
        public byte Status { get; set; } = 0x04;
    }

    public class PanelPoint
    {
        public string Name { get; set; }
        public int Area { get; set; }
        public byte Status { get; set; } = 0x03;
        public bool Bypassed { get; set; }
    }

    public class PanelOutput
    {
        public string Name { get; set; }
        public bool Active { get; set; }
    }

    public class PanelUser
    {
        public string Passcode { get; set; }
        public Dictionary<int, int> Levels { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, long> Cards { get; set; } = new Dictionary<int, long>();
    }

    public class PanelEvent
    {
        public int Priority { get; set; }
        public int Area { get; set; }
        public int Item { get; set; }
    }

    public class BoschPanel : IDisposable
    {
        private const byte Ack = 0xFC, Nak = 0xFD, AckWithData = 0xFE;
        private const byte NakInvalidLength = 0x02, NakInvalidCommand = 0x03, NakInvalidState = 0x04, NakOutOfRange = 0x05, NakCannotArm = 0x08;

        // area status after each arm type (BoschArmType numbering, 1 = disarm)
        private static readonly byte[] ArmedStatus = { 0, 0x04, 0x09, 0x01, 0x02, 0x03, 0x01, 0x09, 0x03, 0x02, 0x0A, 0x0B, 0x0C, 0x0A, 0x0B, 0x0C };
        private static readonly int[] ForceArmTypes = { 6, 7, 8, 9, 13, 14, 15 };

        private readonly TcpListener _listener;
        private readonly List<Session> _sessions = new List<Session>();
        private readonly object _lock = new object();

        private class Session
        {
            public NetworkStream Stream;
            public bool LoggedIn;
            public bool[] Subscribed = new bool[10];
        }

        public BoschPanel(PanelState state)
        {
            State = state;
            _listener = new TcpListener(IPAddress.Loopback, state.Port);
        }

        public static BoschPanel Load(string path) => new BoschPanel(JsonConvert.DeserializeObject<PanelState>(File.ReadAllText(path)));

        public PanelState State { get; }
        public List<byte> Received { get; } = new List<byte>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public BoschPanel Start()
        {
            _listener.Start();
            Task.Run(Accept);
            return this;
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_lock)
                foreach (var session in _sessions)
                    session.Stream.Close();
        }

        /// <summary>A point changes state at the panel: subscribers get notification type 07.</summary>
        public void SetPointStatus(int point, byte status)
        {
            lock (_lock)
            {
                State.Points[point].Status = status;
                Push(0x07, new[] { (byte)(point >> 8), (byte)point, status });
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var session = new Session { Stream = client.GetStream() };
                lock (_lock) _sessions.Add(session);
                Task.Run(() => Serve(session));
            }
        }

        private async Task Serve(Session session)
        {
            try
            {
                while (true)
                {
                    var header = await Read(session.Stream, 2);
                    var body = await Read(session.Stream, header[1]);
                    lock (_lock)
                    {
                        byte[] reply;
                        if (header[0] != 0x01 || body.Length == 0)
                            reply = new[] { Nak, NakInvalidLength };
                        else
                        {
                            Received.Add(body[0]);
                            Console.WriteLine($"panel {Port}: command {body[0]:x2} {BitConverter.ToString(body.Skip(1).ToArray())}");
                            reply = !session.LoggedIn && body[0] != 0x01 && body[0] != 0x06
                                ? new[] { Nak, NakInvalidState }
                                : Handle(session, body[0], body.Skip(1).ToArray());
                        }

                        if (body.Length > 0 && body[0] >= 0x41 && body[0] <= 0x44)
                            Console.WriteLine($"panel {Port}: users {JsonConvert.SerializeObject(State.Users)}");
                        session.Stream.Write(new[] { (byte)0x01, (byte)reply.Length }.Concat(reply).ToArray(), 0, reply.Length + 2);
                        foreach (var push in _pending)
                            Push(push.Key, push.Value.ToArray());
                        _pending.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"panel {Port}: connection closed - {ex.Message}");
                lock (_lock) _sessions.Remove(session);
                session.Stream.Close();
            }
        }

        private static async Task<byte[]> Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }

            return buffer;
        }

        // notifications to send once the reply is out: type -> entries
        private readonly SortedDictionary<byte, List<byte>> _pending = new SortedDictionary<byte, List<byte>>();

        private void Notify(byte type, params byte[] entry)
        {
            if (!_pending.ContainsKey(type)) _pending[type] = new List<byte>();
            _pending[type].AddRange(entry);
        }

        private void Push(byte type, byte[] entries)
        {
            var size = new Dictionary<byte, int> { { 0x04, 3 }, { 0x06, 3 }, { 0x07, 3 } }[type];
            var payload = new[] { type, (byte)(entries.Length / size) }.Concat(entries).ToArray();
            var frame = new[] { (byte)0x02, (byte)(payload.Length >> 8), (byte)payload.Length }.Concat(payload).ToArray();
            foreach (var session in _sessions.Where(s => s.LoggedIn && s.Subscribed[type]))
                session.Stream.Write(frame, 0, frame.Length);
        }

        private static byte[] Data(params byte[] data) => new[] { AckWithData }.Concat(data).ToArray();

        private static byte[] Mask(IEnumerable<int> numbers)
        {
            var list = numbers.ToList();
            var mask = new byte[list.Count == 0 ? 1 : (list.Max() - 1) / 8 + 1];
            foreach (var n in list)
                mask[(n - 1) / 8] |= (byte)(0x80 >> ((n - 1) % 8));
            return mask;
        }

        private static IEnumerable<int> Unmask(IEnumerable<byte> mask) =>
            mask.SelectMany((b, i) => Enumerable.Range(0, 8).Where(bit => (b & (0x80 >> bit)) != 0).Select(bit => i * 8 + bit + 1));

        private static List<int> Numbers(byte[] data, int from = 0) =>
            Enumerable.Range(0, (data.Length - from) / 2).Select(i => (data[from + 2 * i] << 8) + data[from + 2 * i + 1]).ToList();

        private static string Text(byte[] data, int from) =>
            Encoding.ASCII.GetString(data, from, Math.Max(0, data.Length - from)).TrimEnd('\0');

        private static byte[] Name(string name) => Data(Encoding.ASCII.GetBytes(name + "\0"));

        private byte[] Handle(Session session, byte command, byte[] data)
        {
            var numbers = Numbers(data);
            var first = numbers.FirstOrDefault();
            switch (command)
            {
                case 0x01:
                    return Data(State.PanelType, 1, 0, 0, 0, 5, 0, 0, 0, 1, 0, 0, 0, 0);
                case 0x06:
                    if (data.Length < 2 || data[0] != 0x01 || Text(data, 1) != State.Passcode) return Data(0x00);
                    if (_sessions.Any(s => s.LoggedIn && s != session)) return Data(0x02);
                    session.LoggedIn = true;
                    return Data(0x01);
                case 0x20:
                    return Data(State.FirmwareVersion, (byte)(State.FirmwareRevision >> 8), (byte)State.FirmwareRevision, State.PanelType, 0, 0, 0, 0, 0, 0, 0, 0, 0);
                case 0x5F:
                    if (data.Length != 11 || data[0] != 0x01) return new[] { Nak, NakOutOfRange };
                    session.Subscribed = data.Skip(1).Select(b => b == 0x01).ToArray();
                    return new[] { Ack };
                case 0x24:
                    return Data(Mask(State.Areas.Keys));
                case 0x30:
                    return Data(Mask(State.Outputs.Keys));
                case 0x35:
                    return Data(Mask(State.Points.Keys));
                case 0x31:
                    return Data(Mask(State.Outputs.Where(o => o.Value.Active).Select(o => o.Key)));
                case 0x29:
                    return State.Areas.TryGetValue(first, out var area) ? Name(area.Name) : new[] { Nak, NakOutOfRange };
                case 0x33:
                    return State.Outputs.TryGetValue(first, out var output) ? Name(output.Name) : new[] { Nak, NakOutOfRange };
                case 0x3C:
                    return State.Points.TryGetValue(first, out var point) ? Name(point.Name) : new[] { Nak, NakOutOfRange };
                case 0x26:
                    if (numbers.Count == 0 || numbers.Any(a => !State.Areas.ContainsKey(a))) return new[] { Nak, NakOutOfRange };
                    return Data(numbers.SelectMany(a => new[] { (byte)(a >> 8), (byte)a, State.Areas[a].Status }).ToArray());
                case 0x59:
                    if (numbers.Count == 0 || numbers.Any(p => !State.Points.ContainsKey(p))) return new[] { Nak, NakOutOfRange };
                    return Data(numbers.SelectMany(p => new[] { (byte)(p >> 8), (byte)p, State.Points[p].Status }).ToArray());
                case 0x36:
                    if (!State.Areas.ContainsKey(first)) return new[] { Nak, NakOutOfRange };
                    return Data(Mask(State.Points.Where(p => p.Value.Area == first).Select(p => p.Key)));
                case 0x39:
                    return Data(State.Points.Where(p => p.Value.Bypassed && p.Key >= first).Select(p => p.Key).OrderBy(p => p)
                        .Take(99).SelectMany(p => new[] { (byte)(p >> 8), (byte)p }).ToArray());
                case 0x23:
                    return Data(State.EventMemory.Where(e => data.Length == 1 && e.Priority == data[0])
                        .SelectMany(e => new byte[] { (byte)(e.Area >> 8), (byte)e.Area, 0x01, (byte)(e.Item >> 8), (byte)e.Item }).ToArray());
                case 0x27:
                    return Arm(data);
                case 0x32:
                    if (data.Length != 3 || !State.Outputs.TryGetValue(first, out output)) return new[] { Nak, NakOutOfRange };
                    output.Active = data[2] != 0;
                    Notify(0x06, data[0], data[1], (byte)(output.Active ? 1 : 0));
                    return new[] { Ack };
                case 0x3A:
                case 0x3B:
                    if (numbers.Count == 0 || numbers.Any(p => !State.Points.ContainsKey(p))) return new[] { Nak, NakOutOfRange };
                    numbers.ForEach(p => State.Points[p].Bypassed = command == 0x3A);
                    return new[] { Ack };
                case 0x19:
                    State.BellsOn = false;
                    return new[] { Ack };
                case 0x07:
                    if (data.Length != 1 || data[0] < 0x1E || data[0] > 0x20) return new[] { Nak, NakOutOfRange };
                    return Data((byte)(State.UserChangesAllowed ? 1 : 0));
                case 0x41:
                    if (data.Length < 3) return new[] { Nak, NakOutOfRange };
                    if (!State.Users.ContainsKey(first)) State.Users[first] = new PanelUser();
                    State.Users[first].Passcode = Text(data, 2);
                    return new[] { Ack };
                case 0x42:
                    if (data.Length != 5 || !State.Users.TryGetValue(first, out var user)) return new[] { Nak, NakOutOfRange };
                    if (data[4] == 0) user.Levels.Remove(numbers[1]);
                    else user.Levels[numbers[1]] = data[4];
                    return new[] { Ack };
                case 0x43:
                    if (data.Length != 11 || !State.Users.TryGetValue(first, out user)) return new[] { Nak, NakOutOfRange };
                    user.Cards[data[2]] = data.Skip(3).Aggregate(0L, (n, b) => (n << 8) | b);
                    return new[] { Ack };
                case 0x44:
                    return State.Users.Remove(first) ? new[] { Ack } : new[] { Nak, NakOutOfRange };
                default:
                    return new[] { Nak, NakInvalidCommand };
            }
        }

        private byte[] Arm(byte[] data)
        {
            if (data.Length < 2 || data[0] < 1 || data[0] >= ArmedStatus.Length) return new[] { Nak, NakOutOfRange };
            var areas = Unmask(data.Skip(1)).ToList();
            if (areas.Count == 0 || areas.Any(a => !State.Areas.ContainsKey(a))) return new[] { Nak, NakOutOfRange };
            var faulted = State.Points.Values.Any(p => areas.Contains(p.Area) && p.Status != 0x03 && !p.Bypassed);
            if (data[0] != 1 && !ForceArmTypes.Contains(data[0]) && faulted) return new[] { Nak, NakCannotArm };

            foreach (var a in areas.Where(a => State.Areas[a].Status != ArmedStatus[data[0]]))
            {
                State.Areas[a].Status = ArmedStatus[data[0]];
                Notify(0x04, (byte)(a >> 8), (byte)a, ArmedStatus[data[0]]);
            }

            return new[] { Ack };
        }
    }
}
