/*
 * Takes panel commands from the inbound "system" message queue, drops any that have expired, and
 * hands the rest to a MessageHandler that the constructor loads with one handler per command type.
 * Arm, disarm, bypass, output, status and silence commands go straight to the matching
 * controller's priority queue. Discovery, panel add/update/remove and user commands go into an
 * internal queue that a background loop drains. Start must run first: it patches the schema, loads
 * settings, rebuilds the controller map from Bosch_Panel rows, opens the listener, and then starts
 * the drain loop on the listener's token, which Stop cancels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PrilaRio.Messaging;
using PrilaRio.Messaging.Specification;
using Gurock.SmartInspect;
using TinyIoC;
using TinyMessenger;

namespace PrilaRio.dnaFusion.Bosch
{
    public class BoschManager
    {
        /// <summary>
        /// Holds the slower or structure-changing commands. The message handlers fill it and
        /// ProcessQueuedCommands empties it in FIFO order, so panel add/remove and user edits never
        /// run on the listener's callback.
        /// </summary>
        private readonly ConcurrentQueue<Command.Message> _commandQueue;
        /// <summary>
        /// Maps a Bosch_Panel ID to its controller. Start and the AddPanel/RemovePanel cases of the
        /// drain loop write it, while message callbacks read it at the same time, hence the
        /// concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<int, BoschController> _controllers;
        /// <summary>
        /// The dispatch table from message body type to handler method, filled once by
        /// BuildCommands in the constructor.
        /// </summary>
        private readonly MessageHandler _messageHandler = new MessageHandler();
        /// <summary>
        /// Created anew by each StartListening. The listener and the drain loop share its token, so
        /// one Cancel in StopListening ends both.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private IMessageQueue _queue;
        /// <summary>
        /// Passed by Start to StartListening as the name of the inbound queue.
        /// </summary>
        private const string SystemMessageQueueName = "system";

        public BoschManager()
        {
            // Called before any queue is created or listened on.
            MessageQueueFactory.EnsureQueuesExists();

            _controllers = new ConcurrentDictionary<int, BoschController>();
            _commandQueue = new ConcurrentQueue<Command.Message>();
            // Registration happens here, so every command type has a handler before Start opens
            // the listener.
            BuildCommands();
        }

        /// <summary>
        /// Stores the new token source and queue in fields, because StopListening needs both and
        /// Start reads the token to launch the drain loop.
        /// </summary>
        private void StartListening(string name, MessagePattern pattern)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _queue = MessageQueueFactory.CreateInbound(name, pattern);
            // OnMessageReceived is the callback for each incoming message, and the token is the
            // one StopListening cancels.
            _queue.Listen(OnMessageReceived, _cancellationTokenSource.Token);
        }


        /// <summary>
        /// Both null checks let Stop run safely even if Start never ran. Cancelling comes before
        /// the queue delete, so the drain loop and listener are told to stop before their queue
        /// disappears.
        /// </summary>
        private void StopListening()
        {
            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();

            if (_queue != null)
                MessageQueueFactory.Delete(_queue);
        }

        /// <summary>
        /// A message is dropped only when its Params is an IMessage with Expires set and the local
        /// clock is past that time. For example, with Expires at 10:00:05 and handling at 10:00:06,
        /// it is logged as expired and never executed. Messages without Params or Expires always
        /// run.
        /// </summary>
        private async Task OnMessageReceived(PrilaRio.Messaging.Specification.Message message)
        {
            if (message.Params is PrilaRio.Interfaces.IMessage imsg)
            {
                if (imsg.Expires.HasValue)
                {
                    // DateTime.Now is local time, so Expires is compared as a local time.
                    if (DateTime.Now > imsg.Expires)
                    {
                        SiAuto.Main.LogDateTime($"{message.MessageType} - Expired", imsg.Expires.Value);
                        return;
                    }
                }
            }

            // In an interactive session, each execution produces a MessageLog that is published on
            // the TinyMessenger hub for success and failure alike. As a service, the message
            // simply executes with no log object.
            if (Environment.UserInteractive)
            {
                var hub = TinyIoCContainer.Current.Resolve<ITinyMessengerHub>();
                var log = new MessageLog
                {
                    Arrived = message.ArrivedTime,
                    Command = message.BodyType.Name,
                    Target = "System"
                };

                try
                {
                    // For command types whose handler only enqueues, Execute returns once the
                    // command is queued. Processed then marks the time it was queued, not the time
                    // a panel acted on it.
                    await _messageHandler.Execute(message);

                    log.Processed = DateTime.Now;
                    hub.Publish(new GenericTinyMessage<MessageLog>(this, log));
                }
                catch (Exception ex)
                {
                    log.Error = ex.Message;
                    log.Failed = true;
                    hub.Publish(new GenericTinyMessage<MessageLog>(this, log));
                    // The failure is published first, then rethrown with its original stack, so
                    // the listener still sees the exception.
                    throw;
                }
            }
            else
            {
                await _messageHandler.Execute(message);
            }
        }


        /// <summary>
        /// The order matters. The schema patch runs before controllers read Bosch_Panel rows,
        /// settings load before controllers are built, and the drain loop starts only after
        /// StartListening has created the token source it reads.
        /// </summary>
        public void Start()
        {
            InitializeDatabase();

            AppSettings.LoadSettings();
            _controllers.Clear(true);
            LoadControllers();

            StartListening(SystemMessageQueueName, MessagePattern.Publish);
            // The token is taken from the source StartListening just created, so the
            // fire-and-forget drain loop ends when Stop cancels it.
            var cancellationToken = _cancellationTokenSource.Token;
            Task.Run(() => ProcessQueuedCommands(cancellationToken));
        }

        /// <summary>
        /// Adds an int NOT NULL CommandWaitTime column with default 5 to dbo.[Bosch.Panel], but
        /// only when the IF NOT EXISTS check finds no such column, so repeat runs change nothing.
        /// </summary>
        private void InitializeDatabase()
        {
            using (var context = DNAFusion.DbContext())
            {
                var sql = @"
                        SET ANSI_NULLS ON
                        SET QUOTED_IDENTIFIER ON
                        SET ANSI_PADDING ON

                        IF NOT EXISTS (SELECT O.Name FROM SysObjects O INNER JOIN SysColumns C ON O.ID=C.ID WHERE ObjectProperty(O.ID,'IsUserTable')=1 AND C.Name='CommandWaitTime' AND O.Name = 'Bosch.Panel')
                        BEGIN
                             ALTER TABLE [dbo].[Bosch.Panel] ADD [CommandWaitTime] int NOT NULL CONSTRAINT [DF_BoschPanel_CommandWaitTime]  DEFAULT ((5))
                        END
                     ";

                try
                {
                    // ExecuteSqlCommand returns the affected-row count reported by the batch, and
                    // that count is logged as the return code.
                    var result = context.Database.ExecuteSqlCommand(sql);
                    context.SaveChanges();
                    Log.WriteLine($"Applied database update script - return code ({result})");
                }
                catch (Exception ex)
                {
                    // A failure is logged and swallowed, so Start goes on to load settings and
                    // controllers regardless.
                    Log.WriteException("Manager:Error updating database", ex);
                }
            }
        }

        public void Stop()
        {
            StopListening();
        }

        /// <summary>
        /// Blocks on the async overload with GetAwaiter().GetResult(), so the context is disposed
        /// only after every row has been read.
        /// </summary>
        private void LoadControllers()
        {
            using (var context = DNAFusion.DbContext())
            {
                LoadControllers(context).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion on the caller's thread. Each Count() call is
        /// a separate query from the enumeration between them.
        /// </summary>
        private async Task LoadControllers(dnaModel context)
        {
            Log.WriteLine($"Manager: Loading {context.Bosch_Panel.Count()} Controllers started");

            foreach (var bp in context.Bosch_Panel)
            {
                var controller = new BoschController(bp);
                // TryAdd keeps the first controller for an ID and ignores later rows with the same
                // ID.
                _controllers.TryAdd(bp.ID, controller);
            }

            Log.WriteLine($"Manager: Loading of {context.Bosch_Panel.Count()} Controllers completed.");
        }

        /// <summary>
        /// Each of the 29 command types gets exactly one handler. Whether a type is queued or sent
        /// straight to a controller is decided in the handler, not here.
        /// </summary>
        private void BuildCommands()
        {
            _messageHandler.Register<Command.Discover>(HandleDiscover);
            _messageHandler.Register<Command.SendStatus>(HandleSendStatus);
            _messageHandler.Register<Command.Disarm>(HandleDisarm);
            _messageHandler.Register<Command.MasterArmInstant>(HandleMasterArmInstant);
            _messageHandler.Register<Command.MasterArmDelay>(HandleMasterArmDelay);
            _messageHandler.Register<Command.MasterArmInstantForce>(HandleMasterArmInstantForce);
            _messageHandler.Register<Command.MasterArmDelayForce>(HandleMasterArmDelayForce);
            _messageHandler.Register<Command.PerimeterArmInstant>(HandlePerimeterArmInstant);
            _messageHandler.Register<Command.PerimeterArmDelay>(HandlePerimeterArmDelay);
            _messageHandler.Register<Command.PerimeterArmDelayForce>(HandlePerimeterArmDelayForce);
            _messageHandler.Register<Command.PerimeterArmInstantForce>(HandlePerimeterArmInstantForce);
            _messageHandler.Register<Command.Stay1Arm>(HandleStay1Arm);
            _messageHandler.Register<Command.Stay1ArmForce>(HandleStay1ArmForced);
            _messageHandler.Register<Command.Stay2Arm>(HandleStay2Arm);
            _messageHandler.Register<Command.Stay2ArmForce>(HandleStay2ArmForced);
            _messageHandler.Register<Command.AwayArm>(HandleAwayArm);
            _messageHandler.Register<Command.AwayArmForce>(HandleAwayArmForce);
            _messageHandler.Register<Command.BypassPoint>(HandleBypassPoint);
            _messageHandler.Register<Command.UnbypassPoint>(HandleUnbypassPoint);
            _messageHandler.Register<Command.ActivateOutput>(HandleActivateOutput);
            _messageHandler.Register<Command.DeactivateOutput>(HandleDeactivateOutput);
            _messageHandler.Register<Command.UpdatePanel>(HandleUpdatePanel);
            _messageHandler.Register<Command.RemovePanel>(HandleRemovePanel);
            _messageHandler.Register<Command.AddPanel>(HandleAddPanel);
            _messageHandler.Register<Command.AddUser>(HandleAddUser);
            _messageHandler.Register<Command.EditUser>(HandleEditUser);
            _messageHandler.Register<Command.RemoveUser>(HandleRemoveUser);
            _messageHandler.Register<Command.DownloadAllUsers>(HandleDownloadAllUsers);
            _messageHandler.Register<Command.SilenceBells>(HandleSilenceBells);
        }

        /// <summary>
        /// Runs until the token is cancelled. Each pass drains the internal queue one command at a
        /// time, awaiting any async controller call before moving on, and then sleeps 250 ms.
        /// </summary>
        private async Task ProcessQueuedCommands(CancellationToken cancellationToken)
        {
            Log.WriteLine("Manager: Starting ProcessQueuedCommands()");

            while (!cancellationToken.IsCancellationRequested)
            {
                var retries = 0;

                while (_commandQueue.Any() && retries < 10)
                    if (_commandQueue.TryDequeue(out var command))
                    try
                    {
                        // Only Discover, UpdatePanel, RemovePanel, AddPanel, AddUser, EditUser,
                        // RemoveUser and DownloadAllUsers have cases here. Any other type that was
                        // dequeued is dropped without action.
                        switch (command)
                        {
                            case Command.Discover cmd:
                                // A positive PanelId discovers that one panel. Zero or a negative
                                // value walks every controller, awaiting each discovery in turn,
                                // so panels are discovered one after another, not in parallel.
                                if (cmd.PanelId > 0)
                                {
                                    Log.WriteLine(
                                        $"Manager: Processing Discovery: {cmd.Site}.P{cmd.PanelId}");

                                    foreach (var item in _controllers.Where(entry => entry.Key == cmd.PanelId))
                                        await item.Value.DiscoverCommand();
                                }
                                else
                                {
                                    Log.WriteLine("Manager: Processing Discover on All Panels");

                                    foreach (var item in _controllers)
                                    {
                                        await item.Value.DiscoverCommand();

                                        Log.WriteLine(
                                            $"Manager: Processing Discovery for panel:  {cmd.Site}.P{cmd.PanelId}");
                                    }
                                }

                                break;

                            case Command.UpdatePanel cmd:
                                Log.WriteLine($"Manager: Processing UpdatePanel:{cmd.Site}.P{cmd.PanelId}");

                                // FirstOrDefault on the dictionary yields a default pair with a
                                // null Value when no key matches, so the null check is what skips
                                // unknown panels.
                                var pairToUpdate =
                                    _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);

                                // Only a restart is requested here. The controller stays in the
                                // map, and the panel row is not reread at this point.
                                if (pairToUpdate.Value != null)
                                    // Allow the controller to shutdown naturally
                                    pairToUpdate.Value.RequestRestart();
                                break;

                            case Command.RemovePanel cmd:
                                Log.WriteLine($"Manager: Processing RemovePanel:{cmd.Site}.P{cmd.PanelId}");

                                // The controller is removed from the map before it is stopped, so
                                // commands arriving afterwards can no longer find it.
                                if (_controllers.TryRemove(cmd.PanelId, out var controller))
                                    // Stop the controller
                                    controller.StopCommunications();
                                break;

                            case Command.AddPanel cmd:
                                Log.WriteLine($"Manager: Processing AddPanel:{cmd.Site}.P{cmd.PanelId}");

                                // The panel row is read fresh from the database, so a panel added
                                // after Start can be picked up without a restart.
                                using (var context = DNAFusion.DbContext())
                                {
                                    var bp = context.Bosch_Panel.FirstOrDefault(p => p.ID == cmd.PanelId);
                                    // The else branch covers both a missing row and an existing
                                    // controller, and both log the same message.
                                    if (bp != null && !_controllers.ContainsKey(bp.ID))
                                    {
                                        var newController = new BoschController(bp);
                                        _controllers.TryAdd(bp.ID, newController);
                                    }
                                    else
                                    {
                                        Log.WriteLine(
                                            $"Manager: AddPanel for {cmd.Site}.P{cmd.PanelId} failed because panel was already added.");
                                    }
                                }

                                break;

                            case Command.AddUser cmd:
                                Log.WriteLine(
                                    $"Manager: Processing AddUser: {cmd.Site}.P{cmd.PanelId} - User: {cmd.BoschUserId}");
                                var pairAddUser =
                                    _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
                                // A user command for a panel with no controller is logged as
                                // processing and then dropped.
                                if (pairAddUser.Value != null)
                                    // Add the new user
                                    pairAddUser.Value.AddUserCommand(cmd);
                                break;
                            case Command.EditUser cmd:
                                Log.WriteLine(
                                    $"Manager: Processing EditUser: {cmd.Site}.P{cmd.PanelId} - User: {cmd.BoschUserId}");
                                var panelIds = new List<int>();
                                // A PanelId of 0 fans the edit out to every panel the user can
                                // reach. For example, if the user's group levels are groups 3 and
                                // 4, group 3 has area levels on panels 1 and 2, and group 4 on
                                // panel 2, then Distinct gives panels 1 and 2.
                                if (cmd.PanelId == 0)
                                {
                                    Log.WriteLine(
                                        $"Manager: EditUser: {cmd.Site}.P{cmd.PanelId} - User: {cmd.BoschUserId} - All Panels Version");
                                    using (var context = DNAFusion.DbContext())
                                    {
                                        var res = context.Bosch_UserGroupLevels.Where(bugl => bugl.UserID == cmd.BoschUserId)
                                            .Join(context.Bosch_AreaLevel, ugl => ugl.GroupID, al => al.GroupID,
                                                (ugl, al) => al.Panel).Distinct();

                                        panelIds.AddRange(res);
                                    }
                                }
                                else
                                {
                                    panelIds.Add(cmd.PanelId);
                                }

                                foreach (var panelId in panelIds)
                                {
                                    Log.WriteLine(
                                        $"Manager: Processed EditUser: {cmd.Site}.P{panelId} - User: {cmd.BoschUserId}");
                                    var controllerPairs =
                                        _controllers
                                            .Where(item => item.Key == panelId);

                                    foreach (var controllerPair in controllerPairs)
                                    {
                                        // The same command object is updated and passed for each
                                        // panel, so PanelId holds the current panel at each call.
                                        // A Site of 0 is set to 1 before the first controller
                                        // receives it.
                                        cmd.PanelId = panelId;
                                        if (cmd.Site == 0)
                                        {
                                            cmd.Site = 1;
                                        }
                                        controllerPair.Value.EditUserCommand(cmd);
                                        Log.WriteLine(
                                            $"Manager: Processed EditUser: {cmd.Site}.P{panelId} - User: {cmd.BoschUserId}");
                                    }
                                }

                                break;

                            case Command.RemoveUser cmd:
                                Log.WriteLine(
                                    $"Manager: Processing RemoveUser: {cmd.Site}.P{cmd.PanelId} - User: {cmd.BoschUserId}");
                                // Uses the same lookup-and-null-check pattern as AddUser, so an
                                // unknown panel ID is ignored.
                                var pairRemove =
                                    _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
                                if (pairRemove.Value != null)
                                    pairRemove.Value.RemoveUserCommand(cmd);
                                break;

                            case Command.DownloadAllUsers cmd:
                                Log.WriteLine($"Manager: Processing DownloadAllUsersCommand: {cmd.Site}.P{cmd.PanelId}");
                                var pairToUpdateDownload =
                                    _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
                                if (pairToUpdateDownload.Value != null)
                                    pairToUpdateDownload.Value.DownloadAllUsersCommand(cmd);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing command is only logged, not put back in the queue, and
                        // draining goes on with the next command.
                        Log.WriteException("Manager: Exception in ProcessQueuedCommands", ex);
                    }

                // The delay is not tied to the token, so a cancellation is noticed only after the
                // current 250 ms wait ends.
                await Task.Delay(250);
            }

            Log.WriteLine("Manager: Exiting ProcessQueuedCommands()");
        }

        #region Command Messages

        /// <summary>
        /// The queued handlers below only log and enqueue, which keeps the listener callback short.
        /// The real work happens later in ProcessQueuedCommands.
        /// </summary>
        private void HandleDiscover(Command.Discover cmd)
        {
            Log.WriteLine($"Queued Discovery: Site:{cmd.Site} - Panel:{cmd.PanelId}");
            _commandQueue.Enqueue(cmd);
        }

        private void HandleAddUser(Command.AddUser cmd)
        {
            Log.WriteLine("Manager: Queued AddUser: {0}.P{1} - User: {2}", cmd.Site, cmd.PanelId, cmd.BoschUserId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleEditUser(Command.EditUser cmd)
        {
            Log.WriteLine("Manager: Queued EditUser: {0}.P{1} - User: {2}", cmd.Site, cmd.PanelId, cmd.BoschUserId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleRemoveUser(Command.RemoveUser cmd)
        {
            Log.WriteLine("Manager: Queued RemoveUser: {0}.P{1} - User: {2}", cmd.Site, cmd.PanelId, cmd.BoschUserId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleDownloadAllUsers(Command.DownloadAllUsers cmd)
        {
            Log.WriteLine("Manager: Queued DownloadAllUsersCommand: {0}.P{1}", cmd.Site, cmd.PanelId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleRemovePanel(Command.RemovePanel cmd)
        {
            Log.WriteLine("Manager: Queued RemovePanel:{0}.P{1}", cmd.Site, cmd.PanelId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleUpdatePanel(Command.UpdatePanel cmd)
        {
            Log.WriteLine("Manager: Queued UpdatePanel:{0}.P{1}", cmd.Site, cmd.PanelId);
            _commandQueue.Enqueue(cmd);
        }

        private void HandleAddPanel(Command.AddPanel cmd)
        {
            Log.WriteLine("Manager: Queued AddPanel:{0}.P{1}", cmd.Site, cmd.PanelId);
            _commandQueue.Enqueue(cmd);
        }

        /// <summary>
        /// The direct handlers from here on skip the internal queue. Each one looks up the
        /// controller by PanelId and hands the command to AddPriorityCommandToQueue, so a queued
        /// discovery does not hold them up.
        /// </summary>
        private void HandleSendStatus(Command.SendStatus cmd)
        {
            Log.WriteLine("Manager: Queued HandleSendStatus: {0}.P{1}", cmd.Site, cmd.PanelId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            // If no controller has this PanelId, Value is null and the command is dropped silently
            // with nothing but the log line above.
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// Logs site, panel and area, and then uses the same direct priority routing as SendStatus.
        /// </summary>
        private void HandleDisarm(Command.Disarm cmd)
        {
            Log.WriteLine("Manager: Queued HandleDisarm: {0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleMasterArmInstant(Command.MasterArmInstant cmd)
        {
            Log.WriteLine("Manager: Queued HandleMasterArmInstant:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleMasterArmDelay(Command.MasterArmDelay cmd)
        {
            Log.WriteLine("Manager: Queued HandleMasterArmDelay:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleMasterArmDelayForce(Command.MasterArmDelayForce cmd)
        {
            Log.WriteLine("Manager: Queued HandleMasterArmDelayForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// Uses the same lookup and priority routing as the other arm handlers. Only the log text
        /// and the command type differ.
        /// </summary>
        private void HandlePerimeterArmInstant(Command.PerimeterArmInstant cmd)
        {
            Log.WriteLine("Manager: Queued HandleMasterArmInstanceForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId,
                cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleMasterArmInstantForce(Command.MasterArmInstantForce cmd)
        {
            Log.WriteLine("Manager: Queued HandleMasterArmInstanceForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId,
                cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandlePerimeterArmDelay(Command.PerimeterArmDelay cmd)
        {
            Log.WriteLine("Manager: Queued PerimeterarmAreaDelay:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId,
                cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandlePerimeterArmDelayForce(Command.PerimeterArmDelayForce cmd)
        {
            Log.WriteLine("Manager: Queued PerimeterarmAreaDelayForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId,
                cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandlePerimeterArmInstantForce(Command.PerimeterArmInstantForce cmd)
        {
            Log.WriteLine("Manager: Queued PerimeterarmAreaInstantForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId,
                cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// The stay, away and force variants below share this routing. The controller receives the
        /// typed command and tells the variants apart.
        /// </summary>
        private void HandleStay1Arm(Command.Stay1Arm cmd)
        {
            Log.WriteLine("Manager: Queued Stay1Arm:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleStay1ArmForced(Command.Stay1ArmForce cmd)
        {
            Log.WriteLine("Manager: Queued Stay1ArmForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleStay2Arm(Command.Stay2Arm cmd)
        {
            Log.WriteLine("Manager: Queued Stay2Arm:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleStay2ArmForced(Command.Stay2ArmForce cmd)
        {
            Log.WriteLine("Manager: Queued Stay2ArmForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleAwayArm(Command.AwayArm cmd)
        {
            Log.WriteLine("Manager: Queued AwayArm:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleAwayArmForce(Command.AwayArmForce cmd)
        {
            Log.WriteLine("Manager: Queued AwayArmForce:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// Bypass and unbypass add PointId to the log, and the whole command, point included, goes
        /// to the controller's priority queue.
        /// </summary>
        private void HandleBypassPoint(Command.BypassPoint cmd)
        {
            Log.WriteLine("Manager: Queued BypassPoint:{0}.P{1}.A{2}.I{3}", cmd.Site, cmd.PanelId, cmd.AreaId,
                cmd.PointId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleUnbypassPoint(Command.UnbypassPoint cmd)
        {
            Log.WriteLine("Manager: Queued UnbypassPoint:{0}.P{1}.A{2}.I{3}", cmd.Site, cmd.PanelId, cmd.AreaId,
                cmd.PointId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// Output commands carry the output number in PointId, which the log prints with an O
        /// prefix.
        /// </summary>
        private void HandleActivateOutput(Command.ActivateOutput cmd)
        {
            Log.WriteLine("Manager: Queued ActivateOutput : {0}.P{1}.O{2}", cmd.Site, cmd.PanelId, cmd.PointId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        private void HandleDeactivateOutput(Command.DeactivateOutput cmd)
        {
            Log.WriteLine("Manager: Queued DeactivateOutput:{0}.P{1}.O{2}", cmd.Site, cmd.PanelId, cmd.PointId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        /// <summary>
        /// Silencing bells follows the same direct route, so it does not wait behind queued
        /// discovery or user work.
        /// </summary>
        private void HandleSilenceBells(Command.SilenceBells cmd)
        {
            Log.WriteLine("Manager: Queued Silence Bells:{0}.P{1}.A{2}", cmd.Site, cmd.PanelId, cmd.AreaId);
            var pair = _controllers.FirstOrDefault(item => item.Key == cmd.PanelId);
            pair.Value?.AddPriorityCommandToQueue(cmd);
        }

        #endregion
    }
}
