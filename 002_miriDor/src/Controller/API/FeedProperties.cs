/*
 * Per-feed flags for actions and display, plus custom actions, passed to and from script as a
 * plain object.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API
{
    class FeedProperties : PlainObject
    {
        /// <summary>
        /// Every flag starts true except actionLike. The mapper builds an instance through this
        /// constructor and sets only the keys present in script, so omitted keys keep these
        /// defaults.
        /// </summary>
        public FeedProperties()
		{
            actionComment = true;
            actionCreateTask = true;
            actionLike = false;
            actionShare = true;
            displayContact = true;
            displayApp = true;
            displayDateTime = true;
		}

        public bool actionLike { get; set; }
        public bool actionComment { get; set; }
        public bool actionShare { get; set; }
        public bool actionCreateTask { get; set; }
        public bool displayContact { get; set; }
        public bool displayApp { get; set; }
        public bool displayDateTime { get; set; }
        public CustomAction[] customActions { get; set; }
    }
}
