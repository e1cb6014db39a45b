namespace Ionic.Zlib
{
    // Flavors of Zlib Stream
    internal enum ZlibStreamFlavor { ZLIB = 1950, DEFLATE = 1951, GZIP = 1952 }

}
