/*
 * Runs the static feed handler over every feed entry in a page, using the handler's data context
 * and controller, then returns the same page.
 */
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.StaticHandler;
using miriDor.Controller.API.Annotations;
using miriDor.Model;
using miriDor.Model.EntityCore;
using miriDor.Model.Entities;
using Ninject;

namespace miriDor.Controller.API.EntityHandler
{
    class FeedEntryEntityHandler : JavascriptEntityHandler<FeedEntry>
    {
        #region Public Methods

        public override PageEntity EnrichPage(PageEntity pageToEnrich)
        {
            foreach (Entity entity in pageToEnrich.Items)
            {
                // The cast throws if the page holds any item that is not a FeedEntry.
                FeedEntry feedEntry = (FeedEntry)entity;
                FeedHandler.EnrichFeedEntry(DataContext, Controller, feedEntry);
            }
            return pageToEnrich;
        }

        #endregion
    }
}
