/*
 * Builds JavascriptApp instances that all share one event publisher and command manager. Each app
 * is filled from its JavaScript object before it is returned, so a null or non-object value throws
 * here instead of producing an app with no functions.
 */
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using CefGlue;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Core;

namespace miriDor.Controller.API.Apps
{
    class JavascriptAppFactory
    {
        IEventPublisher eventPublisher;
        Commands.CommandManager cmdManager;

        public JavascriptAppFactory(IEventPublisher publisher, Commands.CommandManager cmdManager)
        {
            this.eventPublisher = publisher;
            this.cmdManager = cmdManager;
        }

        public IJavascriptApp GetJavascriptApp(string ns, IJavascriptObjectMapper mapper, CefV8Value javascriptObject, IJavascriptContext ctx)
        {
            JavascriptApp app = new JavascriptApp(ns, mapper, eventPublisher, cmdManager);
            // The app must be populated before it is handed out, because callers look up functions
            // by name right away.
            app.AssignJavascriptObject(javascriptObject, ctx);

            return app;
        }
    }
}
