// Stand-in for SharpGIS.UnZipper, a third-party zip reader no registry serves, over
// System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace SharpGIS
{
    public class UnZipper
    {
        private readonly ZipArchive archive;

        public UnZipper(Stream zipFileStream)
        {
            archive = new ZipArchive(zipFileStream, ZipArchiveMode.Read);
        }

        /// <summary>
        /// The names of the files in the zip, folders left out.
        /// </summary>
        public IEnumerable<string> FileNamesInZip
        {
            get { return archive.Entries.Where(e => !e.FullName.EndsWith("/")).Select(e => e.FullName).ToList(); }
        }

        /// <summary>
        /// The file's bytes as a seekable stream.
        /// </summary>
        public Stream GetFileStream(string filename)
        {
            MemoryStream copy = new MemoryStream();
            using (Stream entry = archive.GetEntry(filename).Open())
            {
                entry.CopyTo(copy);
            }
            copy.Position = 0;
            return copy;
        }
    }
}
