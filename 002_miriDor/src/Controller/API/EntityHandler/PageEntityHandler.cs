/*
 * Forwards paging requests from a PageEntity to the entity handler registered for the page's item
 * type. That handler must implement IPageHandler, because the as cast yields null otherwise.
 */
using NPoco;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.EntityHandler
{
    /// <summary>
    /// All methods that use page entities should be specified in this handler
    /// </summary>
    class PageEntityHandler : JavascriptEntityHandler<PageEntity>
    {
        [JavascriptMethod("nextPage", MethodExecution.Synchronized)]
        public PageEntity NextPage()
        {
            PageEntity caller = GetCallerEntity();

            var handler = Controller.EntityHandler[caller.ItemEntityTypeReflected];

            // Only NextPage passes this handler's DataContext to the target handler before
            // delegating. Page and PreviousPage use whatever DataContext the target already holds.
            handler.DataContext = DataContext;

            return (handler as IPageHandler).NextPage(caller);
        }

        [JavascriptMethod("page", MethodExecution.Synchronized)]
        public PageEntity Page(int page)
        {
            PageEntity caller = GetCallerEntity();

            var handler = Controller.EntityHandler[caller.ItemEntityTypeReflected];

            return (handler as IPageHandler).Page(caller, page);
        }

        [JavascriptMethod("previousPage", MethodExecution.Synchronized)]
        public PageEntity PreviousPage()
        {
            PageEntity caller = GetCallerEntity();

            var handler = Controller.EntityHandler[caller.ItemEntityTypeReflected];

            return (handler as IPageHandler).PreviousPage(caller);
        }
    }
}
