using System;
using System.Drawing;
using System.Globalization;

namespace miriDor.View.OutlookIntegration
{
    /// <summary>
    /// Version and look of the running Outlook, which the navigation strip, the ribbon and the
    /// mail formatting adapt to. Initialize must run once at start; until then the version is 0.
    /// </summary>
    static class OutlookInfo
    {
        /// <summary>
        /// Major version with the minor part, e.g. 14.0 for Outlook 2010 and 15.0 for Outlook 2013.
        /// </summary>
        public static double OutlookVersion { get; private set; }

        /// <summary>
        /// Background of Outlook's navigation pane.
        /// </summary>
        public static Color NavigationBackColor
        {
            get { return OutlookVersion >= 15 ? Color.White : Color.FromArgb(227, 239, 255); }
        }

        /// <summary>
        /// Background of the selected folder in the navigation pane.
        /// </summary>
        public static Color FolderSelectionBackground
        {
            get { return OutlookVersion >= 15 ? Color.FromArgb(205, 232, 255) : Color.FromArgb(255, 231, 148); }
        }

        /// <summary>
        /// Font Outlook shows plain text mails in: Calibri 11 pt from Outlook 2010 on, Courier New
        /// 10 pt before.
        /// </summary>
        public static OutlookFont ReadingPaneFont
        {
            get
            {
                return OutlookVersion >= 14
                    ? new OutlookFont() { fontFace = "Calibri", fontSize = 11 }
                    : new OutlookFont() { fontFace = "Courier New", fontSize = 10 };
            }
        }

        /// <summary>
        /// Takes the version from the Outlook application, whose Version reads like "15.0.0.4420".
        /// </summary>
        public static void Initialize(Microsoft.Office.Interop.Outlook.Application outlookApp)
        {
            string[] parts = outlookApp.Version.Split('.');
            OutlookVersion = Double.Parse(parts[0] + "." + (parts.Length > 1 ? parts[1] : "0"), CultureInfo.InvariantCulture);
        }
    }

    class OutlookFont
    {
        public string fontFace { get; set; }
        public int fontSize { get; set; }
    }
}
