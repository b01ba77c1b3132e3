/*
 * Abstract base for controller messengers, each identified by UniqueKey. Commands arrive on an
 * inbound pub/sub queue and are run through a MessageHandler that subclasses fill in by overriding
 * BuildCommands. Progress and outcome are reported as MessageStatus records on a "status" queue.
 * StartListening must run first: it creates the cancellation source and opens the inbound queue.
 * It also starts a five-minute replay of the matching dead-letter queue. StopListening cancels
 * both and deletes the queue. Each received message gets a start status, an optional
 * firmware-version gate, execution with debug logging, and then a final success, expiry or failure
 * status.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gurock.SmartInspect;
using PrilaRio.dnaFusion.Bosch.Status;
using PrilaRio.Interfaces;
using PrilaRio.Messaging;
using PrilaRio.Messaging.Specification;
using TinyMessenger;

namespace PrilaRio.dnaFusion.Bosch
{
    public abstract class BaseMessenger :  IControllerMessenger
    {
        protected readonly Session SiSession;
        /// <summary>
        /// The same handler serves Execute, queued messages and the firmware-version lookup, so all
        /// three see the commands registered in BuildCommands.
        /// </summary>
        private readonly MessageHandler _messageHandler = new MessageHandler();

        /// <summary>
        /// This token source is shared by the inbound listener and the dead-letter repeat loop. It
        /// is null until StartListening runs.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// This holds the inbound queue once listening starts. Its address is also the base of the
        /// dead-letter queue name.
        /// </summary>
        protected IMessageQueue _queue;

        public BaseMessenger(int uniqueKey, Version firmwareVersion = null)
        {
            UniqueKey = uniqueKey;
            FirmwareVersion = firmwareVersion;
            SiSession = new Session(SiAuto.Si, "BaseMessenger");

            // This virtual call runs the subclass override before the subclass's own constructor
            // body, so overrides cannot rely on state that body sets.
            BuildCommands();
        }

        public virtual Version FirmwareVersion { get; set; }
        public virtual int UniqueKey { get; set; }
        
        /// <summary>
        /// Direct execution skips the queue, the firmware check and all status reporting.
        /// </summary>
        public virtual async Task Execute(IMessage message)
        {            
            await _messageHandler.Execute(message);
        }

        public virtual void SendMessageToQueue(params IMessage[] messages)
        {
            // A null or empty argument list sends nothing and opens no queue.
            if (messages == null || !messages.Any()) return;

            // The outbound queue uses the same name, pattern and key arguments as the inbound
            // queue opened in StartListening.
            var queue = MessageQueueFactory.CreateOutbound("controller", MessagePattern.PubSub, false, null, UniqueKey);

            foreach (var message in messages)
            {
                // Each message is wrapped in its own envelope, so N arguments produce N separate
                // queue messages.
                queue.Send(new Message
                {
                    Params = message
                });
            }
        }

        public void StartListening()
        {
            // The token source must exist before the private overload runs, because that overload
            // reads its Token.
            _cancellationTokenSource = new CancellationTokenSource();

            StartListening("controller", MessagePattern.PubSub);
        }

        public void StopListening()
        {
            // Both null checks let StopListening be called before StartListening without throwing.
            if (_cancellationTokenSource != null)
                _cancellationTokenSource.Cancel();

            if (_queue != null)
                MessageQueueFactory.Delete(_queue);
        }

        private void BuildCommands()
        {
            BuildCommands(_messageHandler);
        }

        /// <summary>
        /// Subclasses register their commands on the handler here; the base registers none.
        /// </summary>
        protected virtual void BuildCommands(MessageHandler handler)
        {
        }

        private void StartListening(string name, MessagePattern pattern)
        {
            var cancellationToken = _cancellationTokenSource.Token;

            _queue = MessageQueueFactory.CreateInbound(name, pattern, false, null, UniqueKey);
            _queue.Listen(OnMessageReceived, cancellationToken);

            // Every five minutes the dead-letter queue is replayed, and Wait blocks the repeat
            // callback until that pass ends. The same token stops both the listener and this loop.
            ActionExtensions.RepeatEvery(() =>
            {
                ProcessDeadLetter().Wait();
            }, TimeSpan.FromMinutes(5), cancellationToken);
        }

        private async Task OnMessageReceived(Message message)
        {
            // When Params is not an IMessage, status creation and the version check are skipped,
            // and ProcessMessageReceived returns at once.
            var messageParams = message.Params as IMessage;
            if (messageParams != null)
            {
                // An existing Status is kept as is, so only a message without one is announced as
                // started.
                if (message.Status == null)
                {
                    message.Status = new MessageStatus
                    {
                        Command = messageParams.ToString(),
                        Params = message.Params,
                        Controller = UniqueKey,
                        Started = DateTime.Now,
                        Station = messageParams.Station,
                        Tag = messageParams.Tag
                    };

                    // This first status carries Started but no outcome, which tells status
                    // listeners the command has begun.
                    SendCommandStatus(message.Status);
                }
                
                var extendedCheck = message.Params as IMessageVersionCheck;
                // The version gate applies unless Params opts out through SkipVersionCheck. It is
                // also skipped when FirmwareVersion is unknown or the handler reports no required
                // version.
                if (extendedCheck == null || !extendedCheck.SkipVersionCheck)
                {
                    if (FirmwareVersion != null)
                    {
                        var requiredVersion = _messageHandler.GetVersion(message);
                        // For example, firmware 2.1 against a required 3.0 compares below zero and
                        // fails; an equal or higher version passes.
                        if (requiredVersion != null && FirmwareVersion.CompareTo(requiredVersion) < 0)
                        {
                            message.Status.Failed = true;
                            message.Status.Stopped = DateTime.Now;
                            message.Status.Message = string.Format("Panel doesn't meet minimum firmware version requirement for {0} - ({1} < {2})", 
                                message.Status.Command, FirmwareVersion, requiredVersion);
                            SiSession.LogMessage(message.Status.Message);

                            // The message's own failure handler takes precedence over the
                            // parent's, and WillRetry records whether a retry is planned.
                            var failedMessageHandler = message.FailedMessageHandler() ?? message.Parent.FailedMessageHandler;
                            if (failedMessageHandler != null)
                                message.Status.WillRetry = failedMessageHandler.WillRetry(message);

                            SendCommandStatus(message.Status);                            
                            // The command is not executed after a version failure.
                            return;
                        }
                    }
                }
            }

            try
            {
                await ProcessMessageReceived(message);
            }
            catch (Exception ex)
            {
                // The failure status is sent before rethrowing, so the caller also sees the
                // exception. For dead-letter replay, that keeps the message in the dead queue.
                message.Status.Failed = true;
                message.Status.Message = ex.Message;
                message.Status.Stopped = DateTime.Now;

                var failedMessageHandler = message.FailedMessageHandler() ?? message.Parent.FailedMessageHandler;
                if (failedMessageHandler != null)
                    message.Status.WillRetry = failedMessageHandler.WillRetry(message);

                SendCommandStatus(message.Status);

                throw;
            }

            // An expired message ends unsuccessful but not Failed, because ProcessMessageReceived
            // returns without throwing.
            message.Status.Successful = !message.Status.Expired;
            message.Status.Stopped = DateTime.Now;

            SendCommandStatus(message.Status);
        }

        private async Task ProcessMessageReceived(Message message)
        {
            SiSession.EnterMethod(Level.Debug, this, "ProcessMessageReceived");

            var messageParams = message.Params as IMessage;
            if (messageParams == null) return;
            
            try
            {
                SiSession.LogString(Level.Debug, "Command", message.Status.Command);

                // Every public property of the command is logged by reflection. Any error here is
                // swallowed so logging can never stop execution.
                foreach (var param in messageParams.GetType().GetProperties())
                {
                    var value = param.GetValue(messageParams, null);
                    SiSession.LogString(Level.Debug, param.Name, (value == null) ? "null" : value.ToString());
                }
            }
            catch (System.Exception){}

            // Expiry is checked against local time. For example, Expires 10:00 with the clock at
            // 10:01 marks the status Expired and skips execution.
            if (messageParams.Expires != null)
            {
                if (DateTime.Now > messageParams.Expires.Value)
                {
                    SiSession.LogDateTime(string.Format("{0} - Expired", message.MessageType), messageParams.Expires.Value);                    
                    SiSession.LeaveMethod(Level.Debug, this, "ProcessMessageReceived");

                    message.Status.Expired = true;
                    return;
                }
            }

            // Non-interactive runs, such as a Windows service, execute without the UI log.
            // Interactive runs also publish a MessageLog on the TinyMessenger hub.
            if (!Environment.UserInteractive)
            {
                await _messageHandler.Execute(message);
                SiSession.LeaveMethod(Level.Debug, this, "ProcessMessageReceived");
                return;
            }

            // The hub is resolved from the TinyIoC container on every message, so it must be
            // registered before messages arrive interactively.
            var hub = TinyIoC.TinyIoCContainer.Current.Resolve<ITinyMessengerHub>();
            var log = new MessageLog
            {
                Arrived = message.ArrivedTime,
                Command = message.BodyType.Name,
                Target = UniqueKey.ToString()
            };

            try
            {
                await _messageHandler.Execute(message);
                log.Processed = DateTime.Now;
                hub.Publish(new GenericTinyMessage<MessageLog>(this, log));
            }
            catch (Exception ex)
            {
                log.Error = ex.Message;
                log.Failed = true;
                // The failure log is published before the exception is rethrown to
                // OnMessageReceived.
                hub.Publish(new GenericTinyMessage<MessageLog>(this, log));
                SiSession.LeaveMethod(Level.Debug, this, "ProcessMessageReceived");
                throw;
            }

            SiSession.LeaveMethod(Level.Debug, this, "ProcessMessageReceived");
        }

        protected void SendStatus(params BoschStatus[] statuses)
        {
            SiSession.EnterMethod(Level.Control, this, "SendStatus");

            try
            {
                // An empty array returns early, and the finally block still closes the logging
                // scope.
                if (!statuses.Any()) return;

                try
                {
                    var queue = MessageQueueFactory.CreateOutbound("status", MessagePattern.PubSub);                    
                    queue.Send(new Message
                    {
                        Params = statuses
                    });
                }
                catch (Exception ex)
                {
                    // Send errors are logged and not rethrown, so status reporting never
                    // interrupts the caller.
                    SiSession.LogException(ex);
                }
            }
            finally
            {
                SiSession.LeaveMethod(Level.Control, this, "SendStatus");
            }
        }

        protected void SendCommandStatus(params MessageStatus[] statuses)
        {
            try
            {
                // Only statuses with Tag above -1 are sent. For example, a status with Tag -1 is
                // dropped, and if every status is dropped, nothing is sent.
                var filteredStatus = statuses.Where(p => p.Tag > -1).ToArray();
                if (!filteredStatus.Any()) return;

                var queue = MessageQueueFactory.CreateOutbound("status", MessagePattern.PubSub);                
                queue.Send(new Message
                {
                    Params = filteredStatus
                });
            }
            catch (Exception ex)
            {
                SiSession.LogException(ex);
            }
        }

        /// <summary>
        /// Messages in "&lt;inbound address&gt;.dead" are replayed through the normal receive path.
        /// Each is removed with ReceiveById only after it succeeds, so failed ones stay for the
        /// next five-minute pass.
        /// </summary>
        private async Task ProcessDeadLetter()
        {
            SiSession.EnterMethod("ProcessDeadLetter");

            try
            {
                // _queue is assigned before the repeat is scheduled, so the dead-letter name is
                // always derived from the live inbound queue.
                var queue = MessageQueueFactory.CreateDefault(_queue.Address + ".dead", true);
                var messages = queue.GetAllMessages().ToArray();

                SiSession.LogInt("Dead letter messages", messages.Count());

                foreach (var message in messages)
                {
                    // Cancellation is checked between messages, so a message already being
                    // processed finishes first.
                    if (_cancellationTokenSource != null && _cancellationTokenSource.IsCancellationRequested) return;

                    try
                    {
                        await OnMessageReceived(message);
                        queue.ReceiveById(message.Id);
                    }
                    catch (Exception ex)
                    {
                        SiSession.LogException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                SiSession.LogException(ex);
            }
            finally
            {
                SiSession.LeaveMethod("ProcessDeadLetter");
            }
        }
    }
}
