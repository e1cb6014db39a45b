// Stand-in for CefGlue's static Cef class, its settings and the task/thread types (CefGlue.dll).
// There is no Chromium here: Initialize starts the one thread that runs all JavaScript (the CEF UI
// thread of a multi-threaded message loop), extensions and scheme handler factories are kept for the
// pages that CefWebBrowser loads.
using System;
using System.Collections.Generic;
using System.IO;

namespace CefGlue
{
    public enum CefThreadId
    {
        UI
    }

    public enum CefLogSeverity
    {
        Default,
        Verbose
    }

    public sealed class CefSettings
    {
        public bool MultiThreadedMessageLoop { get; set; }
        public string CachePath { get; set; }
        /// <summary>Console messages and script errors of every page are appended here.</summary>
        public string LogFile { get; set; }
        public CefLogSeverity LogSeverity { get; set; }
        public string JavaScriptFlags { get; set; }
        public bool AutoDetectProxySettingsEnabled { get; set; }
    }

    public sealed class CefBrowserSettings
    {
        public bool DeveloperToolsDisabled { get; set; }
        public bool FileAccessFromFileUrlsAllowed { get; set; }
        public bool PluginsDisabled { get; set; }
        public bool JavaDisabled { get; set; }
    }

    public abstract class CefProxyHandler
    {
    }

    public abstract class CefApp
    {
        protected CefApp()
        {
        }

        /// <summary>null: no own proxy handler, the system settings apply.</summary>
        protected virtual CefProxyHandler GetProxyHandler()
        {
            return null;
        }
    }

    public abstract class CefTask
    {
        protected internal abstract void Execute(CefThreadId threadId);
    }

    public static class Cef
    {
        internal sealed class Extension
        {
            public string Name;
            public string Code;
            public CefV8Handler Handler;
        }

        private static readonly object sync = new object();
        private static readonly List<Extension> extensions = new List<Extension>();
        private static readonly Dictionary<string, CefSchemeHandlerFactory> schemeHandlerFactories = new Dictionary<string, CefSchemeHandlerFactory>();
        private static readonly List<string> crossOriginWhitelist = new List<string>();
        private static CefSettings settings;

        public static void Initialize(CefSettings settings, CefApp app = null)
        {
            Cef.settings = settings;
            JsThread.Start();
        }

        public static void Shutdown()
        {
            JsThread.Stop();
        }

        /// <summary>The code runs in every page context created afterwards, before the page's scripts.</summary>
        public static bool RegisterExtension(string extensionName, string javascriptCode, CefV8Handler handler)
        {
            lock (sync)
            {
                extensions.Add(new Extension { Name = extensionName, Code = javascriptCode, Handler = handler });
            }
            return true;
        }

        /// <summary>An empty domain name serves every host of the scheme.</summary>
        public static bool RegisterSchemeHandlerFactory(string schemeName, string domainName, CefSchemeHandlerFactory factory)
        {
            lock (sync)
            {
                schemeHandlerFactories[(schemeName + "://" + (domainName ?? "")).ToLowerInvariant()] = factory;
            }
            return true;
        }

        /// <summary>Recorded only: pages here fetch nothing across origins (no network requests).</summary>
        public static bool AddCrossOriginWhitelistEntry(string sourceOrigin, string targetProtocol, string targetDomain, bool allowTargetSubdomains)
        {
            lock (sync)
            {
                crossOriginWhitelist.Add(sourceOrigin + " " + targetProtocol + "://" + targetDomain + (allowTargetSubdomains ? " (+sub)" : ""));
            }
            return true;
        }

        public static bool CurrentlyOn(CefThreadId threadId)
        {
            return threadId == CefThreadId.UI && JsThread.IsCurrent;
        }

        public static void PostTask(CefThreadId threadId, CefTask task)
        {
            JsThread.Post(() => task.Execute(threadId));
        }

        internal static Extension[] Extensions
        {
            get { lock (sync) { return extensions.ToArray(); } }
        }

        internal static CefSchemeHandlerFactory FindSchemeHandlerFactory(string scheme, string host)
        {
            lock (sync)
            {
                CefSchemeHandlerFactory factory;
                if (schemeHandlerFactories.TryGetValue((scheme + "://" + host).ToLowerInvariant(), out factory)
                    || schemeHandlerFactories.TryGetValue((scheme + "://").ToLowerInvariant(), out factory))
                    return factory;
                return null;
            }
        }

        /// <summary>Writes a console message of a page the way CEF logs it: to the log file, else to stdout.</summary>
        internal static void WriteConsole(string level, string message, string source, int line)
        {
            var text = string.Format("[{0:MMdd/HHmmss}:{1}:CONSOLE({2})] \"{3}\", source: {4} ({2})", DateTime.Now, level, line, message, source);
            var logFile = settings == null ? null : settings.LogFile;
            lock (sync)
            {
                if (string.IsNullOrEmpty(logFile))
                {
                    Console.WriteLine(text);
                    return;
                }
                var path = Page.ToLocalPath(logFile);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.AppendAllText(path, text + Environment.NewLine);
            }
        }
    }
}
