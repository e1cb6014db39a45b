namespace miriDor.Controller.Outlook.Mapper
{
    using System;

    static class DateTimeExtensions
    {
        /// <summary>
        /// Is needed, cause C# invents weird date's like 1601 if nothing is sets (for example: MapiFolder).
        /// </summary>
        public static bool IsDateInitial(this DateTime date)
        {
            // Treats every known "not set" sentinel as initial: zero ticks, MinValue, the Unix
            // epoch, and 1601-01-01 (the FILETIME epoch).
            if (date.Ticks == 0) return true;
            if (date.Ticks == DateTime.MinValue.Ticks) return true;
            if (date.Ticks == new DateTime(1970, 1, 1).Ticks) return true;
            if (date.Ticks == new DateTime(1601, 1, 1).Ticks) return true;
            return false;
        }
    }
}
