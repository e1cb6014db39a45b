/*
 * Queue that gathers the OutlookAPICommand objects for one internalId and folds repeated Change
 * commands into a single queued command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Commands
{
    class APICommandQueue : CommandQueue
    {
        /// <summary>
        /// Claims a command only if it is exactly an OutlookAPICommand, not a subclass, and carries
        /// the internalId of the queue's first command; an empty queue never claims one.
        /// </summary>
        public override bool IsResponsible(Command cmd)
        {
            if (typeof(OutlookAPICommand) != cmd.GetType() || Commands.Count == 0)
            {
                return false;
            }

            OutlookAPICommand foreignAPICommand = (OutlookAPICommand)cmd;
            OutlookAPICommand myCommand = (OutlookAPICommand)Commands.First();

            if (foreignAPICommand.internalId.Equals(myCommand.internalId))
            {
                return true;
            }
            else
            {
                return false;
            }
                
        }

        /// <summary>
        /// True only when the queue already holds a Change command and the incoming command is also
        /// a Change; other change types never need a merge.
        /// </summary>
        public override bool IsMergeNeeded(Command cmd)
        {
            List<Command> change = Commands.Where(c => (c as OutlookAPICommand).eventChangeType == Settings.ChangeType.Change).ToList();
            if (change.Count >= 1 && (cmd as OutlookAPICommand).eventChangeType == Settings.ChangeType.Change)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the earliest queued Change command and copies newEntity into it only when the
        /// incoming command was created later, so an older, late-arriving command cannot overwrite
        /// newer data. The incoming command itself is not queued.
        /// </summary>
        public override Command Merge(Command cmd)
        {
            List<Command> change = Commands.Where(c => (c as OutlookAPICommand).eventChangeType == Settings.ChangeType.Change).ToList();
            
            if (change.Count > 0)
            {
                OutlookAPICommand foundCommand = (OutlookAPICommand)change.First();
                OutlookAPICommand newCommand = (OutlookAPICommand)cmd;

                if (newCommand.creationDate > foundCommand.creationDate)
                {
                    foundCommand.newEntity = newCommand.newEntity;
                }

                return foundCommand;
            }
            else
            {
                throw new Exception("Invalid merge call - nothing to merge!");
            }
        }
    }
}
