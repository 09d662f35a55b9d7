/*
 * Holds the service's persisted settings (identity and token values, database version, last alarm
 * OID, backup timestamps and watch directory, process ids, and a parameter table) and mirrors them
 * to storage through a ConfigIO. Load reads the dictionary returned by IO.Get and casts
 * JSON-derived values into typed properties. The setters and event handlers update fields and then
 * call Dump, which rebuilds the whole dictionary and hands it to IO.Set; Association and
 * SetDatabaseVersion skip this when nothing changed. Parameter values are keyed by a device index
 * that points into ParameterDevices, so the two collections must be cleared and refilled together.
 * After Stop, Dump throws, so any setter that reaches it throws too.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using daldenia.Core;
using daldenia.Database;
using daldenia.Dock;
using daldenia.Equipment;
using daldenia.Parameter;

namespace daldenia.Config
{
    public class Config
    {
        /// <summary>
        /// Maps a parameter name to a dictionary holding KEY_PARAMETER_TYPE and
        /// KEY_PARAMETER_VALUES; as built by SetParameterValues, the values entry is a
        /// Dictionary&lt;int,object&gt; keyed by the device's position in ParameterDevices.
        /// </summary>
        public Dictionary<string,Dictionary<string,object>> Parameters { get; private set; } = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Ordered list of one-entry dictionaries holding a device uuid under KEY_UUID; a device's
        /// position in this list is the integer key used inside Parameters values, so reordering it
        /// would misattribute stored values.
        /// </summary>
        public List<Dictionary<string,object>> ParameterDevices { get; private set; } = new List<Dictionary<string, object>>();
        /// <summary>
        /// Stays null unless Load finds a non-empty array or SetProcessIds assigns one.
        /// </summary>
        public int[] ProcessIds;

        private const string BASENAME = "conf.txt";
        private const string KEY_UUID = "uuid";
        private const string KEY_TOKEN_ID = "tokenId";
        private const string KEY_TOKEN_SECRET = "tokenSecret";
        private const string KEY_DATABASE_VERSION = "databaseVersion";
        private const string KEY_ALARM_LAST_OID = "alarmLastOID";
        private const string KEY_PARAMETERS = "parameters";
        private const string KEY_PARAMETER_COLLECTION = "collection";
        private const string KEY_PARAMETER_DEVICES = "devices";
        public const string KEY_PARAMETER_TYPE = "type";
        public const string KEY_PARAMETER_VALUES = "values";
        private const string KEY_PROCESS_IDS = "processIds";

        public const string KEY_BACKUP_LAST_DATABASE_AT = "last_database_at";
        public const string KEY_BACKUP_LAST_SYNC_DATABASE_AT = "last_sync_database_at";
        /// <summary>
        /// Despite the dot, this is used as one flat top-level key, not as a nested path.
        /// </summary>
        public const string KEY_BACKUP_WATCH_DIR_PATH = "backup.watch_dir_path";


        public string Uuid { get; private set; }
        public string TokenId { get; private set; }
        public string TokenSecret { get; private set; }
        public string DatabaseVersion { get; private set; }
        public long? AlarmLastOID { get; private set; }
        public DateTime? LastDatabaseBackupAt { get; private set; }
        public DateTime? LastSyncDatabaseBackupAt { get; private set; }
        public string BackupWatchDirPath { get; private set; }
        private Watchdog Watchdog;
        private ConfigIO IO;

        /// <summary>
        /// Starts true; Stop clears it and nothing in this class sets it back, so Dump refuses to
        /// run from then on.
        /// </summary>
        public bool CanWrite { get; private set; } = true;


        public Config( Watchdog watchdog, ConfigIO io )
        {
            this.Watchdog = watchdog;
            this.IO = io;
        }

        public void Stop()
        {
            this.CanWrite = false;
        }

        /// <summary>
        /// Returns null both when the key is absent and when the value is null or an empty string;
        /// the direct cast throws InvalidCastException if the stored value is not a string.
        /// </summary>
        private string GetString( Dictionary<string,object> config, string key )
        {
            if ( config.ContainsKey( key ) )
            {
                string val = (string) config[key];

                if ( !String.IsNullOrEmpty( val ) )
                {
                    return val;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false without touching any property when IO.Get yields null, otherwise true. The
        /// four string fields are always reassigned (to null when missing or empty), while every
        /// other property keeps its current value when its key is absent.
        /// </summary>
        public bool Load()
        {
            Dictionary<string,object> config = this.IO.Get();

            if ( config == null )
            {
                return false;
            }

            this.Uuid = this.GetString( config, KEY_UUID );
            this.TokenId = this.GetString( config, KEY_TOKEN_ID );
            this.TokenSecret = this.GetString( config, KEY_TOKEN_SECRET );
            this.DatabaseVersion = this.GetString( config, KEY_DATABASE_VERSION );

            if ( config.ContainsKey( KEY_ALARM_LAST_OID ) )
            {
                // This unboxing cast only succeeds if the stored value is a boxed long or null.
                this.AlarmLastOID = (long?) config[KEY_ALARM_LAST_OID];
            }

            if ( config.ContainsKey( KEY_PARAMETERS ) )
            {
                // The parameters entry must be a JObject; a missing collection or devices child
                // indexes to null and is skipped.
                var json = (JObject) config[KEY_PARAMETERS];

                var collectionJson = (JObject) json[KEY_PARAMETER_COLLECTION];

                if ( collectionJson != null )
                {
                    this.Parameters = collectionJson.ToObject<Dictionary<string, Dictionary<string, object>>>();
                }

                var devicesJson = (JArray) json[KEY_PARAMETER_DEVICES];

                if ( devicesJson != null )
                {
                    this.ParameterDevices = devicesJson.ToObject<List<Dictionary<string, object>>>();

                    // Support des anciens formats dans lesquels les devices étaient des agrégats de donnés de device (guid, index, code, description, icons)
                    var parameterDevices = this.ParameterDevices.ToArray();
                    // The list is copied to an array first so it can be cleared and refilled
                    // without modifying the collection being iterated.
                    this.ParameterDevices.Clear();
                    foreach ( var parameterDevice in parameterDevices )
                    {
                        // Each entry is reduced to a single uuid key, preferring an old guid
                        // value, and keeps its list position so stored value indexes still match.
                        // Example: {guid: A, index: 2, code: X} becomes {uuid: A}. An entry with
                        // neither key throws KeyNotFoundException.
                        this.ParameterDevices.Add( new Dictionary<string, object>() { { KEY_UUID, parameterDevice.ContainsKey("guid") ? parameterDevice["guid"] : parameterDevice[KEY_UUID] } } );
                    }
                }
            }

            if (config.ContainsKey( KEY_BACKUP_LAST_DATABASE_AT ) )
            {
                this.LastDatabaseBackupAt = (DateTime?) config[KEY_BACKUP_LAST_DATABASE_AT];
            }

            if ( config.ContainsKey( KEY_BACKUP_LAST_SYNC_DATABASE_AT ) )
            {
                this.LastSyncDatabaseBackupAt = (DateTime?) config[KEY_BACKUP_LAST_SYNC_DATABASE_AT];
            }

            if ( config.ContainsKey( KEY_BACKUP_WATCH_DIR_PATH ) )
            {
                // Convert.ToString turns a null value into an empty string, so a null or empty
                // path leaves BackupWatchDirPath unchanged.
                var watchDirPath = Convert.ToString( config[KEY_BACKUP_WATCH_DIR_PATH] );

                if (!String.IsNullOrEmpty(watchDirPath))
                {
                    this.BackupWatchDirPath = watchDirPath;
                }
            }

            if ( config.ContainsKey( KEY_PROCESS_IDS ) )
            {
                var processIdsJson = (JArray) config[KEY_PROCESS_IDS];

                // An empty array is ignored, leaving ProcessIds at its previous value.
                if ( processIdsJson != null && processIdsJson.Count > 0 )
                {
                    this.ProcessIds = processIdsJson.ToObject<int[]>();
                }
            }

            return true;
        }

        public DateTime WrittenAt()
        {
            return this.IO.WrittenAt();
        }

        /// <summary>
        /// Writes the full state on every call, including null fields, not just the changed one.
        /// The parameters entry is rebuilt in the same collection/devices shape that Load reads
        /// back.
        /// </summary>
        public void Dump()
        {
            if ( !this.CanWrite )
            {
                throw new Exception( "La config ne peut plus être écrite." );
            }

            var parameters = new Dictionary<string, object>()
            {
                { KEY_PARAMETER_COLLECTION, this.Parameters },
                { KEY_PARAMETER_DEVICES, this.ParameterDevices }
            };

            var config = new Dictionary<string, object>()
            {
                { KEY_UUID, this.Uuid },
                { KEY_TOKEN_ID, this.TokenId },
                { KEY_TOKEN_SECRET, this.TokenSecret },
                { KEY_DATABASE_VERSION, this.DatabaseVersion },
                { KEY_ALARM_LAST_OID, this.AlarmLastOID },
                { KEY_PARAMETERS, parameters },
                { KEY_BACKUP_LAST_DATABASE_AT, this.LastDatabaseBackupAt },
                { KEY_BACKUP_LAST_SYNC_DATABASE_AT, this.LastSyncDatabaseBackupAt },
                { KEY_BACKUP_WATCH_DIR_PATH, this.BackupWatchDirPath },
                { KEY_PROCESS_IDS, this.ProcessIds },
            };

            this.IO.Set( config );
        }

        /// <summary>
        /// When all three values already match, it returns before Dump, so a repeated successful
        /// association does not rewrite storage.
        /// </summary>
        private void Association( string uuid, string tokenId, string tokenSecret )
        {
            if ( uuid == this.Uuid && tokenId == this.TokenId && tokenSecret == this.TokenSecret )
            {
                return;
            }

            this.Uuid = uuid;
            this.TokenId = tokenId;
            this.TokenSecret = tokenSecret;

            this.Dump();
        }

        /// <summary>
        /// Runs inside Watchdog.Wrap; failed associations are ignored and leave the stored identity
        /// untouched.
        /// </summary>
        public void OnAssociationWrapper( object sender, AssociationEventArgs association )
        {
            this.Watchdog.Wrap( () => {
                if ( !association.Success )
                {
                    return;
                }

                this.Association( association.Uuid, association.TokenId, association.TokenSecret );
            } );
        }

        private void SetDatabaseVersion( string version )
        {
            if ( this.DatabaseVersion == version )
            {
                return;
            }

            this.DatabaseVersion = version;
            this.Dump();
        }

        public void SetDatabaseVersionWrapper( object sender, VersionChangeEventArgs args )
        {
            this.Watchdog.Wrap( () => {
                this.SetDatabaseVersion( args.Version );
            } );
        }

        public void SetAlarmLastOID( long lastOID )
        {
            this.AlarmLastOID = lastOID;
            this.Dump();
        }

        /// <summary>
        /// Linear search comparing each stored uuid's string form with device.Uuid. When nothing
        /// matches, the device is appended, so the returned index is always valid. Example: list
        /// [A, B] and device C returns 2, and the list becomes [A, B, C]. There is no Dump here, so
        /// an append stays in memory until the next write.
        /// </summary>
        public int GetParameterDeviceIndex( Device device )
        {
            int index = 0;
            foreach ( var parameterDevice in this.ParameterDevices)
            {
                if ( parameterDevice[KEY_UUID].ToString() == device.Uuid )
                {
                    return index;
                }

                index++;
            }

            index = this.ParameterDevices.Count;
            this.ParameterDevices.Add( new Dictionary<string, object>() { { KEY_UUID, device.Uuid } } );

            return index;
        }

        /// <summary>
        /// Replaces the whole table: both collections are cleared, so indexes are reassigned from 0
        /// in the order devices first appear. Example: (p1, D1, 5), (p1, D2, 7), (p2, D1, 1) give
        /// devices [D1, D2], p1 values {0:5, 1:7} and p2 values {0:1}. A second value for the same
        /// parameter and device makes Add throw ArgumentException before Dump runs.
        /// </summary>
        public void SetParameterValues( ParameterValue[] values )
        {
            this.Parameters.Clear();
            this.ParameterDevices.Clear();
            
            int index;
            foreach ( var parameterValue in values)
            {
                // The type recorded for a parameter name comes from the first value seen with that
                // name.
                if ( !this.Parameters.ContainsKey( parameterValue.Parameter.Name ) )
                {
                    this.Parameters[parameterValue.Parameter.Name] = new Dictionary<string, object>()
                    {
                        {KEY_PARAMETER_TYPE, parameterValue.Parameter.Type},
                        {KEY_PARAMETER_VALUES, new Dictionary<int, object>()}
                    };
                }

                index = this.GetParameterDeviceIndex( parameterValue.Device );
                ((Dictionary<int,object>) this.Parameters[parameterValue.Parameter.Name][KEY_PARAMETER_VALUES]).Add( index, parameterValue.Value );
            }

            this.Dump();
        }

        public void SetLastDatabaseBackupAt( DateTime? at )
        {
            this.LastDatabaseBackupAt = at;
            this.Dump();
        }

        public void SetLastSyncDatabaseBackupAt( DateTime? at )
        {
            this.LastSyncDatabaseBackupAt = at;
            this.Dump();
        }

        public void SetBackupSettings(string watchDirPath)
        {
            this.BackupWatchDirPath = watchDirPath;
            this.Dump();
        }

        public void SetProcessIds( int[] ids )
        {
            this.ProcessIds = ids;
            this.Dump();
        }

        public void SetUUID(String uuid)
        {
            this.Uuid = uuid;
            this.Dump();
        }
    }
}
