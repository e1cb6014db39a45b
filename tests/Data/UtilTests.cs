/*
 * Runs one script app that calls the util API and checks the logged lines and the host log. It
 * covers converting XML to JSON, which turns repeated elements into an array and returns null for
 * malformed input, and escaping and unescaping strings. It also covers logging a warning under the
 * app's namespace and building form HTML, which fills fields from app parameters saved just
 * before.
 */
using Xunit;

namespace velveto.Tests.Data
{
    public class UtilTests
    {
        private const string Ns = "com.example.util";

        [Fact]
        public void UtilitiesConvertEscapeLogAndBuildFormsFromTheAppsSettings()
        {
            string script = DataApp.Script(Ns, "",
                @"L('json ' + velveto.util.xml2json('<a><b>1</b><b>2</b></a>'));
                  L('escaped ' + velveto.util.escapeString('a b&c') + ' ' + velveto.util.unescapeString('a%20b%26c'));
                  velveto.util.log('careful', velveto.util.severity.warning);
                  velveto.setting.setAppParameter('name', 'Ann');
                  L('form ' + velveto.util.buildFormHtml([{ key: 'name', label: 'Name', type: velveto.util.formParameterType.Text },
                                                         { key: 'news', label: 'News', type: velveto.util.formParameterType.Checkbox, value: 'true' }]));
                  velveto.setting.setAppParameter('quote', 'say ""hi""');
                  L('quoted ' + velveto.util.buildFormHtml([{ key: 'quote', label: 'Quote', type: velveto.util.formParameterType.Text }]));
                  L('bad xml ' + velveto.util.xml2json('<a>'));");
            using (var host = DataApp.Start(Ns, script))
            {
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("json {\"a\":{\"b\":[\"1\",\"2\"]}}", lines);
                Assert.Contains("escaped a%20b%26c a b&c", lines);
                Assert.Contains("[warning] [enduser] [" + Ns + "]", host.Log);
                // The text field's value comes from the 'name' parameter set in the script, and
                // the checkbox given value 'true' is rendered checked. The expected text includes
                // the space before the equals sign exactly.
                Assert.Contains(lines, l => l.StartsWith("form ") && l.Contains("id=\"name\" name=\"name\" value =\"Ann\"") && l.Contains("checked=\"checked\""));
                // The quotes in the stored parameter come back as &quot; inside the value
                // attribute.
                Assert.Contains(lines, l => l.StartsWith("quoted ") && l.Contains("value =\"say &quot;hi&quot;\""));
                Assert.Contains("bad xml null", lines);
            }
        }
    }
}
