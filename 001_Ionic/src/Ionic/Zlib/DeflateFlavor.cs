/*
 * Declares three internal deflate modes: Store, Fast and Slow.
 */
namespace Ionic.Zlib
{
    internal enum DeflateFlavor { Store, Fast, Slow }
}
