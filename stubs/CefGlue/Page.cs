// Stand-in for what Chromium does for a page of a CefGlue browser (CefGlue.dll): fetch the document
// (a local file, a response of a registered scheme handler, or a web page over HTTP), create its V8
// context, run every registered extension, then the page's inline and src scripts in document order,
// and fire DOMContentLoaded and load. Pages get the plain browser globals scripts rely on: window,
// console, timers, window.open (a popup browser) and a small document whose script elements load and
// run when inserted. No layout, no CSS, no network beyond the document of a navigation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jint;
using Jint.Native;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

namespace CefGlue
{
    /// <summary>
    /// Load fetches the document, makes a fresh V8 context the browser's current one, and runs
    /// everything else inside context.Run. Start evaluates the JavaScript prelude with a host
    /// object of native callbacks and keeps the object it returns as dom. It then turns each
    /// extension's "native function name();" declarations into forwarders to handlers stored on a
    /// hidden global. Each script tag then goes through RunParsedScript, then ready fires. Timer
    /// callbacks and inserted src scripts run later through JsThread.Post, and each first checks
    /// that the context is still valid.
    /// </summary>
    internal sealed class Page
    {
        private const string NativesName = "__cefglue_natives";
        private static readonly Regex NativeDeclaration = new Regex(@"\bnative\s+function\s+([A-Za-z_$][\w$]*)\s*\(\s*\)\s*;");
        private static readonly Regex Comment = new Regex(@"<!--.*?-->", RegexOptions.Singleline);
        private static readonly Regex Script = new Regex(@"<script\b([^>]*)>(.*?)</script\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex Attribute = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");

        /// <summary>
        /// window.open here always gives the calling script null, unlike Chromium, which returns
        /// the popup's window object.
        /// </summary>
        private const string Prelude = @"(function (host) {
    var window = this;
    window.window = window;
    window.self = window;
    var listeners = new Map(), started = new WeakSet();
    function fire(target, type) {
        var event = { type: type, target: target };
        var handlers = (listeners.get(target) || {})[type] || [];
        if (typeof target['on' + type] === 'function') handlers = [target['on' + type]].concat(handlers);
        handlers.forEach(function (fn) {
            try { fn.call(target, event); } catch (e) { host.console('ERROR', 'Uncaught ' + e); }
        });
    }
    function addEventListener(type, fn) {
        var byType = listeners.get(this) || {};
        listeners.set(this, byType);
        (byType[type] = byType[type] || []).push(fn);
    }
    function removeEventListener(type, fn) {
        var list = (listeners.get(this) || {})[type] || [];
        if (list.indexOf(fn) >= 0) list.splice(list.indexOf(fn), 1);
    }
    function format(args) {
        return Array.prototype.map.call(args, function (a) {
            if (typeof a === 'object' && a !== null && !(a instanceof Error)) {
                try { return JSON.stringify(a); } catch (e) { }
            }
            return String(a);
        }).join(' ');
    }
    window.console = {
        log: function () { host.console('INFO', format(arguments)); },
        info: function () { host.console('INFO', format(arguments)); },
        debug: function () { host.console('VERBOSE', format(arguments)); },
        warn: function () { host.console('WARNING', format(arguments)); },
        error: function () { host.console('ERROR', format(arguments)); }
    };
    window.setTimeout = function (fn, ms) {
        var args = Array.prototype.slice.call(arguments, 2);
        return host.setTimer(function () { fn.apply(window, args); }, +ms || 0, false);
    };
    window.setInterval = function (fn, ms) {
        var args = Array.prototype.slice.call(arguments, 2);
        return host.setTimer(function () { fn.apply(window, args); }, +ms || 0, true);
    };
    window.clearTimeout = window.clearInterval = function (id) { host.clearTimer(id); };
    window.open = function (url) { host.open(String(url)); return null; };
    window.addEventListener = addEventListener;
    window.removeEventListener = removeEventListener;

    function Element(tagName) {
        this.tagName = this.nodeName = String(tagName).toUpperCase();
        this.childNodes = [];
        this.parentNode = null;
        this.attributes = {};
    }
    ['src', 'id', 'type'].forEach(function (name) {
        Object.defineProperty(Element.prototype, name, {
            get: function () { return this.getAttribute(name) || ''; },
            set: function (value) { this.setAttribute(name, value); }
        });
    });
    Element.prototype.setAttribute = function (name, value) { this.attributes[name] = String(value); };
    Element.prototype.getAttribute = function (name) { return this.attributes.hasOwnProperty(name) ? this.attributes[name] : null; };
    Element.prototype.addEventListener = addEventListener;
    Element.prototype.removeEventListener = removeEventListener;
    Element.prototype.appendChild = function (child) { return this.insertBefore(child, null); };
    Element.prototype.insertBefore = function (child, reference) {
        if (child.parentNode) child.parentNode.removeChild(child);
        var index = reference ? this.childNodes.indexOf(reference) : -1;
        if (index < 0) this.childNodes.push(child); else this.childNodes.splice(index, 0, child);
        child.parentNode = this;
        if (child.tagName === 'SCRIPT' && !started.has(child) && isConnected(child)) {
            started.add(child);
            host.insertScript(child, child.getAttribute('src'), child.text || child.textContent || '');
        }
        return child;
    };
    Element.prototype.removeChild = function (child) {
        var index = this.childNodes.indexOf(child);
        if (index < 0) throw new Error('NotFoundError: the node is not a child of this node.');
        this.childNodes.splice(index, 1);
        child.parentNode = null;
        return child;
    };
    Element.prototype.remove = function () { if (this.parentNode) this.parentNode.removeChild(this); };
    Element.prototype.getElementsByTagName = function (tagName) {
        var name = String(tagName).toUpperCase(), found = [];
        (function walk(node) {
            node.childNodes.forEach(function (child) {
                if (name === '*' || child.tagName === name) found.push(child);
                walk(child);
            });
        })(this);
        return found;
    };

    var html = new Element('html'), head = new Element('head'), body = new Element('body');
    html.appendChild(head);
    html.appendChild(body);
    function isConnected(node) {
        for (; node; node = node.parentNode) if (node === html) return true;
        return false;
    }
    window.document = {
        documentElement: html,
        head: head,
        body: body,
        createElement: function (tagName) { return new Element(tagName); },
        getElementsByTagName: function (tagName) { return html.getElementsByTagName(tagName); },
        getElementById: function (id) {
            return html.getElementsByTagName('*').filter(function (e) { return e.getAttribute('id') === id; })[0] || null;
        },
        addEventListener: addEventListener,
        removeEventListener: removeEventListener
    };

    return {
        parsed: function (src, text) {
            var script = new Element('script');
            if (src !== null) script.setAttribute('src', src);
            script.text = text;
            started.add(script);
            head.appendChild(script);
        },
        fire: fire,
        ready: function () {
            fire(window.document, 'DOMContentLoaded');
            fire(window, 'load');
        }
    };
})";

        private readonly CefBrowser browser;
        private readonly CefV8Context context;
        private readonly Dictionary<int, Timer> timers = new Dictionary<int, Timer>();
        private int lastTimer;
        private JsValue dom;

        private Page(CefBrowser browser, CefV8Context context)
        {
            this.browser = browser;
            this.context = context;
        }

        #region urls and fetching
        /// <summary>A URL as given, or a file path as its file:// URL.</summary>
        internal static string ToUrl(string urlOrPath)
        {
            if (urlOrPath.Contains("://"))
                return new Uri(urlOrPath).AbsoluteUri;
            return new Uri(Path.GetFullPath(ToLocalPath(urlOrPath))).AbsoluteUri;
        }

        internal static string ToLocalPath(string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        /// <summary>
        /// The text of a file or a scheme handler's response (for a navigation also of a web page over
        /// HTTP, its redirects followed like a scheme handler's); null when nothing could be fetched.
        /// </summary>
        internal static string Fetch(CefBrowser browser, string url, bool navigation = false)
        {
            // At most 10 redirects are followed here before giving up with null; Chromium follows
            // up to 20.
            for (int redirects = 0; redirects < 10; redirects++)
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    var path = uri.LocalPath;
                    // A file is always read as UTF-8 in this stub, unlike Chromium, which honours
                    // a charset the document declares.
                    return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
                }

                var factory = Cef.FindSchemeHandlerFactory(uri.Scheme, uri.Host);
                if (factory == null && navigation && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    var web = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
                    web.AllowAutoRedirect = false;
                    try
                    {
                        using (var response = (System.Net.HttpWebResponse)web.GetResponse())
                        {
                            var location = response.Headers["Location"];
                            if ((int)response.StatusCode / 100 == 3 && location != null)
                            {
                                url = new Uri(uri, location).AbsoluteUri;
                                continue;
                            }
                            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                                return reader.ReadToEnd();
                        }
                    }
                    catch (System.Net.WebException)
                    {
                        return null;
                    }
                }
                if (factory == null)
                    return null;
                var request = new CefRequest(uri.AbsoluteUri);
                using (var handler = factory.Create(browser, uri.Scheme, request))
                {
                    if (handler == null || browser.IsClosed)
                        return null;
                    var callback = new CefSchemeHandlerCallback();
                    if (!handler.ProcessRequest(request, callback) || callback.Cancelled)
                        return null;

                    var response = new CefResponse();
                    long length;
                    string redirectUrl = null;
                    handler.GetResponseHeaders(response, out length, ref redirectUrl);
                    if (!string.IsNullOrEmpty(redirectUrl))
                    {
                        url = new Uri(uri, redirectUrl).AbsoluteUri;
                        continue;
                    }

                    using (var body = new MemoryStream())
                    {
                        int bytesRead;
                        while (length != 0 && !callback.Cancelled
                            && handler.ReadResponse(body, 8192, out bytesRead, callback) && bytesRead > 0
                            && (length < 0 || body.Length < length))
                        {
                        }
                        if (callback.Cancelled || response.Status >= 400)
                            return null;
                        return new StreamReader(new MemoryStream(body.ToArray()), Encoding.UTF8).ReadToEnd();
                    }
                }
            }
            return null;
        }
        #endregion

        #region loading
        /// <summary>Loads the page at url into a new context of browser; false when the document could not be fetched.</summary>
        internal static bool Load(CefBrowser browser, string url)
        {
            var html = Fetch(browser, url, true);
            if (html == null || browser.IsClosed)
            {
                if (!browser.IsClosed)
                    Cef.WriteConsole("ERROR", "Failed to load " + url, url, 0);
                return false;
            }

            var context = new CefV8Context(browser);
            browser.Context = context;
            var page = new Page(browser, context);
            context.Run(() =>
            {
                page.Start();
                foreach (Match script in Script.Matches(Comment.Replace(html, "")))
                {
                    if (!context.IsValid)
                        break;
                    page.RunParsedScript(script.Groups[1].Value, script.Groups[2].Value);
                }
                // DOMContentLoaded and load fire together right after the parsed scripts. Scripts
                // inserted by a script with a src load only afterwards, through JsThread.Post. In
                // Chromium, such pending scripts hold back the load event.
                if (context.IsValid)
                    context.CallFunction(page.dom.AsObject().Get("ready"), JsValue.Undefined);
                return JsValue.Undefined;
            });
            return context.IsValid;
        }

        /// <summary>Sets up the page globals, then runs the extensions in their registration order.</summary>
        private void Start()
        {
            var engine = context.Engine;
            var host = new JsObject(engine);
            host.Set("console", Native("console", args => { Cef.WriteConsole(Arg(args, 0), Arg(args, 1), browser.Url, 0); return JsValue.Undefined; }));
            host.Set("insertScript", Native("insertScript", args => { InsertScript(args[0], args[1], Arg(args, 2)); return JsValue.Undefined; }));
            host.Set("setTimer", Native("setTimer", args => SetTimer(args[0], Jint.Runtime.TypeConverter.ToNumber(args[1]), Jint.Runtime.TypeConverter.ToBoolean(args[2]))));
            host.Set("open", Native("open", args => { Open(Arg(args, 0)); return JsValue.Undefined; }));
            host.Set("clearTimer", Native("clearTimer", args => { ClearTimer(Jint.Runtime.TypeConverter.ToInt32(args[0])); return JsValue.Undefined; }));
            dom = engine.Call(engine.Evaluate(Prelude, "cefglue:prelude"), context.Global, new JsValue[] { host });

            var natives = new JsObject(engine);
            context.Global.DefineOwnProperty(NativesName, new PropertyDescriptor(natives, false, false, false));
            var extensions = Cef.Extensions;
            for (int i = 0; i < extensions.Length; i++)
            {
                var extension = extensions[i];
                var code = NativeDeclaration.Replace(extension.Code, m =>
                {
                    var name = m.Groups[1].Value;
                    var key = i + ":" + name;
                    natives.Set(key, CefV8Value.CreateNativeFunction(context, name, extension.Handler));
                    return "function " + name + "() { return " + NativesName + "['" + key + "'].apply(this, arguments); }";
                });
                context.RunScript(code, "v8/" + extension.Name, 0);
            }
        }

        private void RunParsedScript(string attributes, string text)
        {
            string src = null, type = null;
            foreach (Match attribute in Attribute.Matches(attributes))
            {
                var value = attribute.Groups[2].Success ? attribute.Groups[2].Value : attribute.Groups[3].Success ? attribute.Groups[3].Value : attribute.Groups[4].Value;
                if (attribute.Groups[1].Value.Equals("src", StringComparison.OrdinalIgnoreCase))
                    src = System.Net.WebUtility.HtmlDecode(value);
                else if (attribute.Groups[1].Value.Equals("type", StringComparison.OrdinalIgnoreCase))
                    type = value;
            }
            // Only an absent or empty type, or one containing "javascript", runs here. So
            // type="module" and "text/ecmascript" are skipped, unlike Chromium, which runs both.
            if (type != null && type.Length > 0 && type.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            // Every parsed script element is appended to head, wherever it stood in the document,
            // unlike Chromium, which keeps it at its place in the tree.
            context.CallFunction(dom.AsObject().Get("parsed"), JsValue.Undefined, src == null ? JsValue.Null : new JsString(src), new JsString(text));
            if (src == null)
            {
                context.RunScript(text, browser.Url, 0);
                return;
            }
            var url = Resolve(src);
            var code = url == null ? null : Fetch(browser, url);
            if (code == null)
                Cef.WriteConsole("ERROR", "Failed to load resource " + (url ?? src), browser.Url, 0);
            else
                context.RunScript(code, url, 0);
        }

        /// <summary>A script element inserted by a script: inline code runs now, a src loads and runs later, then load or error fires.</summary>
        private void InsertScript(JsValue element, JsValue src, string text)
        {
            if (src.IsNull() || src.IsUndefined())
            {
                context.RunScript(text, browser.Url, 0);
                return;
            }
            var url = Resolve(src.ToString());
            JsThread.Post(() =>
            {
                if (!context.IsValid)
                    return;
                var code = url == null ? null : Fetch(browser, url);
                if (code == null)
                    Cef.WriteConsole("ERROR", "Failed to load resource " + (url ?? src.ToString()), browser.Url, 0);
                else
                    context.RunScript(code, url, 0);
                context.CallFunction(dom.AsObject().Get("fire"), JsValue.Undefined, element, new JsString(code == null ? "error" : "load"));
            });
        }

        /// <summary>window.open: a popup browser of its own (no window here) loads the URL.</summary>
        private void Open(string target)
        {
            var url = Resolve(target);
            if (url == null)
                return;
            var popup = new CefBrowser(null);
            JsThread.Post(() => popup.Load(url));
        }

        /// <summary>src relative to the page; backslashes count as slashes, as in a browser.</summary>
        private string Resolve(string src)
        {
            Uri url;
            return Uri.TryCreate(new Uri(browser.Url), src.Replace('\\', '/'), out url) ? url.AbsoluteUri : null;
        }
        #endregion

        #region timers
        private JsValue SetTimer(JsValue callback, double milliseconds, bool repeat)
        {
            var period = (int)Math.Max(0, Math.Min(milliseconds, int.MaxValue));
            int id;
            lock (timers)
            {
                id = ++lastTimer;
                timers[id] = new Timer(_ => JsThread.Post(() =>
                {
                    lock (timers)
                    {
                        if (!timers.ContainsKey(id))
                            return;
                        if (!repeat || !context.IsValid)
                            ClearTimer(id);
                    }
                    context.CallFunction(callback, context.Global);
                }), null, period, repeat ? Math.Max(period, 1) : Timeout.Infinite);
            }
            return id;
        }

        private void ClearTimer(int id)
        {
            lock (timers)
            {
                Timer timer;
                if (timers.TryGetValue(id, out timer))
                {
                    timer.Dispose();
                    timers.Remove(id);
                }
            }
        }
        #endregion

        private ClrFunction Native(string name, Func<JsValue[], JsValue> body)
        {
            return new ClrFunction(context.Engine, name, (thisObj, args) => body(args), 0, PropertyFlag.Configurable);
        }

        private static string Arg(JsValue[] args, int index)
        {
            return index < args.Length ? Jint.Runtime.TypeConverter.ToString(args[index]) : "";
        }
    }
}
