/*
 * Converts times to Unix seconds and exposes a replaceable clock.
 */
using System;

namespace miriDor.Utilities
{
    public static class SystemTime
    {

        public static int TicksToTimestamp(DateTime time)
        {
            DateTime dateStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Converts to UTC and truncates, so noon UTC on 1970-01-02 gives 129600.
            return (int)(time.ToUniversalTime() - dateStart).TotalSeconds;
        }

        public static Func<DateTime> Now = () => { return DateTime.Now; };
    }
}
