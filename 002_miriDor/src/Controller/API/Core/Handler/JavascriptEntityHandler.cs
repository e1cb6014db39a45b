/*
 * Base for JavaScript-facing handlers of one entity type T. It records T as ObjectType and exposes
 * the calling object either as T or as Entity. Paging asks the current page's data context for the
 * next, previous or a given page of T, then passes the result through EnrichPage.
 */
using System;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;

namespace miriDor.Controller.API.Core.Handler
{
    abstract class JavascriptEntityHandler<T> : JavascriptObjectHandler<T>, IEntityHandler, IPageHandler
        where T : Entity, new()
    {
        public JavascriptEntityHandler()
        {
            // Reads T from the direct base type's generic argument, so this holds only for classes
            // that derive straight from JavascriptEntityHandler<T>.
            Type t = this.GetType().BaseType;
            ObjectType = t.GetGenericArguments()[0];
        }

        public T GetCallerEntity()
        {
            return CallingObject as T;
        }

        public PageEntity NextPage(PageEntity currentPage)
        {
            PageEntity newPage = currentPage.DataContext.NextPage<T>(currentPage);
            newPage = EnrichPage(newPage);
            return newPage;
        }

        public PageEntity Page(PageEntity currentPage, long page)
        {
            PageEntity newPage = currentPage.DataContext.Page<T>(currentPage, page);
            newPage = EnrichPage(newPage);
            return newPage;
        }

        public PageEntity PreviousPage(PageEntity currentPage)
        {
            PageEntity newPage = currentPage.DataContext.PreviousPage<T>(currentPage);
            newPage = EnrichPage(newPage);
            return newPage;
        }


        /// <summary>
        /// Hook for subclasses to add data to each page; the default returns the page unchanged.
        /// </summary>
        public virtual PageEntity EnrichPage(PageEntity pageToEnrich)
        {
            return pageToEnrich;
        }

        public Entity CallingEntity
        {
            get
            {
                return CallingObject as Entity;
            }
            set
            {
                CallingObject = (T)value;
            }
        }
    }
}
