namespace miriDor.Controller.API.StaticHandler
{
    using miriDor.Controller.API.Annotations;
    using miriDor.Controller.API.Core.Handler;
using miriDor.Settings;
    /// <summary>
    /// Exposes the ribbon-creation hook to JavaScript as velveto.outlook.ribbon.
    /// </summary>
    [JavascriptBinding("velveto.outlook.ribbon")]
    class OutlookRibbonHandler : JavascriptHandler
    {
        public const JavascriptHook HookCreateRibbons = JavascriptHook.CreateRibbons;
    }
}
