/*
 * Persists the configuration dictionary as Base64-encoded UTF-8 JSON in conf.txt, and keeps
 * conf-backup.txt as the last copy that read back correctly. Reads go through Prepare, which
 * restores the current file from the backup, or deletes both files when neither decodes. Writes
 * encode the dictionary, write the current file under a static lock, then check it: a good file is
 * copied over the backup, and a bad one is replaced from the backup. Dates use Time.FORMAT in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using daldenia.Core;
using daldenia.Core.Time;

namespace daldenia.Config
{
    public class ConfigIO
    {
        private Watchdog Watchdog;

        private const string CURRENT_FILENAME = "conf.txt";
        private const string BACKUP_FILENAME = "conf-backup.txt";
        private string CURRENT_FILE_PATH;
        private string BACKUP_FILE_PATH;
        /// <summary>
        /// Serializing and deserializing share this date format, so saved dates read back with the
        /// same format.
        /// </summary>
        private JsonSerializerSettings JSONSerializerSettings = new JsonSerializerSettings() {
            DateFormatString = Time.FORMAT,
        };

        /// <summary>
        /// Static, so writes from every ConfigIO instance in the process are serialized, not only
        /// writes from one instance.
        /// </summary>
        static object locker = new object();

        public ConfigIO(Watchdog watchdog, string fullAppDir)
        {
            Watchdog = watchdog;

            CURRENT_FILE_PATH = Path.Combine(fullAppDir, CURRENT_FILENAME);
            BACKUP_FILE_PATH = Path.Combine(fullAppDir, BACKUP_FILENAME);
        }

        /// <summary>
        /// Returns null when neither file decodes, because Prepare deletes both and the missing
        /// file then reads as null.
        /// </summary>
        public Dictionary<string, Object> Get()
        {
            Prepare();
            return LoadCurrentConfig();
        }

        public DateTime WrittenAt()
        {
            return File.GetLastWriteTime(CURRENT_FILE_PATH);
        }

        /// <summary>
        /// A dictionary that fails to encode, or that encodes to blank text, is logged and nothing
        /// is written. The result of the write is not passed back.
        /// </summary>
        public void Set(Dictionary<string, Object> config)
        {
            var content = EncodeConfig(config);

            if (content == null || String.IsNullOrEmpty(content.Trim())) {
                Watchdog.LogError("Le contenu est vide");
                return;
            }

            WriteFile(content.Trim());
        }

        private void Prepare()
        {
            if (ValidCurrentConfig()) return;

            if (ValidBackupConfig()) {
                Watchdog.LogError("Restauration du de la configuration à partir du fichier de backup");
                CopyBackupToCurrent();
                return;
            }

            RemoveFiles();
        }

        private void RemoveFiles()
        {
            try {
                if (File.Exists(CURRENT_FILE_PATH))
                    File.Delete(CURRENT_FILE_PATH);
                if (File.Exists(BACKUP_FILE_PATH))
                    File.Delete(BACKUP_FILE_PATH);
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }
        }

        /// <summary>
        /// A missing file returns null without logging. Any other read error is logged and also
        /// returns null.
        /// </summary>
        private string ReadFile(string path)
        {
            try {
                return File.ReadAllText(path);
            } catch (FileNotFoundException) {
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }
            return null;
        }

        private Dictionary<string, Object> GetDecodedContent(string path)
        {
            var content = ReadFile(path);
            if (content == null)
                return null;
            return DecodeContent(content);
        }

        private Dictionary<string, Object> LoadCurrentConfig()
        {
            return GetDecodedContent(CURRENT_FILE_PATH);
        }

        private Dictionary<string, Object> LoadBackupConfig()
        {
            return GetDecodedContent(BACKUP_FILE_PATH);
        }

        private bool ExistBackupConfig()
        {
            return File.Exists(BACKUP_FILE_PATH);
        }

        private void CopyBackupToCurrent()
        {
            File.Copy(BACKUP_FILE_PATH, CURRENT_FILE_PATH, true);
        }

        private void CopyCurrentToBackup()
        {
            File.Copy(CURRENT_FILE_PATH, BACKUP_FILE_PATH, true);
        }

        /// <summary>
        /// A file is valid only if it exists and its content decodes to a dictionary. Content that
        /// decodes to the JSON value null also counts as invalid.
        /// </summary>
        private bool ValidConfig(string path)
        {
            if (!File.Exists(path))
                return false;
            return GetDecodedContent(path) != null;
        }

        private bool ValidCurrentConfig()
        {
            return ValidConfig(CURRENT_FILE_PATH);
        }

        private bool ValidBackupConfig()
        {
            return ValidConfig(BACKUP_FILE_PATH);
        }

        /// <summary>
        /// If neither file is valid after a write, both are left as they are.
        /// </summary>
        private void ValidCurrentOrRestoreBackup()
        {
            if (ValidCurrentConfig()) {
                CopyCurrentToBackup();
                return;
            }

            if (ValidBackupConfig()) {
                Watchdog.LogInfo("La sauvegarde n'est pas correcte. Restauration à partir du fichier de backup");
                CopyBackupToCurrent();
                return;
            }
        }

        private bool WriteFile(string content)
        {
            bool success = false;

            try {
                lock (locker) {
                    // FileMode.Create truncates the old content. The text is written as UTF-16
                    // through Encoding.Unicode with a byte order mark, which File.ReadAllText
                    // detects when reading it back.
                    using (FileStream fileStream = new FileStream(CURRENT_FILE_PATH, FileMode.Create, FileAccess.Write, FileShare.Read))
                        using (StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.Unicode))
                            streamWriter.Write(content);
                    // Checked inside the lock, so no other write can come between writing the file
                    // and copying it to the backup.
                    ValidCurrentOrRestoreBackup();
                }

                success = true;
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }

            return success;
        }

        /// <summary>
        /// For example, the JSON {} becomes the UTF-8 bytes 7B 7D, which encode as e30=.
        /// </summary>
        private string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }

        private string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        private Dictionary<string, Object> DecodeJson(string plainJson)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, Object>>(plainJson, JSONSerializerSettings);
        }

        private string EncodeJson(Dictionary<string, Object> config)
        {
            return JsonConvert.SerializeObject(config, JSONSerializerSettings);
        }

        /// <summary>
        /// Invalid Base64 or invalid JSON is logged and gives null, which the callers treat as an
        /// invalid file.
        /// </summary>
        private Dictionary<string, Object> DecodeContent(string content)
        {
            Dictionary<string, Object> result = null;

            try {
                var plainJson = Base64Decode(content);
                result = DecodeJson(plainJson);
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }

            return result;
        }

        private string EncodeConfig(Dictionary<string, Object> config)
        {
            string result = null;

            try {
                var plainJson = EncodeJson(config);
                result = Base64Encode(plainJson);
            } catch (Exception exception) {
                Watchdog.LogError(exception);
            }

            return result;
        }
    }
}
