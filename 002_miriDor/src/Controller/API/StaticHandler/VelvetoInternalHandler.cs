/*
 * Binds developer actions to JavaScript in the embedded Chromium pages, each called synchronously
 * from script. Apart from the DevTools and branch checks, each action opens a Windows Forms dialog
 * or file picker. The services these dialogs need come from Ninject property injection. The
 * notification-image action crops and scales a picked file into a round PNG saved next to it.
 * Certificate download briefly forces certificate checking on, and the queue monitor is the only
 * dialog shown on its own thread.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Threading;
using miriDor.Controller.Network;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using Authorization = miriDor.Controller.API.Authorizations.Authorization;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Handler;
using miriDor.View;
using miriDor.View.OutlookIntegration.Ribbons;
using miriDor.View.Chromium;
using miriDor.Utilities;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Controller.API.Apps;
using Ninject;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Exposes developer-only actions to embedded pages under the "velveto.internal" name; every
    /// method requires CoreApi authorization and most open a modal window.
    /// </summary>
    [JavascriptBinding("velveto.internal")]
    class VelvetoInternalHandler : JavascriptHandler
    {
        /// <summary>
        /// Ninject fills these [Inject] properties after construction, so they are null until the
        /// kernel has injected this instance.
        /// </summary>
        [Inject]
        public ChromiumController ChromiumController { get; set; }
        [Inject]
        public IOutlookEventScheduler EventScheduler { get; set; }
        [Inject]
        public IApplicationContext ApplicationContext { get; set; }
        [Inject]
        public AppFacade AppFacade { get; set; }
        [Inject]
        public IRibbonRuntime RibbonRuntime { get; set; }
        [Inject]
        public miriDor.Controller.API.Oauth.OAuthFacade OAuthFacade { get; set; }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("showDevTools", MethodExecution.Synchronized)]
        public void ShowDevTools()
        {
            ChromiumController.ShowDevTools();
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("createNotificationImage", MethodExecution.Synchronized)]
        public void CreateNotifImage()
        {
            // ShowDialog blocks until the picker closes, and any result other than OK, such as
            // Cancel, ends the call without reading a file.
            OpenFileDialog imageDialog = new OpenFileDialog();
            DialogResult result = imageDialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                CreateNotificationImage(imageDialog.FileName);
            }
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("downloadCertificate", MethodExecution.Synchronized)]
        public void DownloadCert()
        {
            // The previous flag is saved so the form runs with certificate checking on, and the
            // caller's setting is restored once the modal form closes.
            bool checkDisabled = CertificateVerifier.CertificateCheckDisabled;
            CertificateVerifier.CertificateCheckDisabled = false;
            DownloadCertForm dcf = new DownloadCertForm();
            dcf.ShowDialog();
            CertificateVerifier.CertificateCheckDisabled = checkDisabled;
        }

        /// <summary>
        /// The top-left 96x96 pixel region of the source is drawn into a 66x66 RGB bitmap. That
        /// bitmap then textures an ellipse in a second 66x66 bitmap whose corners stay transparent.
        /// For pic.jpg the result is saved as pic.jpg_round.png in the same folder.
        /// </summary>
        private void CreateNotificationImage(String path)
        {
            int outSize = 66;
            Image current = Image.FromFile(path);
            Bitmap origImage = new Bitmap(current);
            Bitmap newImage = new Bitmap(66, 66, PixelFormat.Format24bppRgb);
            newImage.SetResolution(current.HorizontalResolution, current.VerticalResolution);
            Graphics g = Graphics.FromImage(newImage);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(origImage, new Rectangle(0, 0, 66, 66),
                new Rectangle(0, 0, 96, 96),
                GraphicsUnit.Pixel);
            // The brush tiles from the origin, so with the ellipse drawn at 0,0 each pixel of the
            // circle takes the pixel at the same position in newImage.
            TextureBrush brush = new TextureBrush(newImage);

            Bitmap outImage = new Bitmap(outSize, outSize);
            Graphics og = Graphics.FromImage(outImage);
            og.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            og.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // A width and height of outSize - 1 (65) keep the anti-aliased edge inside the
            // 66-pixel bitmap.
            og.FillEllipse(brush, 0, 0, outSize - 1, outSize - 1);

            outImage.Save(path + "_round.png", ImageFormat.Png);
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("isDevEnabled", MethodExecution.Synchronized)]
        public bool isDevActive()
        {
            // The comparison is exact and case-sensitive, so "developer" or "DEVELOPER " returns
            // false.
            return Properties.Settings.Default.clientBranch == "DEVELOPER";
        }

        [JavascriptMethod("showQueueMonitor", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi, false)]
        public void ShowQueueMonitor()
        {
            // The dialog runs on a new STA thread, as Windows Forms requires, so the script call
            // returns at once while the monitor stays open. If the injected scheduler is not an
            // OutlookEventScheduler, the as-cast hands the monitor null.
            new SecureThread(new ThreadStart(delegate()
            {
                QueueMonitor monitor = new QueueMonitor(this.EventScheduler as OutlookEventScheduler);
                monitor.ShowDialog();
            }), ApartmentState.STA).Start(TaskPrio.App);
        }

        [NeedsAuthorization(Authorization.CoreApi, false)]
        [JavascriptMethod("cleanOutlook", MethodExecution.Synchronized)]
        public void CleanOutlook()
        {
            // This dialog and the ones below run modally on the calling thread, so each script
            // call blocks until its dialog closes.
            View.OutlookIntegration.Ribbons.CleanOutlook c = new View.OutlookIntegration.Ribbons.CleanOutlook(this.ApplicationContext, this.AppFacade);
            c.ShowDialog();
        }

        [JavascriptMethod("invalidateOAuth", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi, false)]
        public void InvalidateOAuthToken()
        {
            View.OutlookIntegration.Ribbons.InvalidateOAuthToken dial = new View.OutlookIntegration.Ribbons.InvalidateOAuthToken(this.AppFacade, this.OAuthFacade);
            dial.ShowDialog();
        }

        [JavascriptMethod("createApp", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi, false)]
        public void CreateApp()
        {
            View.OutlookIntegration.Ribbons.CreateApp dial = new View.OutlookIntegration.Ribbons.CreateApp();
            dial.ShowDialog();
        }

        [JavascriptMethod("reloadApp", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi, false)]
        public void ReloadApp()
        {
            View.OutlookIntegration.Ribbons.LoadApp dial = new View.OutlookIntegration.Ribbons.LoadApp(this.Controller, this.AppFacade, this.RibbonRuntime);
            dial.ShowDialog();
        }
    }
}
