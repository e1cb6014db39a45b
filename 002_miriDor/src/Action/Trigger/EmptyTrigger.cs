/*
 * A trigger that is always active: evaluating and resetting both leave its State true, so it never
 * blocks.
 */
using System;

namespace miriDor.Action.Trigger
{
    class EmptyTrigger : AbstractTrigger
    {
        public const string NAME = "TriggerEmpty";
        public EmptyTrigger()
            : base(NAME)
        { }


        override protected void Evaluate()
        {
            State = true;
        }

        override protected void Reset()
        {
            State = true;
        }

    }

}
