/*
 * Holds the header fields of one archive entry plus a running BytesExtracted count, from which
 * PercentComplete is computed on each read.
 */
using System;

namespace UnRARLib
{
    public class RARFileInfo
    {
        public string FileName;
        public bool ContinuedFromPrevious;
        public bool ContinuedOnNext;
        public bool IsDirectory;
        public long PackedSize;
        public long UnpackedSize;
        public int HostOS;
        public long FileCRC;
        public DateTime FileTime;
        public int VersionToUnpack;
        public int Method;
        public int FileAttributes;
        public long BytesExtracted;

        /// <summary>
        /// For example, 512 of 2048 bytes gives 25; an UnpackedSize of zero returns 0 instead of
        /// dividing.
        /// </summary>
        public double PercentComplete
        {
            get
            {
                if (UnpackedSize != 0)
                    return (double)BytesExtracted / UnpackedSize * 100d;
                return 0d;
            }
        }
    }
}
