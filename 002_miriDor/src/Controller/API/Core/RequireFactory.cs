/*
 * Creates plain or typed RequireContainer instances around a handler delegate. Each new container
 * is appended to a list kept in the JavaScript context's stack storage under RequireContainerList.
 */
using System.Collections.Generic;
using miriDor.Controller.API.Entities;
using miriDor.Settings;

namespace miriDor.Controller.API.Core
{
    class RequireFactory
    {
        public static RequireContainer CreateRequireContainer(IJavascriptContext context, ExecuteRequireBlock del)
        {
            var container = new RequireContainer(del);
            StoreInContext(context, container);

            return container;
        }

        public static RequireContainer<T> CreateRequireContainer<T>(IJavascriptContext context, ExecuteRequireBlock<T> del) 
        {
            var container = new RequireContainer<T>(del);
            StoreInContext(context, container);

            return container;
        }

        /// <summary>
        /// The list is created and stored only when absent. Containers created within one stack
        /// context therefore share one list, in creation order.
        /// </summary>
        static void StoreInContext(IJavascriptContext context, RequireContainer cont)
        {
            // add container to loaderEnum, so that the loader can release the wait lock if all requirements are fulfilled
            List<RequireContainer> requireList;
            if (!context.ContainsObjectInStackContext(ContextStackStorageKey.RequireContainerList))
            {
                requireList = new List<RequireContainer>();
                context.StoreObjectToStackContext(ContextStackStorageKey.RequireContainerList, requireList);
            }
            else
                requireList = context.GetObjectFromStackContext(ContextStackStorageKey.RequireContainerList) as List<RequireContainer>;

            requireList.Add(cont);
        }
    }
}
