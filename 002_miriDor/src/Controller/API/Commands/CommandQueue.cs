/*
 * Base class for command queues: subclasses decide which commands they accept and how to merge
 * them, while Execute works through the list in insertion order, one head command per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Model.Entities;
using System.Threading;

namespace miriDor.Controller.API.Commands
{
    abstract class CommandQueue
    {
        private static int IdCount;
        public long Id { get; private set; }

        protected List<Command> Commands { get; set; }

        public int Count { get { return Commands.Count; } } 

        public CommandQueue()
        {
            // Interlocked keeps the ids unique across threads; the first queue created gets 1.
            this.Id = Interlocked.Increment(ref IdCount);
            this.Commands = new List<Command>();
        }

        public virtual void AddCommand(Command cmd)
        {
            this.Commands.Add(cmd);
        }

        /// <summary>
        /// Completed commands are dropped first, then only the head command runs, and only once its
        /// NextExecution has passed. A waiting head therefore holds back everything behind it until
        /// a later call.
        /// </summary>
        public virtual void Execute()
        {
            if (this.Commands.Any(c => c.status == Settings.CommandStatus.Completed))
            {
                Commands.RemoveAll(c => c.status == Settings.CommandStatus.Completed);
            }

            if (this.Commands.Count > 0)
            {
                Command cmd = this.Commands.First();
                if (cmd.NextExecution.ToLocalTime() < DateTime.Now)
                {
                    cmd.Execute();
                }
            }
        }

        public abstract bool IsResponsible(Command cmd);
        public abstract bool IsMergeNeeded(Command cmd);
        public abstract Command Merge(Command cmd);
    }
}
