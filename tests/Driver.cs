using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using PrilaRio.dnaFusion.Bosch.Status;
using PrilaRio.Messaging;
using PrilaRio.Messaging.Specification;
using PrilaRio.StandIns;
using Xunit;

namespace PrilaRio.dnaFusion.Bosch.Tests
{
    /// <summary>
    /// The driver as the service starts it, with panel, queue and database stand-ins in a folder of its own
    /// </summary>
    public sealed class Driver : IDisposable
    {
        /// <summary>
        /// The counter is static and incremented before use, so the first row gets id 2, and ids
        /// stay unique across every Driver in the test run.
        /// </summary>
        private static int _nextPanelId = 1;
        /// <summary>
        /// A new folder for each Driver keeps queues and database from leaking between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bosch-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<BoschPanel> Panels = new List<BoschPanel>();
        public readonly List<int> PanelIds = new List<int>();
        public readonly dnaModel Database;
        public BoschManager Manager;

        public Driver(int panels = 1, string passcode = "1234")
        {
            Directory.CreateDirectory(_folder);
            // Both variables are set before DbContext is created and before Start, so the database
            // and the manager's queues use this driver's folder.
            Environment.SetEnvironmentVariable(MessageQueueFactory.RootVariable, Path.Combine(_folder, "queues"));
            Environment.SetEnvironmentVariable(DNAFusion.DatabaseVariable, Path.Combine(_folder, "dnafusion.json"));
            Database = DNAFusion.DbContext();
            for (var i = 0; i < panels; i++)
                AddPanelRow(passcode);
            Database.SaveChanges();
        }

        public Bosch_Panel AddPanelRow(string passcode = "1234")
        {
            var panel = new BoschPanel(new PanelState
            {
                Passcode = "1234",
                Areas = { { 1, new PanelArea { Name = "Office" } }, { 2, new PanelArea { Name = "Dock" } } },
                Points =
                {
                    { 1, new PanelPoint { Name = "Front Door", Area = 1 } },
                    { 2, new PanelPoint { Name = "Dock Door", Area = 2, Status = 0x02 } },
                    { 9, new PanelPoint { Name = "Motion", Area = 2 } }
                },
                Outputs = { { 1, new PanelOutput { Name = "Siren" } } }
            }).Start();
            Panels.Add(panel);
            var row = new Bosch_Panel { ID = Interlocked.Increment(ref _nextPanelId), Site = 1, Name = "Panel", IPAddress = "127.0.0.1", Port = panel.Port, AutomationPasscode = passcode, CommandWaitTime = 2 };
            PanelIds.Add(row.ID);
            Database.Bosch_Panel.Add(row);
            return row;
        }

        /// <summary>
        /// With waitOnline true, Start waits up to ten seconds per panel for an Online Panel status
        /// and fails the test if one never comes.
        /// </summary>
        public Driver Start(bool waitOnline = true)
        {
            Manager = new BoschManager();
            Manager.Start();
            if (waitOnline)
                foreach (var id in PanelIds)
                    WaitFor(s => s.Any(p => p.PanelId == id && p.Type == "Panel" && p.Online == true));
            return this;
        }

        /// <summary>
        /// With a controller id, the command goes to that controller's pub/sub queue; otherwise it
        /// goes to the system publish queue.
        /// </summary>
        public void Send(Command.Message command, int? controller = null)
        {
            var queue = controller.HasValue
                ? MessageQueueFactory.CreateOutbound("controller", MessagePattern.PubSub, false, null, controller)
                : MessageQueueFactory.CreateOutbound("system", MessagePattern.Publish);
            queue.Send(new Message { Params = command });
        }

        /// <summary>
        /// Published reads every message on the status queue; ClearPublished is what removes them.
        /// </summary>
        public List<object> Published() =>
            MessageQueueFactory.CreateDefault("status", false).GetAllMessages().Select(m => m.Params).ToList();

        /// <summary>
        /// Only BoschStatus arrays are flattened; command statuses, which are MessageStatus arrays,
        /// are left out.
        /// </summary>
        public List<BoschStatus> Statuses() => Published().OfType<BoschStatus[]>().SelectMany(s => s).ToList();

        public void ClearPublished()
        {
            // Each message listed at the start is removed by its id; messages published after the
            // listing stay on the queue.
            foreach (var message in MessageQueueFactory.CreateDefault("status", false).GetAllMessages())
                MessageQueueFactory.CreateDefault("status", false).ReceiveById(message.Id);
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, then fails the test with the current statuses as
        /// JSON. The returned list is a fresh read, so it may include statuses published after the
        /// condition first held.
        /// </summary>
        public List<BoschStatus> WaitFor(Func<List<BoschStatus>, bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition(Statuses()))
            {
                Assert.True(DateTime.Now < until, "status not published: " + JsonConvert.SerializeObject(Statuses()));
                Thread.Sleep(50);
            }

            return Statuses();
        }

        public MessageStatus WaitForCommandStatus(Func<MessageStatus, bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            MessageStatus status;
            // Command statuses from all published MessageStatus arrays are searched, and the first
            // that matches the condition is returned.
            while ((status = Published().OfType<MessageStatus[]>().SelectMany(s => s).FirstOrDefault(condition)) == null)
            {
                Assert.True(DateTime.Now < until, "command status not published");
                Thread.Sleep(50);
            }

            return status;
        }

        public static void Eventually(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "condition not met");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            if (Manager != null)
            {
                Manager.Stop();
                var controllers = typeof(BoschManager).GetField("_controllers", BindingFlags.NonPublic | BindingFlags.Instance);
                ((ConcurrentDictionary<int, BoschController>)controllers.GetValue(Manager)).Clear(true);
            }

            Panels.ForEach(p => p.Dispose());
        }
    }
}
