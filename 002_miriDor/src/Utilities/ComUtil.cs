using System;
using System.Runtime.InteropServices;

namespace miriDor.Utilities
{
    /// <summary>
    /// Releases COM objects (Outlook / Redemption). Every method accepts null and objects that are
    /// no COM objects; those are skipped.
    /// </summary>
    static class ComUtil
    {
        /// <summary>
        /// Releases the object completely (reference count to zero).
        /// </summary>
        public static void FinalReleaseObject(object obj)
        {
            if (obj != null && Marshal.IsComObject(obj))
            {
                try
                {
                    Marshal.FinalReleaseComObject(obj);
                }
                catch (Exception) { }
            }
        }

        public static void FinalReleaseObjects(params object[] objects)
        {
            if (objects == null)
                return;

            foreach (object obj in objects)
            {
                FinalReleaseObject(obj);
            }
        }

        /// <summary>
        /// Releases one reference of each object.
        /// </summary>
        public static void ReleaseObjects(params object[] objects)
        {
            if (objects == null)
                return;

            foreach (object obj in objects)
            {
                if (obj != null && Marshal.IsComObject(obj))
                {
                    try
                    {
                        Marshal.ReleaseComObject(obj);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// True if the object can still be used: not null and, for a COM object, a wrapper that is
        /// still connected to its underlying object (not released yet). Plain .NET objects are
        /// always usable.
        /// </summary>
        public static bool CheckComObject(object obj)
        {
            if (obj == null)
                return false;

            if (!Marshal.IsComObject(obj))
                return true;

            try
            {
                IntPtr unknown = Marshal.GetIUnknownForObject(obj);
                Marshal.Release(unknown);
                return true;
            }
            catch (Exception)
            {
                // InvalidComObjectException: the wrapper was separated from its COM object
                return false;
            }
        }
    }
}
