/*
 * Provides helper functions to page script under velveto.util, and also exposes the Severity and
 * FormParameterType enums under the names severity and formParameterType. It converts XML to JSON,
 * percent-escapes and unescapes strings, and forwards script log messages to the logger tagged
 * with the current app namespace. Its form builder turns FormParameter descriptions into
 * horizontal form markup. While it does so, it fills any missing values from the current app's
 * stored SettingParameter rows, emits one form-group per parameter and recurses into containers.
 */
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Annotations;
using System.Xml;
using Newtonsoft.Json;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using System.Linq;
using System;
using miriDor.Settings;
using System.Text;
using System.Net;
using System.Collections.Generic;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.util")]
    [JavascriptEnum("severity", typeof(Severity))]
    [JavascriptEnum("formParameterType", typeof(FormParameterType))]
    class UtilHandler : JavascriptHandler
    {
        [JavascriptMethod("xml2json", MethodExecution.Synchronized)]
        public string ConvertXmlToJson(string xml)
        {
            var doc = new XmlDocument();
            // With XmlResolver cleared, external DTDs or entities referenced by the input are not
            // fetched while loading; malformed XML makes LoadXml throw to the caller.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Json.NET maps elements to properties and attributes to @-prefixed keys, so <a
            // x="1">t</a> becomes {"a":{"@x":"1","#text":"t"}}.
            return JsonConvert.SerializeXmlNode(doc);
        }

        [JavascriptMethod("buildFormHtml", MethodExecution.Synchronized)]
        public string buildFormHtml(FormParameter[] parameters)
        {
            // A null array yields null rather than an empty form; an empty array yields just the
            // opening and closing form tags.
            if (parameters == null)
            {
                return null;
            }

            var builder = new StringBuilder();
            builder.Append(@"<form class=""form-horizontal"">");
            foreach (var para in parameters)
            {
                builder.Append(renderSingleParameter(para));
            }
            builder.Append("</form>");
            return builder.ToString();
        }

        private string renderSingleParameter(FormParameter para)
        {
            // Only a null value is looked up. The first SettingParameter matching the current app
            // namespace and this key supplies it, and the value is written back into para itself,
            // so the caller's object changes too.
            if (para.value == null)
            {
                List<SettingParameter> sp = DataContext.Fetch<SettingParameter>(p => p.appNamespace == Controller.CurrentAppNamespace && p.key == para.key);
                if (sp.Count > 0)
                {
                    para.value = sp.First().value;
                }
            }

            var builder = new StringBuilder();
            builder.Append(@"<div class=""form-group"">");
            // Each case emits its own label and control; a type not listed here produces only the
            // empty form-group div.
            switch (para.type)
            {
                case FormParameterType.Text:
                    builder.Append(@"<label class=""control-label col-sm-4"" for=""" + para.key + @"""> " + WebUtility.HtmlEncode(para.label) + @"</label>");
                    builder.Append(@"<div class=""col-sm-8"">");
                    builder.Append(@"<input class=""form-control formValue"" type=""text"" id=""" + para.key + @""" name=""" + para.key + @""" value =""" + WebUtility.HtmlEncode(para.value) + @""" />");
                    builder.Append(@"</div>");
                    break;
                case FormParameterType.TextArea:
                    builder.Append(@"<label class=""control-label col-sm-4"" for=""" + para.key + @"""> " + WebUtility.HtmlEncode(para.label) + @"</label>");
                    builder.Append(@"<div class=""col-sm-8"">");
                    builder.Append(@"<textarea class=""span4 formValue"" id=""" + para.key + @""" name=""" + para.key + @""" rows=""3"">" + WebUtility.HtmlEncode(para.value) + @"</textarea>");
                    builder.Append(@"</div>");
                    break;
                case FormParameterType.Checkbox:
                    bool checkB = false;
                    // TryParse ignores case, so "True" checks the box; null, "yes" or any other
                    // text leaves checkB false and the box unchecked.
                    bool.TryParse(para.value, out checkB);
                    builder.Append(@"<div class=""col-sm-offset-4 col-sm-8"">");
                    builder.Append(@" <div class=""checkbox"">");
                    builder.Append(@"     <label>");
                    builder.Append(@" <input class=""formValue"" type=""checkbox"" id=""" + para.key + @""" name=""" + para.key + @""" " + (checkB ? @"checked=""checked"" " : "") + " />" + WebUtility.HtmlEncode(para.label));
                    builder.Append(@"     </label>");
                    builder.Append(@" </div>");
                    builder.Append(@"</div>");
                    break;
                case FormParameterType.DropDown:
                    builder.Append(@"<select " + @"id=""" + para.key + @""" class=""span4 formValue"">");
                    var options = new StringBuilder();
                    bool matched = false;
                    if (para.dropdownValues != null && para.dropdownValues.Count > 0)
                    {
                        // Dictionary keys become option values and their entries the visible text;
                        // an option is marked selected only when its key equals para.value
                        // exactly.
                        foreach (var ddVal in para.dropdownValues.Keys)
                        {
                            if (ddVal == para.value)
                            {
                                options.Append(string.Format(@"<option value=""{0}"" selected=""selected"">{1}</option>", WebUtility.HtmlEncode(ddVal), WebUtility.HtmlEncode(para.dropdownValues[ddVal])));
                                matched = true;
                            }
                            else
                            {
                                options.Append(string.Format(@"<option value=""{0}"">{1}</option>", WebUtility.HtmlEncode(ddVal), WebUtility.HtmlEncode(para.dropdownValues[ddVal])));
                            }
                        }
                    }

                    // When no key matched, an empty option marked selected is appended after the
                    // others, so the select starts with no real choice.
                    if (!matched)
                    {
                        options.Append(string.Format(@"<option value="""" selected=""selected""></option>"));
                    }

                    builder.Append(options.ToString());
                    builder.Append(@"</select>");
                    break;
                case FormParameterType.Container:
                    builder.Append(@"<div class=""well"">");
                    // Each child is rendered recursively inside the well, including its own
                    // stored-value lookup.
                    foreach (var childpara in para.children)
                    {
                        builder.Append(renderSingleParameter(childpara));
                    }
                    builder.Append(@"</div>");
                    break;
            }
            builder.Append(@"</div>");
            return builder.ToString();
        }

        [JavascriptMethod("escapeString", MethodExecution.Synchronized)]
        public string dataEncode(string data)
        {
            // Percent-encodes reserved characters, so "a b&c" becomes "a%20b%26c"; a null argument
            // throws.
            return Uri.EscapeDataString(data);
        }

        [JavascriptMethod("unescapeString", MethodExecution.Synchronized)]
        public string dataDecode(string data)
        {
            // Reverses escapeString, turning %20 back into a space.
            return Uri.UnescapeDataString(data);
        }

        [JavascriptMethod("log", MethodExecution.Synchronized)]
        public void Log(string message, Severity severity)
        {
            // Severity.none is replaced by info, so a script message is never logged at none.
            if (severity == Severity.none)
            {
                severity = Severity.info;
            }

            // The app namespace goes into the message text and is also passed as the last
            // argument, so each entry can be traced to the app that logged it.
            Logger.Log("Log for " + Controller.CurrentAppNamespace + ": " + message, LogLevel.enduser, false, severity, Controller.CurrentAppNamespace);            
        }
    }
}
