using System;

namespace miriDor.Utilities
{
    /// <summary>
    /// I can't dare to change OutlookLibrary, but I don't want to manually handle defaults in velvetoOutlook in case it changes later..
    /// </summary>
    class APIDefaults
    {
        /// <summary>
        /// Works for any T, so value types are never null and always return the value unchanged.
        /// </summary>
        public static T OnNull<T>(T value, T defaultValue)
        {
            return value == null ? defaultValue : value;
        }


        public static int OnZero(int value, int defaultValue)
        {
            return value == 0 ? defaultValue : value;
        }
        public static long OnZero(long value, long defaultValue)
        {
            return value == 0 ? defaultValue : value;
        }
        /// <summary>
        /// ChangeType to int throws on values outside the int range or on non-numeric text.
        /// Fractions are rounded, so 0.4 counts as zero and returns the default.
        /// </summary>
        public static T OnZero<T>(T value, T defaultValue) where T : IConvertible
        {
            int cvalue = (int)Convert.ChangeType(value, typeof(int));
            if (cvalue == 0) return defaultValue;
            return value;
        }
        public static DateTime OnEmptyDate(DateTime value, DateTime defaultValue)
        {
            // Zero ticks is DateTime.MinValue, the value of default(DateTime).
            return value.Ticks == 0 ? defaultValue : value;
        }
    }
}
