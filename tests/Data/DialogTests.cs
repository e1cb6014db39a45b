/*
 * Opens a dialog built from the app's own html and script files and checks the round trip. The
 * dialog's init gets initParameter, resizes the dialog, and closes it with a value that reaches
 * closeCallback in the app. It also checks that calling velveto.dialog.init from the app, outside
 * any dialog, returns null and logs an error.
 */
using System.Collections.Generic;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.Data
{
    public class DialogTests
    {
        private const string Ns = "com.example.dialog";

        [Fact]
        public void ADialogOfTheAppsHtmlGetsItsParameterResizesAndClosesWithAValue()
        {
            string script = DataApp.Script(Ns, "",
                @"L('init outside ' + velveto.dialog.init());
                  velveto.dialog.open({ width: 300, height: 200, title: 'Choose', resizable: true, htmlFile: 'choose.html', initParameter: { question: 'colour?' },
                      closeCallback: function (source, value) { L('closed by ' + source + ' with ' + JSON.stringify(value)); } });");
            string page = "<p>Which colour?</p>\n<script type=\"text/javascript\" src=\"choose.js\"></script>\n";
            // The page script registers its init with dialog.load and then calls dialog.init
            // itself, the call that is allowed only from inside a dialog.
            string pageScript = @"velveto.dialog.load({
    init: function (parameter) {
        velveto.util.log('T dialog ' + velveto.app.getCurrentAppNamespace() + ' asks ' + parameter.question);
        velveto.dialog.resizeBy(40, -20);
        velveto.dialog.close({ colour: 'green' });
    }
});
velveto.dialog.init();";
            using (var host = new AddInHost())
            {
                host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0"), new Dictionary<string, string> { { "main.js", script }, { "choose.html", page }, { "choose.js", pageScript } });
                host.Start();
                host.WaitForLog("T closed by");
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("init outside null", lines);
                Assert.Contains("dialog.init can only be called from dialog itself!", host.Log);
                Assert.Contains("dialog " + Ns + " asks colour?", lines);
                Assert.Contains("closed by 1 with {\"colour\":\"green\"}", lines);
                // The resize by 40 and -20 must not log a resize error.
                Assert.DoesNotContain("Error while resize for dialog", host.Log);
            }
        }
    }
}
