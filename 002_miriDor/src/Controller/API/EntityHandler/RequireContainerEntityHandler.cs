/*
 * Records which requirement a script asks a require container for. When extra data is passed, it
 * converts that JavaScript value to the container's generic data type and stores it on the
 * container.
 */
using System;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Exceptions;
using CefGlue;

namespace miriDor.Controller.API.EntityHandler
{
    class RequireContainerEntityHandler : JavascriptObjectHandler<RequireContainer>, INativeHandler
    {
        #region Public Methods

        [JavascriptMethod("require", MethodExecution.Synchronized)]
        public void Require(Core.Requirement req, CefV8Value requireData = null)
        {
            RequireContainer requireContainer = GetCallerObject();

            requireContainer.RequestedRequirement = req;

            if (requireData != null)
            {
                Type rcType = requireContainer.GetType();
                // Data needs a container whose runtime type is a closed RequireContainer<T>, and
                // its T becomes the conversion target. The requirement stays set even if this
                // throws.
                if (!rcType.IsGenericType || rcType.GetGenericTypeDefinition() != typeof(RequireContainer<>))
                {
                    throw new APIException("Specified requirement " + req + " does not support additional data!");
                }
                Type dataType = rcType.GetGenericArguments()[0];

                object requiredData = ObjectMapper.GetNativeObject(requireData, dataType, DataContext, Controller.CurrentContext);
                ((IRequireData)requireContainer).RequireData = requiredData;
            }
        }

        #endregion
    }
}
