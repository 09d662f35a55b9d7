/*
 * Extracts a zip archive into a folder, creating folders as needed and overwriting existing files.
 * It returns false only when the archive cannot be opened. Entries whose path resolves outside the
 * destination are logged and skipped.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace daldenia.Core
{
    public class Zip
    {
        private Watchdog Watchdog;

        public Zip(Watchdog watchdog)
        {
            this.Watchdog = watchdog;
        }

        public bool Extract(string zipPath, string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            string basePath = Path.GetFullPath(dirPath);
            // The trailing separator keeps the prefix test from accepting a sibling folder, such
            // as C:\out2 when the base is C:\out.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            ZipInputStream zipStream;
            FileStream fileStream = null;
            ZipEntry entry;
            try
            {
                fileStream = File.OpenRead(zipPath);
                zipStream = new ZipInputStream(fileStream);
                entry = zipStream.GetNextEntry();
            }
            catch (Exception e)
            {
                Watchdog.LogCritical(e.ToString());
                fileStream?.Close();
                return false;
            }

            while (entry != null)
            {
                string filename = entry.Name;
                string path = Path.GetFullPath(Path.Combine(dirPath, filename));

                // Example: entry ../evil.txt under C:\out resolves to C:\evil.txt, which lacks the
                // C:\out\ prefix, so it is skipped. The test ignores case.
                if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    Watchdog.LogError("L'entrée " + filename + " sort du dossier de destination, ignorée");
                    entry = zipStream.GetNextEntry();
                    continue;
                }

                // For a directory entry such as sub/, the full path ends in a separator. This call
                // then yields the sub folder itself, which is created before the entry is skipped.
                string entryDirPath = Path.GetDirectoryName(path);

                if (!Directory.Exists(entryDirPath))
                {
                    Directory.CreateDirectory(entryDirPath);
                }

                if (entry.IsDirectory)
                {
                    entry = zipStream.GetNextEntry();
                    continue;
                }

                byte[] dataBuffer = new byte[4096];

                // File.Create replaces any existing file, and the copy reads the current entry's
                // data from zipStream. Exceptions from here on are not caught and reach the
                // caller.
                using (FileStream entryFileStream = File.Create(path))
                {
                    StreamUtils.Copy(zipStream, entryFileStream, dataBuffer);
                    entry = zipStream.GetNextEntry();
                }
            }

            zipStream.Dispose();
            zipStream.Close();

            fileStream.Dispose();
            fileStream.Close();

            return true;
        }
    }
}
