/*
 * A trigger that becomes active once a deadline passes; on each reset it moves the deadline one
 * period past the reset time. All times come from SystemTime.Now.
 */
using System;
using miriDor.Utilities;

namespace miriDor.Action.Trigger
{


    class PeriodicalTrigger : AbstractTrigger
    {
        public const string NAME = "PeriodTrigger";
        DateTime nextTrigger;
        int periodSeconds = 0;

        /// <summary>
        /// The first firing is startOffset seconds after construction; e.g. seconds 60 and
        /// startOffset 10 fire about 10 s in, then 60 s after each Reset.
        /// </summary>
        public PeriodicalTrigger(int seconds, int startOffset)
            : base(NAME)
        {
            periodSeconds = seconds;
            nextTrigger = SystemTime.Now().AddSeconds(startOffset);
        }

        override protected void Evaluate()
        {
            DateTime now = SystemTime.Now();
            long nowValue = now.Ticks;
            if (nextTrigger.Ticks <= SystemTime.Now().Ticks)
                State = true;
        }

        override protected void Reset()
        {
            State = false;
            // The next deadline counts from the reset, not from the previous deadline, so a late
            // reset pushes later firings back.
            nextTrigger = SystemTime.Now().AddSeconds(periodSeconds);
        }

        internal class Builder : AbstractTriggerBuilder
        {
            int periodSeconds;
            int offsetSeconds;
            public Builder(int seconds, int startOffset = 0)
            {
                periodSeconds = seconds;
                offsetSeconds = startOffset;
            }

            override protected AbstractTrigger CreateTrigger()
            {
                PeriodicalTrigger trigger = new PeriodicalTrigger(periodSeconds,offsetSeconds);
                return trigger;
            }
        }
    }
}
