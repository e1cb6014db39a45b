/*
 * Differs from CreationUrlAttribute only in type name; method and url go straight to UrlAttribute.
 */
namespace miriDor.Model.Annotations
{
    class ValidationUrlAttribute : UrlAttribute
    {
        public ValidationUrlAttribute(Method method, string url) : base(method, url)
        {
        }
    }
}
