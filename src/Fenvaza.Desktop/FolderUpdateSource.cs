/*
 * Serves update files from a folder on disk or on a network share. Read loads a small named file
 * into memory under a byte cap and returns null when the file is absent. Open returns a read
 * stream for large files such as the executable and leaves any size check to the caller.
 */
using System.IO;

namespace Fenvaza.Desktop
{
    /// <summary>
    /// Fonte de atualizações numa pasta, local ou partilhada.
    /// </summary>
    public sealed class FolderUpdateSource : IUpdateSource
    {
        private string folder;
        public FolderUpdateSource(string folder) { this.folder = folder; }

        /// <summary>
        /// Only a file that does not exist gives null. If the reported length already exceeds max,
        /// IOException is thrown before any byte is read, and ReadAll enforces the cap again while
        /// reading.
        /// </summary>
        public byte[] Read(string name, int max)
        {
            string path = Path.Combine(folder, name);
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > max) throw new IOException(name + " é demasiado grande.");
                return ReadAll(stream, max);
            }
        }

        public Stream Open(string name)
        {
            return new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        internal static byte[] ReadAll(Stream stream, int max)
        {
            using (var result = new MemoryStream())
            {
                var buffer = new byte[16384];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Counts the bytes actually read, so a stream whose Length understated its
                    // content still stops at max; with max 65536, a read reaching 65537 bytes
                    // throws.
                    if (result.Length + n > max) throw new IOException("Ficheiro demasiado grande.");
                    result.Write(buffer, 0, n);
                }
                return result.ToArray();
            }
        }
    }
}
