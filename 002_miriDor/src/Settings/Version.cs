/*
 * Holds a four-part version number, parses it from dotted text and orders two versions by
 * comparing major, minor, build and revision in turn, so a later part decides only when all
 * earlier parts are equal.
 */
using System;
using System.Windows.Forms;


using System.Text.RegularExpressions;

namespace miriDor.Settings
{
    class Version
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int Build { get; set; }
        public int Revision { get; set; }

        public static Version FromString(string versionString)
        {
            Version version = new Version();

            // Anchored pattern of one to four dot-separated digit runs; the anchors make the lazy
            // quantifiers still take whole runs. Text that does not match, such as "1.x", leaves
            // every group empty, giving 0.0.0.0.
            Regex regex = new Regex(@"^(\d+?)(?:\.(\d+?))?(?:\.(\d+?))?(?:\.(\d+?))?$");
            Match match = regex.Match(versionString);
            version.MajorVersion = (match.Groups[1].Value != "" ? int.Parse(match.Groups[1].Value) : 0);
            version.MinorVersion = (match.Groups[2].Value != "" ? int.Parse(match.Groups[2].Value) : 0);
            version.Build = (match.Groups[3].Value != ""? int.Parse(match.Groups[3].Value): 0);
            version.Revision = (match.Groups[4].Value != "" ? int.Parse(match.Groups[4].Value) : 0);

            return version;
        }

        public bool IsLower(Version thanThis)
        {
            if (MajorVersion < thanThis.MajorVersion)
                return true;
            if (MajorVersion == thanThis.MajorVersion && MinorVersion < thanThis.MinorVersion)
                return true;
            if (MajorVersion == thanThis.MajorVersion && MinorVersion == thanThis.MinorVersion && Build < thanThis.Build)
                return true;
            if (MajorVersion == thanThis.MajorVersion && MinorVersion == thanThis.MinorVersion && Build == thanThis.Build && Revision < thanThis.Revision)
                return true;

            return false;
        }

        /// <summary>
        /// Returns 1 when version1 is strictly lower than version2 and -1 otherwise, equal versions
        /// included, so 2.0 against 1.9 and 1.0 against 1.0 both give -1.
        /// </summary>
        public static int CompareVersion(Version version1, Version version2)
        {
            if (version1.MajorVersion < version2.MajorVersion)
                return 1;
            if (version1.MajorVersion == version2.MajorVersion && version1.MinorVersion < version2.MinorVersion)
                return 1;
            if (version1.MajorVersion == version2.MajorVersion && version1.MinorVersion == version2.MinorVersion && version1.Build < version2.Build)
                return 1;
            if (version1.MajorVersion == version2.MajorVersion && version1.MinorVersion == version2.MinorVersion && version1.Build == version2.Build && version1.Revision < version2.Revision)
                return 1;

            return -1;
        }
    }
}
