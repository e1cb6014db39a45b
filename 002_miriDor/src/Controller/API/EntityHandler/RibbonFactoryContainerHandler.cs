/*
 * Lets scripts build and change ribbons in the ribbon runtime. create accepts only a top-level
 * node, adds it to the runtime and compiles. update finds an existing node by the app-scoped id
 * and checks each attribute against the node's metadata before copying it. It can also replace the
 * node's children, then queues the UI invalidation on a task factory that all update calls of this
 * handler share.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Model.DataProvider;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.EntityHandler
{
    internal class RibbonFactoryContainerHandler : JavascriptObjectHandler<RibbonFactoryContainer>
    {
        private IRibbonRuntime ribbonRuntime;
        private LimitedConcurrencyLevelTaskScheduler lcts;
        private TaskFactory taskFactory;

        public RibbonFactoryContainerHandler(IRibbonRuntime runtime) : base()
        {
            ribbonRuntime = runtime;
            lcts = new LimitedConcurrencyLevelTaskScheduler(1); // create only one ribbon task at a time
            // Every update call on this handler queues its invalidation through this same factory
            // and scheduler.
            taskFactory = new TaskFactory(lcts);
        }

        [JavascriptMethod("create", MethodExecution.Synchronized)]
        public void Create(RibbonNode ribbonRoot)
        {
            // Nested nodes are rejected here with a message before anything is added to the
            // runtime.
            if (!ribbonRoot.IsTopLevel)
            {
                throw new Exception("Error while creating ribbon: create is only supported for top level nodes (e.g. ribbon)");
            }
            ribbonRuntime.AddNode(ribbonRoot as RibbonRootNode);
            ribbonRuntime.Compile();
        }

        [JavascriptMethod("update", MethodExecution.Synchronized)]
        public void Update(string ribbonItemId, RibbonNode updatedNode, bool transient = false)
        {
            // The script passes its own id; combining it with the current app namespace gives the
            // unique id under which the runtime holds the node.
            string instanceId = RibbonNode.CalculateUniqueId(this.Controller.CurrentAppNamespace, ribbonItemId);
            RibbonNode node = ribbonRuntime.GetInstanceNode(instanceId);
            if (node == null)
            {
                throw new Exception("Given ribbonId " + ribbonItemId + " was not found in runtime");
            }
            node.IsTransient = transient;
            // Checking and copying go key by key, so when a key fails, the keys before it have
            // already been written to the node.
            foreach(string attributeKey in updatedNode.Attributes.Keys)
            {
                if (!node.NodeMetadata.SupportsAttribute(attributeKey, ""))
                    throw new Exception("Updated ribbon "+ribbonItemId+" does not support attribute "+attributeKey);
                if (!node.NodeMetadata.SupportsAttributeUpdate(attributeKey))
                    throw new Exception("Updated ribbon "+ribbonItemId+" does not support updates for attribute "+attributeKey);
                node.Attributes[attributeKey] = updatedNode.Attributes[attributeKey];
            }

            // New children take the existing node's metadata, are filled and registered with the
            // runtime, and then replace the node's whole child list.
            if (updatedNode.ItemNodes != null)
            {
                updatedNode.NodeMetadata = node.NodeMetadata;
                updatedNode.FillMetadata();
                updatedNode.RegisterNode(ribbonRuntime,true);
                node.ItemNodes = updatedNode.ItemNodes;
            }

            //Invalidate the ui on a separate thread
            taskFactory.StartNew(() =>
            {
                try
                {
                    ribbonRuntime.Invalidate(node, transient);
                }
                catch(Exception e)
                {
                    Logger.LogWithException("Error while invalidating ribbon from update handler",e);
                }
            });

        }
    }
}
