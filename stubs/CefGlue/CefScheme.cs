// Stand-in for CefGlue's scheme handler types (CefGlue.dll): request, response, header map, callback,
// handler and factory. CefWebBrowser runs a handler per request: ProcessRequest, then (once headers
// are available) GetResponseHeaders, then ReadResponse until it reports the end.
using System;
using System.Collections.Generic;
using System.IO;

namespace CefGlue
{
    public sealed class CefRequest
    {
        private readonly string url;

        internal CefRequest(string url)
        {
            this.url = url;
        }

        public string GetURL()
        {
            return url;
        }
    }

    public sealed class CefStringMultiMap
    {
        internal readonly List<KeyValuePair<string, string>> Entries = new List<KeyValuePair<string, string>>();

        public void Append(string key, string value)
        {
            Entries.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    public sealed class CefResponse
    {
        internal int Status = 200;
        internal string StatusText;
        internal string MimeType;
        internal CefStringMultiMap Headers = new CefStringMultiMap();

        public void SetStatus(int status)
        {
            Status = status;
        }

        public void SetStatusText(string statusText)
        {
            StatusText = statusText;
        }

        public void SetMimeType(string mimeType)
        {
            MimeType = mimeType;
        }

        public void SetHeaderMap(CefStringMultiMap headerMap)
        {
            Headers = headerMap;
        }
    }

    public sealed class CefSchemeHandlerCallback
    {
        internal bool HeadersReady;
        internal bool Cancelled;

        public void HeadersAvailable()
        {
            HeadersReady = true;
        }

        public void Cancel()
        {
            Cancelled = true;
        }
    }

    public abstract class CefSchemeHandler : IDisposable
    {
        protected internal abstract bool ProcessRequest(CefRequest request, CefSchemeHandlerCallback callback);

        /// <summary>responseLength -1: unknown, read until ReadResponse returns false; a non-empty redirectUrl is followed.</summary>
        protected internal abstract void GetResponseHeaders(CefResponse response, out long responseLength, ref string redirectUrl);

        protected internal abstract bool ReadResponse(Stream stream, int bytesToRead, out int bytesRead, CefSchemeHandlerCallback callback);

        protected internal abstract void Cancel();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public abstract class CefSchemeHandlerFactory
    {
        /// <summary>Called once per request to a scheme/domain the factory is registered for.</summary>
        protected internal abstract CefSchemeHandler Create(CefBrowser browser, string schemeName, CefRequest request);
    }
}
