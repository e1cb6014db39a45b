/*
 * Lets a Post save or remove itself from JavaScript through DataContext. It returns false without
 * touching storage when postId is blank, or for save when content is blank.
 */
using NPoco;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.EntityHandler
{
    class PostEntityHandler : JavascriptEntityHandler<Post>
    {
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public bool savePost()
        {
            Post caller = GetCallerEntity();

            if (string.IsNullOrWhiteSpace(caller.postId) || string.IsNullOrWhiteSpace(caller.content))
            {
                return false;
            }

            DataContext.Save(caller);

            return true;
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public bool removePost()
        {
            Post caller = GetCallerEntity();

            if (string.IsNullOrWhiteSpace(caller.postId))
            {
                return false;
            }

            DataContext.Delete(caller);

            return true;
        }
    }
}
