/*
 * Placeholder handler that accepts every request and answers with status 200, zero length and no
 * data. DialogSchemeHandlerFactory returns it when it cannot build a real DialogSchemeHandler.
 */
using System.IO;
using CefGlue;

namespace miriDor.View.Chromium
{
    internal class DummySchemeHandler : CefSchemeHandler
    {
        protected override void Cancel()
        {
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, ref string redirectUrl)
        {
            response.SetStatus(200);
            responseLength = 0L;
        }

        protected override bool ProcessRequest(CefRequest request, CefSchemeHandlerCallback callback)
        {
            return true;
        }

        protected override bool ReadResponse(Stream stream, int bytesToRead, out int bytesRead,
            CefSchemeHandlerCallback callback)
        {
            bytesRead = 0;
            return true;
        }
    }
}
