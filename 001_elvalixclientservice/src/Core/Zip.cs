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
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            ZipInputStream s;
            FileStream fStream = null;
            ZipEntry entry;
            try
            {
                fStream = File.OpenRead(zipPath);
                s = new ZipInputStream(fStream);
                entry = s.GetNextEntry();
            }
            catch (Exception e)
            {
                Watchdog.LogCritical(e.ToString());
                fStream?.Close();
                return false;
            }

            while (entry != null)
            {
                string filename = entry.Name;
                string path = Path.GetFullPath(Path.Combine(dirPath, filename));

                if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    Watchdog.LogError("L'entrée " + filename + " sort du dossier de destination, ignorée");
                    entry = s.GetNextEntry();
                    continue;
                }

                string path2 = Path.GetDirectoryName(path);

                if (!Directory.Exists(path2))
                {
                    Directory.CreateDirectory(path2);
                }

                if (entry.IsDirectory)
                {
                    entry = s.GetNextEntry();
                    continue;
                }

                byte[] dataBuffer = new byte[4096];

                using (FileStream fStream2 = File.Create(path))
                {
                    StreamUtils.Copy(s, fStream2, dataBuffer);
                    entry = s.GetNextEntry();
                }
            }

            s.Dispose();
            s.Close();

            fStream.Dispose();
            fStream.Close();

            return true;
        }
    }
}
