/*
 * Serves the pages of an app dialog to Chromium through a custom scheme handler. A request for the
 * base URL builds the page from a shared HTML template with the app's own HTML inserted, and
 * registers the template's resources under random GUID paths. Later requests are served from those
 * registered paths or from the app's folder. ProcessRequest opens the stream and sets the status
 * and MIME type, GetResponseHeaders reports them, and ReadResponse copies the stream out in chunks
 * until it is empty, then closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CefGlue;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using miriDor.Utilities;

namespace miriDor.View.Chromium
{
    internal class DialogSchemeHandler : CefSchemeHandler
    {
        private string appNamespace;
        private Stream stream;
        private long responseLength;
        private int status;
        private string statusText;
        private string mimeType;
        private string htmlFile;
        /// <summary>
        /// Static, so one map is shared by all handler instances: it maps request paths such as "/"
        /// + GUID to files under AppDataFolder, is cleared on each base-page request and is
        /// refilled by GenerateBaseHtml.
        /// </summary>
        private static Dictionary<string, string> resourceDict = new Dictionary<string, string>();

        public DialogSchemeHandler(string ns, string htmlFile)
        {
            appNamespace = ns;
            this.htmlFile = htmlFile;
        }

        protected override void Cancel()
        {
        }

        private void Close()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }

            base.Dispose(disposing);
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, ref string redirectUrl)
        {
            try
            {
                responseLength = this.responseLength;

                // The value -1 marks the length as unknown and skips the Content-Length header;
                // each path of ProcessRequest that returns true sets -1.
                if (responseLength != -1)
                {
                    var headerMap = new CefStringMultiMap();
                    headerMap.Append("Content-Length", responseLength.ToString());
                    response.SetHeaderMap(headerMap);
                }

                response.SetStatus(this.status);
                response.SetStatusText(this.statusText);
                response.SetMimeType(this.mimeType);
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error in DialogSchemeHandler.GetResponseHeaders", e);
                responseLength = 0;
            }
        }

        protected override bool ProcessRequest(CefRequest request, CefSchemeHandlerCallback callback)
        {
            try
            {
                string url = request.GetURL();
                if (url == DialogSchemeHandlerFactory.BaseUrl)
                {
                    // Clearing first drops the GUID paths of a previous page before
                    // GenerateBaseHtml registers the new ones.
                    resourceDict.Clear();
                    this.responseLength = -1;
                    this.status = 200;
                    this.statusText = "OK";
                    this.stream = new MemoryStream(GenerateBaseHtml());
                    this.mimeType = "text/html";
                    // HeadersAvailable lets Chromium go on to GetResponseHeaders, which reads the
                    // status, text and MIME type set above.
                    callback.HeadersAvailable();
                    return true;
                }

                var requestedUrl = new Uri(url);
                // AbsolutePath keeps its leading slash, which matches the "/" + GUID keys that
                // GenerateBaseHtml stores.
                if (resourceDict.ContainsKey(requestedUrl.AbsolutePath))
                {
                    this.responseLength = -1;
                    this.status = 200;
                    this.statusText = "OK";
                    this.stream = System.IO.File.OpenRead(resourceDict[requestedUrl.AbsolutePath]);
                    this.mimeType = GetMimeType(resourceDict[requestedUrl.AbsolutePath]);
                    callback.HeadersAvailable();
                }
                else
                {
                    // Substring(1) strips the leading slash, because Path.Combine would otherwise
                    // treat the path as rooted and drop the app folder; for example "/img/a.png"
                    // is joined as AppsFolder, the app namespace, then "img/a.png".
                    string filePath = Path.Combine(Constants.AppsFolder, this.appNamespace, requestedUrl.AbsolutePath.Substring(1));
                    if (!File.Exists(filePath))
                    {
                        // A missing file gets a 404 without any stream being opened.
                        this.responseLength = -1;
                        this.status = 404;
                        this.statusText = "NOT FOUND";
                        callback.HeadersAvailable();
                        return true;
                    }

                    try
                    {
                        FileUtil.CheckAppPathForTraversal(appNamespace, filePath);
                        this.responseLength = -1;
                        this.status = 200;
                        this.statusText = "OK";
                        this.stream = System.IO.File.OpenRead(filePath);
                        this.mimeType = GetMimeType(filePath);
                        callback.HeadersAvailable();
                    }
                    catch (Exception e)
                    {
                        // Any exception from the traversal check or from opening the file is
                        // answered with a 500 and logged as an end-user warning.
                        this.responseLength = -1;
                        this.status = 500;
                        this.statusText = "INTERNAL SERVER ERROR";
                        callback.HeadersAvailable();
                        Logger.LogWithException("Error while loading resource " + requestedUrl.AbsolutePath, e, LogLevel.enduser, Severity.warning);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error while processing dialog request for app " + this.appNamespace, e);
                return false;
            }
        }

        private byte[] GenerateBaseHtml()
        {
            string basePath = Path.Combine(Constants.AppDataFolder, "view", "html", "dialog.html");
            string filePath = Path.Combine(Constants.AppsFolder, this.appNamespace, htmlFile);
            string baseHtml = File.ReadAllText(basePath, Encoding.UTF8);

            // Each %name% placeholder in the template is matched lazily, so it stops at the next
            // percent sign on the same line. The whole placeholder becomes a new GUID string, and
            // resourceDict["/" + GUID] points to AppDataFolder joined with name; for example
            // %css/x.css% maps to AppDataFolder joined with css/x.css. A placeholder repeated in
            // the template is replaced everywhere by its first GUID.
            var matches = System.Text.RegularExpressions.Regex.Matches(baseHtml, "%(.*?)%");
            foreach (System.Text.RegularExpressions.Match regExMatch in matches)
            {
                string replacement = Guid.NewGuid().ToString();
                resourceDict["/" + replacement] = Path.Combine(Constants.AppDataFolder, regExMatch.Groups[1].Value);
                baseHtml = baseHtml.Replace(regExMatch.Groups[0].Value, replacement);
            }

            string content = File.ReadAllText(filePath, Encoding.UTF8);
            // The app's HTML is inserted after the placeholders are replaced, so percent signs
            // inside it are left as they are.
            string html = baseHtml.Replace("<!--CONTENT-->", content);

            return Encoding.UTF8.GetBytes(html);
        }

        private static string GetMimeType(string path)
        {
            string type = MimeTypes.GetMimeType(Path.GetExtension(path));
            // Extensions unknown to MimeTypes fall back to text/html rather than to the default
            // type.
            return type == MimeTypes.Default ? "text/html" : type;
        }

        protected override bool ReadResponse(Stream stream, int bytesToRead, out int bytesRead, CefSchemeHandlerCallback callback)
        {
            try
            {
                if (stream == null)
                {
                    bytesRead = 0;
                    return false;
                }

                long length;
                // Caps the copy at the stream's total length rather than the remaining bytes;
                // reads happen in blocks of at most 1024 bytes and stop at the capped length.
                if (this.stream.Length < bytesToRead)
                    length = this.stream.Length;
                else
                    length = bytesToRead;

                // Example: with a 3000-byte source and bytesToRead 2048, the first call copies two
                // 1024-byte blocks. The next call copies the remaining 952 bytes and stops when
                // Read returns 0. The third call reads nothing, so it closes the source and
                // returns false to end the response.
                byte[] input = new byte[1024];

                int len = -1, i = 0;
                while (i < length && (len = this.stream.Read(input, 0, (int)Math.Min(input.Length, length - i))) > 0)
                {
                    stream.Write(input, 0, len);
                    i += len;
                }

                bytesRead = i;
                if (i == 0)
                {
                    this.Close();
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error while sending dialog resource for app " + appNamespace, e);
                bytesRead = 0;
                return false;
            }
        }
    }
}
