/*
 * Plain holder for the same Method and Url pair as UrlAttribute.
 */
using miriDor.Model.Annotations;

namespace miriDor.Model
{
    class RequestUrl
    {
        public Method Method;
        public string Url;
    }
}
