/*
 * Keeps persisted commands in per-namespace lists of queues and runs those queues from a
 * background thread. AddCommand is called both by apps and by LoadQueue at start-up. It finds or
 * creates the responsible queue, merges the command into that queue or stores it, and then asks
 * the queue to execute. ExecuteQueues wakes every two seconds, drops empty queues and executes the
 * rest. One static lock guards the dictionary and all enqueueing, so AddCommand and the periodic
 * pass never interleave.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using miriDor.Utilities;
using miriDor.Model.Entities;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Utilities.Logging;
using miriDor.Settings;


namespace miriDor.Controller.API.Commands
{
    class CommandManager
    {
        /// <summary>
        /// Static, so the lock is shared by every CommandManager instance, not only this one.
        /// </summary>
        private static readonly object listAndEnqueueLock = new object();

        private IDataProvider dataProvider;
        private IEventPublisher eventPublisher;
        private CommandQueueFactory queueFactory;
        private CommandFactory cmdFactory;

        /// <summary>
        /// Keyed by the command's app namespace; each namespace can hold several queues, each
        /// responsible for its own commands.
        /// </summary>
        private Dictionary<String, List<CommandQueue>> queues;

        /// <summary>
        /// The background loop checks this flag once per pass; ShutDown clears it, and the loop
        /// exits after the current sleep and pass finish.
        /// </summary>
        public bool IsCommandThreadActive { get; set; }

        /// <summary>
        /// Pausing affects only the periodic pass; AddCommand still executes the queue it just
        /// filled.
        /// </summary>
        private bool isHalted { get; set; }

        private SecureThread thread { get; set; }

        public CommandManager([MainProvider] IDataProvider dataProvider, CommandQueueFactory queueFactory, IEventPublisher publisher)
        {
            this.dataProvider = dataProvider;
            this.eventPublisher = publisher;
            this.queueFactory = queueFactory;
            this.cmdFactory = new CommandFactory(dataProvider);
            this.queues = new Dictionary<string, List<CommandQueue>>();
        }

        public void Start()
        {
            // Stored commands are re-queued, and each is tried once on this thread, before the
            // periodic loop starts.
            LoadQueue();
            IsCommandThreadActive = true;
            this.thread = new SecureThread(ExecuteQueues);
            this.thread.Start(TaskPrio.CoreAndUI);
        }

        public void ShutDown()
        {
            IsCommandThreadActive = false;
        }

        public void HaltProcessing()
        {
            this.isHalted = true;
        }

        public void ContinueProcessing()
        {
            this.isHalted = false;
        }

        public void AddCommand(Command command)
        {
            if (command == null)
            {
                throw new ArgumentException(string.Format(ErrorTexts.ParameterNull, "Command"));
            }

            // Lock queues so when executor runs we are save
            lock (listAndEnqueueLock)
            {

                using (IDataContext ctx = dataProvider.CreateDataContext(true))
                {
                    if (!queues.ContainsKey(command.appNamespace))
                        queues[command.appNamespace] = new List<CommandQueue>();

                    bool queueFound = false;
                    CommandQueue relevantQueue = null;

                    foreach (CommandQueue queue in queues[command.appNamespace])
                    {
                        try
                        {
                            // An exception thrown by IsResponsible is swallowed and that queue is
                            // treated as not responsible; the first queue that accepts the command
                            // is chosen.
                            if (queue.IsResponsible(command))
                            {
                                relevantQueue = queue;
                                queueFound = true;
                                break;
                            }
                        }
                        catch { }
                    }

                    // Is no queue found, create a new one
                    if (!queueFound)
                    {
                        // A new queue is only added to the list for the command's namespace, so
                        // queues are never shared across apps.
                        relevantQueue = queueFactory.CreateQueue(command);
                        queues[command.appNamespace].Add(relevantQueue);
                    }

                    // On a merge, the combined command replaces the stored record and the incoming
                    // command is not added to the queue; in both branches the queue is executed
                    // afterwards.
                    if (relevantQueue.IsMergeNeeded(command))
                    {
                        Command newCommand = relevantQueue.Merge(command);
                        ctx.Update(newCommand);
                    }
                    else
                    {
                        // Add command to database
                        if (command.commandId == 0)
                        {
                            // A commandId of 0 marks an unsaved command: a parent record with the
                            // same namespace and type is inserted first, and its generated id is
                            // copied onto the command before the command itself is inserted. A
                            // command that already has an id is queued without a new insert.
                            Command parentCommand = new Command(command.appNamespace);
                            parentCommand.type = command.type;
                            parentCommand = (Command)ctx.Insert(parentCommand);
                            command.commandId = parentCommand.commandId;
                            ctx.Insert(command);
                        }

                        // Set on every queued command, including ones rebuilt by LoadQueue, before
                        // any queue can run it.
                        command.EventPublisher = this.eventPublisher;
                        relevantQueue.AddCommand(command);
                        
                    }
                    // Try to execute queue
                    relevantQueue.Execute();
                }
            }
        }

        public void ExecuteQueues()
        {
            while (this.IsCommandThreadActive)
            {
                
                // The sleep comes before each pass, so the first periodic execution happens at
                // least two seconds after Start.
                Thread.Sleep(2000);
                if (!this.isHalted)
                {
                    lock (listAndEnqueueLock)
                    {
                        foreach (string app in queues.Keys)
                        {
                            // Only list contents change here, not the dictionary keys being
                            // enumerated, so removing empty queues during the loop is allowed.
                            queues[app].RemoveAll(q => q.Count == 0);

                            foreach (CommandQueue queue in queues[app])
                            {
                                queue.Execute();
                            }
                        }
                    }
                }
            }
        }

        public void LoadQueue()
        {
            // Every stored Command is fetched and replayed through AddCommand, so rebuilt commands
            // go through queue matching and merging again.
            IDataContext ctx = dataProvider.CreateDataContext(false);
            List<Command> cmds = ctx.Fetch<Command>();
            foreach (Command cmd in cmds)
            {
                AddCommand(cmdFactory.CreateCommand(cmd));
            }
        }
    }
}
