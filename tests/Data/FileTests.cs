/*
 * Drives real add-in dialogs with mouse and keys through xdotool while an AddInHost runs apps with
 * HOME pointed at a fresh temporary folder. That way the dialogs open in a folder the test made
 * and deletes afterwards. Window polls xdotool until a visible window of the given name is found,
 * Xdotool runs one command and fails the test if it does not end, and Run starts the process and
 * collects its output under a time limit. One test covers an app's file API: its own cache,
 * downloads from a local server, and the folder and file pickers. The other makes a self-signed
 * certificate with openssl, serves it, and checks that the core certificate script saves the same
 * DER bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using velveto.Tests.AddIn;
using velveto.Tests.Store;
using Xunit;

namespace velveto.Tests.Data
{
    /// <summary>Tests that answer the add-in's dialogs with mouse and keys, alone on the display.</summary>
    [CollectionDefinition("Desktop", DisableParallelization = true)]
    public class DesktopCollection
    {
    }

    /// <summary>
    /// Joining the Desktop collection keeps these tests from running alongside any other
    /// collection, because mouse and keys go to whichever window is on the display.
    /// </summary>
    [Collection("Desktop")]
    public class FileTests
    {
        private const string Ns = "com.example.files";

        [Fact]
        public void AnAppWithFilesAuthorizationReadsAndWritesItsCacheAndThePickedFolders()
        {
            // The local server answers the log path with a body the test checks later, and the
            // path /none fails, which exercises the failed-download case.
            var server = velveto.Tests.Ionic.LocalServer.Start(new Dictionary<string, string>());
            string url = "http://127.0.0.1:" + server.Port;
            // A second save with false to an existing path returns null and keeps the first
            // content. A save to '../escape.txt' returns null even with true. A failed download
            // leaves no file behind. The pickers are nested, so the file picker opens only after a
            // folder was chosen. Saving the same file twice into the new subfolder yields a second
            // name with (1) before the extension.
            string script = DataApp.Script(Ns, "",
                @"velveto.io.save('notes/today.txt', 'aGVsbG8=', false);
                  L('exists ' + velveto.io.exists('notes/today.txt') + ' ' + velveto.io.exists('notes/other.txt'));
                  L('again ' + velveto.io.save('notes/today.txt', 'eA==', false) + ' ' + velveto.io.get('notes/today.txt'));
                  L('outside ' + velveto.io.save('../escape.txt', 'eA==', true) + ' missing ' + velveto.io.get('none.txt'));
                  L('link ' + velveto.io.getLinkPath('notes/today.txt'));
                  velveto.io.download('dl/log.json', '" + url + @"/api/user/0/m/log', false);
                  velveto.io.download('dl/none.json', '" + url + @"/none', false);
                  L('downloaded ' + velveto.io.get('dl/log.json') + ' ' + velveto.io.exists('dl/none.json'));
                  velveto.io.showFolderPicker('Where to?', function (folder) {
                      var inbox = folder.createSubfolder('inbox');
                      L('picked ' + folder.path + ' sub ' + inbox.path + ' found ' + folder.getSubfolder('inbox').folderId.length + ' again ' + velveto.io.getFolder(folder.folderId).path);
                      velveto.io.showFilePicker('Which file?', null, function (files) {
                          L('file ' + files.length + ' ' + files[0].getFileName() + ' ' + files[0].getFileSize());
                          files[0].saveTo(inbox, function (name) {
                              L('saved ' + name);
                              files[0].saveTo(inbox, function (name) { L('saved again ' + name); });
                          });
                      });
                  });");
            // The GUID makes the folder unique, so folders picked and created in this run start
            // out empty and are deleted in the finally block.
            string home = Path.Combine(Path.GetTempPath(), "velveto-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "docs"));
            string report = Path.Combine(home, "docs", "report.txt");
            File.WriteAllText(report, "quarterly report");
            try
            {
                using (var host = new AddInHost())
                {
                    host.Environment["HOME"] = home;   // the pickers' "Personal" folder
                    host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0", "Files"), new Dictionary<string, string> { { "main.js", script } });
                    host.AddApp("com.example.nofiles", AddInHost.Manifest("com.example.nofiles", "1.0", "Contacts"), new Dictionary<string, string>
                        { { "main.js", DataApp.Script("com.example.nofiles", "", "L('save ' + velveto.io.save('a.txt', 'eA==', true));") } });
                    host.Start();
                    // The dialogs are driven only after the first app has logged its done line.
                    host.WaitForLog("Log for " + Ns + ": T done");

                    // The user picks "Personal" in the folder browser, then goes there in the file dialog and types the file's path.
                    string browser = Window("Browse For Folder");
                    // Mouse offsets given with --window are relative to that window, so they hit
                    // the same spots wherever the dialog opens. The leading sleep gives the dialog
                    // time to draw.
                    Xdotool("sleep 3 windowraise " + browser + " mousemove --window " + browser + " 85 86 mousedown 1 sleep 0.2 mouseup 1 sleep 0.3 mousemove --window " + browser + " 175 296 mousedown 1 sleep 0.2 mouseup 1");
                    // The question mark is escaped because xdotool's --name search takes a regular
                    // expression.
                    string picker = Window("Which file\\?");
                    Xdotool("sleep 2 windowraise " + picker + " mousemove --window " + picker + " 50 190 mousedown 1 sleep 0.2 mouseup 1 sleep 2 type --delay 50 docs/report.txt");
                    // Return goes in its own call, after typing the path has finished.
                    Xdotool("key Return");
                    // The second saveTo runs in the callback of the first, so this line appears
                    // only after both saves.
                    host.WaitForLog("T saved again");

                    var lines = DataApp.Lines(host, Ns);
                    Assert.Contains("exists true false", lines);
                    Assert.Contains("again null aGVsbG8=", lines);
                    Assert.Contains("The file notes/today.txt already exists.", host.Log);
                    Assert.Contains("outside null missing null", lines);
                    // The expected link mixes separators: the relative prefix uses backslashes,
                    // and the app's path keeps the slash it was given.
                    Assert.Contains("link ..\\..\\apps\\" + Ns + "/notes/today.txt", lines);
                    Assert.Contains("downloaded W10= false", lines);   // "[]"
                    Assert.Contains("Could not download file " + url + "/none", host.Log);
                    // The subfolder found by name has an id 13 characters long, and looking up the
                    // picked folder's id returns the home path again.
                    Assert.Contains("picked " + home + " sub " + Path.Combine(home, "inbox") + " found 13 again " + home, lines);
                    Assert.Contains("file 1 report.txt 16", lines);
                    Assert.Contains("saved report.txt", lines);
                    Assert.Contains("saved again report(1).txt", lines);
                    Assert.Contains("Log for com.example.nofiles: T EXC Error: velveto.io.save requires more authorization than the current app has assigned!", host.Log);

                    // The file still holds the first save's content, which shows that the second
                    // save with false did not overwrite it.
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(host.Folder, "apps", Ns, "notes", "today.txt")));
                    Assert.False(File.Exists(Path.Combine(host.Folder, "apps", "escape.txt")));
                    Assert.Equal("quarterly report", File.ReadAllText(Path.Combine(home, "inbox", "report.txt")));
                    Assert.Equal("quarterly report", File.ReadAllText(Path.Combine(home, "inbox", "report(1).txt")));
                    // Both the picked folder and the subfolder created in it were granted to this
                    // namespace, one row each.
                    var folders = host.Rows("SELECT filePath, permissionType FROM filePermission WHERE appNamespace = '" + Ns + "' ORDER BY filePath");
                    Assert.Equal(new[] { home, Path.Combine(home, "inbox") }, folders.Select(p => p["filePath"]));
                    Assert.All(folders, p => Assert.Equal("2", p["permissionType"]));   // ReadWrite
                }
            }
            finally
            {
                // The server is stopped and the home folder is deleted even when an assertion
                // fails.
                server.Stop();
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void TheCoreAppSavesTheCertificateATlsServerPresents()
        {
            string home = Path.Combine(Path.GetTempPath(), "velveto-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            int port = velveto.Tests.Ionic.LocalServer.FreePort();
            // -nodes leaves the key unencrypted, so s_server can load it without prompting, and
            // the subject names the address the form will be given.
            Openssl(home, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=127.0.0.1 -days 1").WaitForExit();
            // The DER copy is the reference that the saved .cer file is compared with byte for
            // byte.
            Openssl(home, "x509 -in cert.pem -outform DER -out cert.der").WaitForExit();
            // s_server runs until it is killed, so the finally block kills it before the using
            // disposes the process.
            using (var server = Openssl(home, "s_server -quiet -www -accept " + port + " -cert cert.pem -key key.pem"))
            try
            {
                using (var host = new AddInHost())
                {
                    host.Environment["HOME"] = home;   // the Save As dialog's "Personal" folder
                    Service.AddCoreScript(host, "certificate.js");
                    host.Start();

                    // The user completes the server's address, downloads, and saves the offered name in "Personal".
                    string form = Window("^Download certificate$");
                    // End moves the cursor past whatever the address field already holds, so the
                    // port typed after it is appended.
                    Xdotool("sleep 2 mousemove --window " + form + " 180 43 click 1 sleep 0.5 key End sleep 0.5 type --delay 100 127.0.0.1:" + port);
                    Xdotool("key Return");
                    string save = Window("^Save As$");
                    Xdotool("sleep 2 windowraise " + save + " mousemove --window " + save + " 50 190 mousedown 1 sleep 0.2 mouseup 1 sleep 2 key Return");
                    host.WaitForLog("Log for velveto: certificate: window closed");

                    // The Save As dialog offered a file named after the host, and its bytes must
                    // equal the server's certificate in DER form.
                    Assert.Equal(File.ReadAllBytes(Path.Combine(home, "cert.der")), File.ReadAllBytes(Path.Combine(home, "127.0.0.1.cer")));
                }
            }
            finally
            {
                server.Kill();
                Directory.Delete(home, true);
            }
        }

        private static Process Openssl(string folder, string arguments)
        {
            // The working directory is the temporary home, so the relative key and certificate
            // names in the arguments resolve there.
            return Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardError = true });
        }

        /// <summary>The first visible window of that name. A search meets the closing windows of the last dialog now and
        /// then and then dies of an X error (BadWindow) or hangs, so it is repeated until it answers.</summary>
        private static string Window(string name)
        {
            // The loop polls every half second for up to a minute, and each search gets 5 seconds
            // before Run gives up on it. A null or empty answer just leads to another try.
            for (DateTime until = DateTime.Now.AddSeconds(60); DateTime.Now < until; Thread.Sleep(500))
            {
                string found = Run("search --onlyvisible --name \"" + name + "\"", 5);
                if (!string.IsNullOrEmpty(found))
                    return found.Split('\n')[0];
            }
            Assert.Fail("No visible window " + name);
            return null;
        }

        private static string Xdotool(string arguments)
        {
            // Commands may contain long sleeps, so the limit here is a minute rather than the 5
            // seconds a search gets.
            string output = Run(arguments, 60);
            if (output == null)
                Assert.Fail("No answer from xdotool " + arguments);
            return output;
        }

        /// <summary>What xdotool printed, or null when it had not ended within the seconds given (it is killed then).</summary>
        private static string Run(string arguments, int seconds)
        {
            var info = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var xdotool = Process.Start(info))
            {
                // Output is read asynchronously before waiting, so a full output pipe cannot keep
                // the process from ending.
                var output = xdotool.StandardOutput.ReadToEndAsync();
                if (!xdotool.WaitForExit(seconds * 1000))
                {
                    // A process that overruns is killed, and the null it yields makes Xdotool fail
                    // the test and Window search again.
                    xdotool.Kill();
                    return null;
                }
                // Trim drops the trailing newline, so single-line answers compare and split
                // cleanly.
                return output.Result.Trim();
            }
        }
    }
}
