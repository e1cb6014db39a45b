/*
 * UrlAttribute subtype with no members of its own; the constructor passes both arguments unchanged
 * to the base.
 */
namespace miriDor.Model.Annotations
{
    class CreationUrlAttribute : UrlAttribute
    {
        public CreationUrlAttribute(Method method, string url) : base(method, url)
        {
        }
    }
}
