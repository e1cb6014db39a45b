/*
 * Declares the shared enums and delegate types of a zip library: time selectors, logic and
 * comparison operators, entry sources, error actions, compression and encryption choices,
 * timestamp flags, Zip64 and overwrite policies, and callbacks. OpenDelegate, CloseDelegate and
 * WriteDelegate each take an entry name, and CloseDelegate and WriteDelegate also take a stream.
 */
using System;
using Ionic.Zlib;
using System.IO;

namespace Ionic
{
    internal enum WhichTime
    {
        atime, mtime, ctime,
    };



    internal enum LogicalConjunction
    {
        NONE,

        AND,

        OR,

        XOR
    } ;



    internal enum ComparisonOperator
    {
        /// <summary>
        /// Each member's Description attribute holds its operator symbol, so code can map between a
        /// symbol such as "&gt;=" and its member by reading that attribute.
        /// </summary>
        [System.ComponentModel.Description(">")]
        GreaterThan,

        [System.ComponentModel.Description(">=")]
        GreaterThanOrEqualTo,

        [System.ComponentModel.Description("<")]
        LesserThan,

        [System.ComponentModel.Description("<=")]
        LesserThanOrEqualTo,

        [System.ComponentModel.Description("=")]
        EqualTo,

        [System.ComponentModel.Description("!=")]
        NotEqualTo,
    }
}

namespace Ionic.Zip
{
    public delegate System.IO.Stream OpenDelegate(string entryName);
    public delegate void CloseDelegate(string entryName, System.IO.Stream stream);

    public delegate void WriteDelegate(string entryName, System.IO.Stream stream);

    public enum ZipEntrySource
    {
        /// <summary>
        /// None is 0, so an uninitialized ZipEntrySource field reads as None.
        /// </summary>
        None = 0,
        FileSystem,
        Stream,
        ZipFile,
        WriteDelegate,
        JitStream,
        ZipOutputStream,
    }


    public enum ZipErrorAction
    {
        Throw,
        Skip,
        Retry,
        InvokeErrorEvent,
    };



    public enum CompressionMethod
    {
        /// <summary>
        /// The explicit values are the zip format's compression method codes, 0 for stored, 8 for
        /// deflate and 12 for bzip2.
        /// </summary>
        None = 0,
        Deflate = 8,
        BZip2 = 12,
    }

    internal enum CryptoMode
    {
        Encrypt,
        Decrypt
    }

    public enum EncryptionAlgorithm
    {
        None = 0,
        PkzipWeak,
        WinZipAes128,
        WinZipAes256,
        /// <summary>
        /// Unsupported is pinned at 4, the value that would follow WinZipAes256 (3) anyway.
        /// </summary>
        Unsupported = 4
    }



    internal enum AddOrUpdateAction
    {
        AddOnly = 0,

        AddOrUpdate,
    }



    /// <summary>
    /// Members are distinct bits, so they combine; for example DOS | Unix is 5, and None (0) means
    /// no bit is set.
    /// </summary>
    [Flags]
    public enum ZipEntryTimestamp
    {
        None = 0,

        DOS = 0x1,

        Windows = 0x2,
        Unix = 0x4,

        InfoZip1 = 0x8,
    }




    public enum Zip64Option
    {
        /// <summary>
        /// Default and Never share 0, so they are the same value and compare equal; AsNecessary is
        /// 1 and Always follows as 2.
        /// </summary>
        Default = 0,
        Never = 0,

        AsNecessary = 1,

        Always
    }





    public enum ZipOption
    {
        /// <summary>
        /// Same layout as Zip64Option: Default equals Never (0), AsNecessary is 1, Always is 2.
        /// </summary>
        Default = 0,
        Never = 0,

        AsNecessary = 1,

        Always
    }



    public enum ExtractExistingFileAction
    {
        Throw = 0,

        OverwriteSilently = 1,

        DoNotOverwrite = 2,

        InvokeExtractProgressEvent = 3,
    }




    /// <summary>
    /// Takes the local file name and the name inside the archive, and returns a zlib compression
    /// level for that pair.
    /// </summary>
    public delegate Ionic.Zlib.CompressionLevel SetCompressionCallback(string localFileName,
                                                                       string fileNameInArchive);




    public enum SelfExtractorFlavor
    {
        ConsoleApplication = 0,
        WinFormsApplication = 1
    }


}
