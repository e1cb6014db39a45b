/*
 * Maps a RibbonTarget to the ribbon ID string Outlook uses for that window type, and returns null
 * for any target not listed.
 */
#region


#endregion

namespace miriDor.Settings
{
    internal static class RibbonTargetExtensions
    {
        public static string ToRibbonId(this RibbonTarget target)
        {
            switch (target)
            {
                case RibbonTarget.Explorer:
                    return "Microsoft.Outlook.Explorer";
                case RibbonTarget.MailRead:
                    return "Microsoft.Outlook.Post.Read";
                default:
                    return null;
            }
        }
    }
}
