/*
 * Two request methods: Get has the implicit value 0 and Post the value 1.
 */
namespace miriDor.Model
{
    internal enum Method
    {
        Get,
        Post
    }
}
