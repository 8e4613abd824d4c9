using System;
using System.IO;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using SharpCompress.Common.Rar;
using SharpCompress.Readers.Rar;

namespace UnRARLib
{
    /// <summary>
    /// Extracts a RAR archive through SharpCompress, raising NewFile before each entry and
    /// ExtractionProgress as its bytes are written.
    /// </summary>
    public class Unrar : IDisposable
    {
        public event EventHandler<NewFileEventArgs> NewFile;
        public event EventHandler<ExtractionProgressEventArgs> ExtractionProgress;

        private FileStream archivo;
        private RarReader lector;

        /// <summary>
        /// Opens the archive; a file that is not a RAR archive throws InvalidFormatException.
        /// </summary>
        public void Open(string archivePathName)
        {
            if (!RarArchive.IsRarFile(archivePathName))
                throw new InvalidFormatException(archivePathName + " is not a RAR archive");
            archivo = File.OpenRead(archivePathName);
            lector = RarReader.Open(archivo);
        }

        /// <summary>
        /// Extracts every entry under destinationPath, keeping subfolders and overwriting. A
        /// handler that clears ContinueOperation stops it with OperationCanceledException; a
        /// damaged entry throws when its CRC or size does not match its header.
        /// </summary>
        public void ExtractToDirectory(string destinationPath)
        {
            while (lector.MoveToNextEntry())
            {
                RarEntry entrada = lector.Entry;
                RARFileInfo info = new()
                {
                    FileName = entrada.Key,
                    IsDirectory = entrada.IsDirectory,
                    ContinuedOnNext = entrada.IsSplitAfter,
                    PackedSize = entrada.CompressedSize,
                    UnpackedSize = entrada.Size,
                    FileCRC = entrada.Crc,
                    FileTime = entrada.LastModifiedTime ?? default,
                    FileAttributes = entrada.Attrib ?? 0
                };
                NewFile?.Invoke(this, new NewFileEventArgs(info));

                string destino = Path.Combine(destinationPath, info.FileName);
                if (info.IsDirectory)
                {
                    Directory.CreateDirectory(destino);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destino));

                using Stream origen = lector.OpenEntryStream();
                using FileStream escritor = File.Create(destino);
                byte[] buffer = new byte[81920];
                int leido;
                while ((leido = origen.Read(buffer, 0, buffer.Length)) > 0)
                {
                    escritor.Write(buffer, 0, leido);
                    info.BytesExtracted += leido;
                    ExtractionProgressEventArgs progreso = new()
                    {
                        FileName = info.FileName,
                        FileSize = info.UnpackedSize,
                        BytesExtracted = info.BytesExtracted,
                        PercentComplete = info.PercentComplete
                    };
                    ExtractionProgress?.Invoke(this, progreso);
                    if (!progreso.ContinueOperation)
                        throw new OperationCanceledException();
                }
            }
        }

        public void Dispose()
        {
            lector?.Dispose();
            archivo?.Dispose();
        }
    }
}
