namespace miriDor.Controller.Outlook
{
    using System;

    /// <summary>
    /// Simple exception to be thrown if some error occurs in outlook access.
    /// </summary>
    internal class OutlookControllerException : Exception
    {
        /// <summary>
        /// Thrown for errors while accessing Outlook.
        /// </summary>
        public OutlookControllerException(string message)
            : base(message)
        {
        }
    }
}
