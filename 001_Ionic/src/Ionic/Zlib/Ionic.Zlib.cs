/*
 * Declares the public zlib enums for stream direction, flush kind and compression strategy, plus
 * an internal block state running 0 to 3.
 */
namespace Ionic.Zlib
{
    public enum CompressionMode
    {
        Compress = 0,
        Decompress = 1,
    }

    public enum FlushType
    {
        None,
        Partial,
        Sync,
        Full,
        Finish
    }


    public enum CompressionStrategy
    {
        Default = 0,
        Filtered = 1,
        HuffmanOnly = 2,
    }


    internal enum BlockState
    {
        NeedMore = 0,
        BlockDone = 1,
        FinishStarted = 2, 
        FinishDone = 

        3,
    }
}
