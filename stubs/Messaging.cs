// Stand-in for the maker's message-queue library (PrilaRio.Interfaces, PrilaRio.Messaging and
// PrilaRio.Messaging.Specification), which runs over a queue server that is not here.
// A queue is a folder under the folder that PRILARIO_QUEUES names; a message is one JSON file,
// written with Newtonsoft type names so that Params comes back as its own type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrilaRio.Messaging;
using PrilaRio.Messaging.Specification;

namespace PrilaRio.Interfaces
{
    public interface IMessage
    {
        DateTime? Expires { get; }
        string Station { get; }
        int Tag { get; }
    }

    public interface IMessageVersionCheck
    {
        bool SkipVersionCheck { get; }
    }

    public interface IControllerMessenger
    {
        Version FirmwareVersion { get; set; }
        int UniqueKey { get; set; }
        Task Execute(IMessage message);
        void SendMessageToQueue(params IMessage[] messages);
    }
}

namespace PrilaRio.Messaging.Specification
{
    public class Message
    {
        public string Id { get; set; }
        public object Params { get; set; }
        public MessageStatus Status { get; set; }
        public DateTime ArrivedTime { get; set; }

        [JsonIgnore]
        public Type BodyType => Params?.GetType();

        [JsonIgnore]
        public string MessageType => BodyType?.Name;

        [JsonIgnore]
        public IMessageQueue Parent { get; set; }

        public IFailedMessageHandler FailedMessageHandler() => Parent?.FailedMessageHandler;
    }

    public class MessageStatus
    {
        public string Command { get; set; }
        public object Params { get; set; }
        public int Controller { get; set; }
        public string Station { get; set; }
        public int Tag { get; set; }
        public DateTime Started { get; set; }
        public DateTime? Stopped { get; set; }
        public bool Successful { get; set; }
        public bool Failed { get; set; }
        public bool Expired { get; set; }
        public bool WillRetry { get; set; }
        public string Message { get; set; }
    }

    public interface IFailedMessageHandler
    {
        bool WillRetry(Message message);
    }

    /// <summary>A failed message stays on the queue's dead letter, which is read again later, unless it has expired.</summary>
    public class DeadLetterHandler : IFailedMessageHandler
    {
        public bool WillRetry(Message message) =>
            !(message.Params is Interfaces.IMessage m && m.Expires.HasValue && m.Expires.Value < DateTime.Now);
    }
}

namespace PrilaRio.Messaging
{
    public enum MessagePattern
    {
        Publish,
        PubSub
    }

    public interface IMessageQueue
    {
        string Address { get; }
        IFailedMessageHandler FailedMessageHandler { get; }
        void Send(Message message);
        Task Listen(Func<Message, Task> handler, CancellationToken cancellationToken);
        IEnumerable<Message> GetAllMessages();
        Message ReceiveById(string id);
    }

    public static class MessageQueueFactory
    {
        public const string RootVariable = "PRILARIO_QUEUES";

        public static string Root =>
            Environment.GetEnvironmentVariable(RootVariable) ?? Path.Combine(Path.GetTempPath(), "prilario-queues");

        public static void EnsureQueuesExists()
        {
            CreateDefault("system", false);
            CreateDefault("status", false);
        }

        public static IMessageQueue CreateInbound(string name, MessagePattern pattern, bool transactional = false,
            string server = null, int? uniqueKey = null) =>
            CreateDefault(uniqueKey.HasValue ? $"{name}.{uniqueKey}" : name, transactional);

        public static IMessageQueue CreateOutbound(string name, MessagePattern pattern, bool transactional = false,
            string server = null, int? uniqueKey = null) =>
            CreateInbound(name, pattern, transactional, server, uniqueKey);

        public static IMessageQueue CreateDefault(string address, bool transactional) => new FileQueue(address);

        public static void Delete(IMessageQueue queue)
        {
            var folder = Path.Combine(Root, queue.Address);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    public static class ActionExtensions
    {
        public static Task RepeatEvery(Action action, TimeSpan interval, CancellationToken cancellationToken) =>
            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    action();
                    try
                    {
                        await Task.Delay(interval, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            });
    }

    internal class FileQueue : IMessageQueue
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented
        };

        private readonly string _folder;

        public FileQueue(string address)
        {
            Address = address;
            _folder = Path.Combine(MessageQueueFactory.Root, address);
            Directory.CreateDirectory(_folder);
        }

        public string Address { get; }
        public IFailedMessageHandler FailedMessageHandler { get; } = new DeadLetterHandler();

        public void Send(Message message)
        {
            Directory.CreateDirectory(_folder);
            message.Id = $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}";
            var path = Path.Combine(_folder, message.Id + ".json");
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(message, Settings));
            File.Move(path + ".tmp", path);
        }

        public IEnumerable<Message> GetAllMessages()
        {
            var files = Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.json") : new string[0];
            foreach (var file in files.OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f, StringComparer.Ordinal))
            {
                var message = Read(file);
                if (message != null) yield return message;
            }
        }

        public Message ReceiveById(string id)
        {
            var path = Path.Combine(_folder, id + ".json");
            var message = Read(path);
            if (message != null) File.Delete(path);
            return message;
        }

        private Message Read(string path)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<Message>(File.ReadAllText(path), Settings);
                message.Id = Path.GetFileNameWithoutExtension(path);
                message.Parent = this;
                if (message.ArrivedTime == default(DateTime)) message.ArrivedTime = File.GetLastWriteTime(path);
                return message;
            }
            catch (IOException)
            {
                return null; // gone, or still being written
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public Task Listen(Func<Message, Task> handler, CancellationToken cancellationToken) =>
            Task.Run(async () =>
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    foreach (var message in GetAllMessages().ToList())
                    {
                        if (cancellationToken.IsCancellationRequested) break;
                        var path = Path.Combine(_folder, message.Id + ".json");
                        try
                        {
                            await handler(message);
                        }
                        catch (Exception)
                        {
                            new FileQueue(Address + ".dead").Send(message);
                        }

                        try
                        {
                            File.Delete(path);
                        }
                        catch (IOException)
                        {
                        }
                    }

                    await Task.Delay(100);
                }
            });
    }
}
