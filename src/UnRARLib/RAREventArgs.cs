/*
 * Payload classes for archive events: a new or missing volume, an extracted data block, a password
 * request, a new file entry and extraction progress. All but NewFileEventArgs expose a writable
 * ContinueOperation flag that a handler can change.
 */
namespace UnRARLib
{
    public class NewVolumeEventArgs
    {
        public string VolumeName;
        public bool ContinueOperation;

        public NewVolumeEventArgs(string volumeName)
        {
            VolumeName = volumeName;
            ContinueOperation = true;
        }
    }

    public class MissingVolumeEventArgs
    {
        public string VolumeName;
        public bool ContinueOperation;

        public MissingVolumeEventArgs(string volumeName)
        {
            // ContinueOperation is left unset here, so it starts false, whereas NewVolumeEventArgs
            // starts it true.
            VolumeName = volumeName;
        }
    }

    public class DataAvailableEventArgs
    {
        /// <summary>
        /// Readonly fixes only the array reference; handlers can still change its bytes.
        /// </summary>
        public readonly byte[] Data;
        public bool ContinueOperation;

        public DataAvailableEventArgs(byte[] data)
        {
            Data = data;
            ContinueOperation = true;
        }
    }

    public class PasswordRequiredEventArgs
    {
        public string Password = string.Empty;
        public bool ContinueOperation = true;
    }

    public class NewFileEventArgs
    {
        public RARFileInfo fileInfo;

        public NewFileEventArgs(RARFileInfo fileInfo)
        {
            this.fileInfo = fileInfo;
        }
    }

    public class ExtractionProgressEventArgs
    {
        public string FileName;
        public long FileSize;
        public long BytesExtracted;
        public double PercentComplete;
        public bool ContinueOperation = true;
    }
}
