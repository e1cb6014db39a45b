/*
 * Builds a roaming folder in a temporary directory holding a log, a data file and a vsto log. It
 * points XDG_CONFIG_HOME at that directory only while CreateLogArchive runs, then checks the
 * archive holds exactly those three files under their relative paths.
 */
using System;
using System.IO;
using System.Linq;
using galvaVo;
using Ionic.Zip;
using Xunit;

namespace velveto.Tests.Ionic
{
    [Collection("Ionic")]
    public class SupportMethodsTests
    {
        [Fact]
        public void CreateLogArchiveZipsLogsDataAndTheVstoLogOfTheRoamingFolder()
        {
            // On Mono the roaming folder (%APPDATA%) is $XDG_CONFIG_HOME.
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string velveto = Path.Combine(root, "velveto");
            Directory.CreateDirectory(Path.Combine(velveto, "log"));
            Directory.CreateDirectory(Path.Combine(velveto, "data"));
            File.WriteAllText(Path.Combine(velveto, "log", "miriDor.log"), "started");
            File.WriteAllText(Path.Combine(velveto, "data", "velvetoData.db3"), "db");
            File.WriteAllText(Path.Combine(velveto, "miriDor.vsto.log"), "vsto");
            string archive = Path.Combine(root, "support.zip");
            string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The variable is restored in finally, so a failing call still leaves the process
            // environment the other Ionic tests share as it was.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            try
            {
                new SupportMethods().CreateLogArchive(archive, false);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);
            }

            using (ZipFile zip = ZipFile.Read(archive))
            {
                // Directory entries are dropped and names sorted, so the comparison depends only
                // on the set of files, with forward slashes as stored in the zip.
                var files = zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName).OrderBy(n => n);
                Assert.Equal(new[] { "data/velvetoData.db3", "log/miriDor.log", "miriDor.vsto.log" }, files);
            }
            Directory.Delete(root, true);
        }
    }
}
