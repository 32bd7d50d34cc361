/*
 * Shared string constants: a millisecond-precision timestamp format, a deletion marker and an
 * obsolete package file name.
 */
using System;

namespace IUpdate
{
    public class ComData
    {
        public const string DateTimeFormat = @"yyyy-MM-dd HH:mm:ss.fff";
        public const string DELETED = "DELETED";

        [Obsolete]
        public const string BasePackageName = @"BasePackage.zip";
    }
}
