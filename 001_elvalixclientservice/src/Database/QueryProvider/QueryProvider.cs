/*
 * Builds the SQL text and the row handlers for a set of database reads. Each public method returns
 * a Query that carries four things: the SQL, a reader callback that turns rows into domain objects
 * or measure values, an error callback, and often a delegate that binds command parameters. Device
 * lists are turned into numbered @device placeholders in the SQL text and bound under the same
 * numbering, so both must come from the same array. For performance queries, the reader writes
 * measures into the passed Performance object and then signals completion. Subclasses can replace
 * the SQL of five queries through the protected virtual builders, but they must keep the column
 * order that the readers index by ordinal.
 */
using daldenia.Alarm;
using daldenia.Equipment;
using daldenia.Performance;
using daldenia.Statement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace daldenia.Database.QueryProvider
{
    /// <summary>
    /// Results are returned only through callbacks, never as return values. Every reader callback
    /// reads columns by ordinal, so the select order in each SQL builder is part of its contract.
    /// </summary>
    public abstract class QueryProvider
    {
        public QueryProviderVersion Version { get; private set; }
        public PerformanceManager PerformanceManager { get; private set; }

        public QueryProvider(PerformanceManager performanceManager, QueryProviderVersion version)
        {
            this.PerformanceManager = performanceManager;
            this.Version = version;
        }

        private string GetSqlParams(string tagName, object[] items)
        {
            var size = items.Length;
            var arguments = new List<string>();

            for (var index = 0; index < size; index++)
            {
                arguments.Add("@" + tagName + index.ToString());
            }

            return String.Join(",", arguments.ToArray());
        }

        /// <summary>
        /// Output goes into an IN clause through String.Format. Its placeholder names must match
        /// those bound by AddDeviceParams for the same array.
        /// </summary>
        private string GetDeviceSqlParams(Device[] devices)
        {
            // Sans équipement, IN () n'est pas du SQL valide : IN (NULL) ne trouve rien
            return devices.Length == 0 ? "NULL" : GetSqlParams("device", devices);
        }

        private void AddDeviceParams(SqlCommand cmd, Device[] devices)
        {
            var index = 0;
            foreach (var device in devices)
            {
                cmd.Parameters.AddWithValue("@device" + index.ToString(), device.Id);
                ++index;
            }
        }

        /// <summary>
        /// Only the first row is read because of the break. If the table has no rows, the callback
        /// receives null.
        /// </summary>
        public Query GetVersionQuery(Action<string> successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var sql = @"SELECT CurrentAppVersion as version FROM DatabaseInfo";

            return new Query(sql, delegate (SqlDataReader reader)
            {
                string version = null;

                while (reader.Read())
                {
                    version = reader["version"].ToString();
                    break;
                }

                // The success callback is called without a null check, so callers must always
                // supply it; only the error callback is optional here.
                successCallback.Invoke(version);
            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            });
        }

        /// <summary>
        /// Same single-row pattern as GetVersionQuery: first row only, null when the table is
        /// empty.
        /// </summary>
        public Query GetDatabaseBackupPathQuery(Action<string> successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var sql = @"SELECT PrimaryBackupPath AS path FROM DatabaseInfo";

            return new Query(sql, delegate (SqlDataReader reader)
            {
                string value = null;

                while (reader.Read())
                {
                    value = reader["path"].ToString();
                    break;
                }

                successCallback.Invoke(value);
            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            });
        }

        /// <summary>
        /// The SQL comes from an overridable builder, but the reader below expects columns 0 to 6
        /// in the order id, uuid, label, active, controllerId, ipAddress, type. The eighth column,
        /// computerId, is selected but not read.
        /// </summary>
        public Query GetDevicesQuery(Action<Device[]> successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var sql = this.GetDevicesQuerySql();

            return new Query(sql, delegate (SqlDataReader reader)
            {
                var devices = new List<Device>();
                while (reader.Read())
                {
                    // Id, active and label are read without a null fallback on the integer and
                    // boolean columns, so NULL there makes GetInt32 or GetBoolean throw.
                    // ControllerId is the only nullable numeric column.
                    var id = this.GetReaderInt(reader, 0);
                    var uuid = this.GetReaderGuidStr(reader, 1);
                    var label = this.GetReaderStr(reader, 2);
                    var isActive = this.GetReaderBool(reader, 3);
                    var controllerId = this.GetReaderIntOrNull(reader, 4);
                    var ipAddress = this.GetReaderStr(reader, 5);
                    var type = this.GetReaderStr(reader, 6);

                    Device device = new Device(
                        id: id,
                        uuid: uuid,
                        label: label,
                        type: type,
                        ipAddress: ipAddress,
                        isActive: isActive,
                        controllerId: controllerId
                    );
                    devices.Add(device);
                }

                successCallback.Invoke(devices.ToArray());

            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                cmd.Parameters.AddWithValue("@computerType", "DeLaval.DDM.CommonApp.Platform.BO.Devices.ComputerDevice");
                cmd.Parameters.AddWithValue("@computerAltType", "DeLaval.DDM.CommonApp.Platform.BO.Devices.DdmComputerDevice");
                cmd.Parameters.AddWithValue("@controllerType", "DeLaval.DDM.Devices.Vms.VmsDevice.VmsController");
                cmd.Parameters.AddWithValue("@controllerAltType", "DeLaval.DDM.Devices.Module.ALPRO.ALPROWEDevice");
                cmd.Parameters.AddWithValue("@robotType", "DeLaval.DDM.Devices.Vms.VmsDevice.MS.MilkingStationDevice");
                cmd.Parameters.AddWithValue("@gateType", "DeLaval.DDM.Devices.Vms.VmsDevice.AnimalTraffic.SmartGate");
            });
        }

        /// <summary>
        /// Returns only timers whose isActive flag is 1, each joined to its counter definition for
        /// the type name. Device, elapsed and limit values may be NULL and stay null in the
        /// Counter.
        /// </summary>
        public Query GetServiceTimersQuery(Action<Counter[]> successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var sql = @"SELECT 
                    Timer.OID AS id,
                    Timer.Name AS name,
                    Type.ServiceCounterName AS type,
                    Timer.ServiceTimerDevice AS deviceId,
                    Timer.Elapsed AS elapsedCount,
                    Timer.Limit AS limitCount
                FROM
                    ServiceTimer as Timer
                JOIN
                    ServiceCounterDef AS Type ON (Timer.ServiceCounterDef = Type.OID)
                WHERE
                    Timer.isActive = 1";

            return new Query(sql, delegate (SqlDataReader reader)
            {
                var counters = new List<Counter>();
                while (reader.Read())
                {
                    var id = GetReaderInt(reader, 0);
                    var name = GetReaderStr(reader, 1);
                    var type = GetReaderStr(reader, 2);
                    // GetReaderDoubleOrNull uses GetDouble, so Elapsed and Limit must be SQL float
                    // columns; other numeric types make the read throw.
                    var deviceId = GetReaderIntOrNull(reader, 3);
                    var elapsedCount = GetReaderDoubleOrNull(reader, 4);
                    var limitCount = GetReaderDoubleOrNull(reader, 5);

                    var counter = new Counter(
                        id: id,
                        name: name,
                        type: type,
                        deviceId: deviceId,
                        elapsedCount: elapsedCount,
                        limitCount: limitCount
                    );

                    counters.Add(counter);
                }

                successCallback.Invoke(counters.ToArray());

            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            });
        }

        /// <summary>
        /// The key is compared with LIKE, so SQL wildcards in it widen the match. One
        /// DatabaseDeviceParameter is produced per matching setting row, so a device may appear
        /// several times or not at all.
        /// </summary>
        public Query GetDeviceParameters(Device[] devices, string key, Action<DatabaseDeviceParameter[]> successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var format = @"SELECT
                    DeviceSetting.Device,
                    AbstractSetting.StoredValue AS value
                FROM
                    DeviceSetting
                JOIN
                    AbstractSetting ON (DeviceSetting.OID = AbstractSetting.OID AND AbstractSetting.PropertyName LIKE @key)
                WHERE
                   DeviceSetting.Device IN ({0})";

            // With no devices, the IN list becomes NULL and the query returns no rows. The success
            // callback then receives an empty array.
            var sql = String.Format(format, this.GetDeviceSqlParams(devices));

            return new Query(sql, delegate (SqlDataReader reader)
            {
                string value;
                var deviceParameters = new List<DatabaseDeviceParameter>();
                while (reader.Read())
                {
                    var deviceId = this.GetReaderInt(reader, 0);
                    value = this.GetReaderStr(reader, 1);

                    DatabaseDeviceParameter deviceParameter = new DatabaseDeviceParameter(
                        deviceId: deviceId,
                        value: value
                    );
                    deviceParameters.Add(deviceParameter);
                }

                successCallback.Invoke(deviceParameters.ToArray());

            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                // Device placeholders and @key are bound from the same devices array used to build
                // the IN list above.
                this.AddDeviceParams(cmd, devices);
                cmd.Parameters.AddWithValue("@key", key);
            });
        }

        /// <summary>
        /// Selects alarms with fromAt &lt; EventTime &lt;= toAt, ordered by EventTime. When lastOID
        /// is given, only alarms with a higher OID are kept, which lets repeated calls skip rows
        /// already returned. The errorCallback is invoked without a null check, so it must be
        /// supplied.
        /// </summary>
        public Query GetAlarmsQuery(DateTime fromAt, DateTime toAt, long? lastOID, Action<Alarm.Alarm[]> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            var hasOID = lastOID != null;
            // DISTINCT removes duplicate rows produced by the joins. The gate joins are LEFT
            // joins, so gateUuid is null when SourceId matches no gate number. Severity is
            // converted to INT in SQL so that GetInt32 can read it.
            var sql = @"SELECT
                DISTINCT SystemEvent.OID AS OID,
                CONVERT(INT, SystemEvent.Severity) AS severity,
                SystemEvent.MajorCode AS major,
                SystemEvent.MinorCode AS minor,
                SystemEvent.EventTime AS at,
                Alarm.SupportingData1 AS data1,
                Alarm.SupportingData2 AS data2,
                Alarm.SupportingData3 AS data3,
                Alarm.SupportingData4 AS data4,
                Alarm.SupportingData5 AS data5,
                Alarm.SupportingData6 AS data6,
                Device.DeviceGuid AS deviceGuid,
                GateDevice.DeviceGuid AS gateUuid
            FROM
                SystemEvent
            JOIN
                Alarm ON (SystemEvent.OID = Alarm.OID)
            JOIN
                Device ON (Alarm.SourceId=Device.OID)
            LEFT JOIN
                Gate ON (Alarm.SourceId=Gate.GateNumber)
            LEFT JOIN
                Device AS GateDevice ON (Gate.OID=GateDevice.OID)
            WHERE
                SystemEvent.EventTime > @fromAt AND SystemEvent.EventTime <= @toAt" + (hasOID ? " AND SystemEvent.OID > @lastOID" : "") + @"
            ORDER BY
                SystemEvent.EventTime";

            return new Query(sql, delegate (SqlDataReader reader)
            {
                var alarms = new List<Alarm.Alarm>();
                var oid = 0;
                var severity = 0;
                var major = 0;
                var minor = 0;
                var at = new DateTime();
                var supportingData = new List<string>();
                // Supporting data columns start at ordinal 5 and span NUMBER_OF_DATAS columns. For
                // example, with 6 they are ordinals 5 through 10, just before deviceGuid at 11.
                // Changing either value without the SQL shifts every data column.
                var minDataCount = AlarmManager.NUMBER_OF_DATAS;
                var minDataIndex = 5;
                var maxDataIndex = minDataIndex + minDataCount;
                string deviceUuid;
                string gateUuid;

                while (reader.Read())
                {
                    oid = this.GetReaderInt(reader, 0);
                    severity = this.GetReaderInt(reader, 1);
                    major = this.GetReaderInt(reader, 2);
                    minor = this.GetReaderInt(reader, 3);
                    at = this.GetReaderDateTime(reader, 4);
                    deviceUuid = this.GetReaderGuidStr(reader, 11);
                    gateUuid = this.GetReaderGuidStr(reader, 12);
                    
                    // One list is reused for all rows and cleared per row. ToArray hands each
                    // Alarm its own copy, so clearing does not alter earlier alarms.
                    supportingData.Clear();
                    for (var i = minDataIndex; i < maxDataIndex; ++i)
                    {
                        // DBNull.ToString() returns an empty string, so both NULL and empty
                        // columns end up as null in the data array.
                        string data = reader[i].ToString();
                        supportingData.Add(data.Length == 0 ? null : data);
                    }

                    Alarm.Alarm alarm = new Alarm.Alarm(
                        oid: oid,
                        code: major.ToString() + "." + minor.ToString(),
                        severity: severity,
                        throwAt: at,
                        datas: supportingData.ToArray(),
                        deviceUuid: deviceUuid,
                        gateUuid: gateUuid
                    );
                    alarms.Add(alarm);
                }

                successCallback.Invoke(alarms.ToArray());

            }, delegate (DatabaseQueryException error)
            {
                errorCallback.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                cmd.Parameters.AddWithValue("@fromAt", fromAt);
                cmd.Parameters.AddWithValue("@toAt", toAt);

                // @lastOID is bound only when the SQL contains the matching clause. Both depend on
                // the same hasOID flag captured above.
                if (hasOID)
                {
                    cmd.Parameters.AddWithValue("@lastOID", lastOID);
                }
            });
        }

        /// <summary>
        /// No NULL check; GetInt32 throws on a NULL value and does no type conversion, so the
        /// column must be an SQL int.
        /// </summary>
        private int GetReaderInt(SqlDataReader reader, int index)
        {
            return reader.GetInt32(index);
        }

        /// <summary>
        /// Maps NULL to null so that callers can tell a missing value from zero.
        /// </summary>
        private int? GetReaderIntOrNull(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetInt32(index);
        }

        /// <summary>
        /// Collapses NULL to 0. It is used for counts and durations, where an empty aggregate
        /// should read as zero.
        /// </summary>
        private int GetReaderIntOrZero(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return 0;
            }
            return reader.GetInt32(index);
        }

        /// <summary>
        /// GetString requires a character column; NULL becomes null rather than an empty string.
        /// </summary>
        private string GetReaderStr(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetString(index);
        }

        /// <summary>
        /// Returns the Guid in its default string format, or null for NULL, so device and gate
        /// uuids compare as strings.
        /// </summary>
        private string GetReaderGuidStr(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetGuid(index).ToString();
        }

        /// <summary>
        /// No NULL check; the column must be non-null or the read throws.
        /// </summary>
        private DateTime GetReaderDateTime(SqlDataReader reader, int index)
        {
            return reader.GetDateTime(index);
        }

        private DateTime? GetReaderDateTimeOrNull(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetDateTime(index);
        }

        /// <summary>
        /// Requires an SQL float column; NULL becomes null so an absent average stays
        /// distinguishable from zero.
        /// </summary>
        private double? GetReaderDoubleOrNull(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetDouble(index);
        }

        /// <summary>
        /// Zero fallback for sums of yield, where an empty window should report 0 rather than
        /// nothing.
        /// </summary>
        private double GetReaderDoubleOrZero(SqlDataReader reader, int index)
        {
            if (reader.IsDBNull(index))
            {
                return 0;
            }
            return reader.GetDouble(index);
        }

        /// <summary>
        /// Non-nullable reads; a NULL value in the column makes them throw.
        /// </summary>
        private double GetReaderDouble(SqlDataReader reader, int index)
        {
            return reader.GetDouble(index);
        }

        private bool GetReaderBool(SqlDataReader reader, int index)
        {
            return reader.GetBoolean(index);
        }

        /// <summary>
        /// Stores a single count in the performance object. String.Format only places the device
        /// list where the SQL has {0}; the base circulation SQL has none and counts every
        /// AnimalLocation entry in the window.
        /// </summary>
        public Query GetPassageCountQuery(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            var format = this.GetCirculationQuerySql();
            var sql = String.Format(format, this.GetDeviceSqlParams(performance.Devices));

            return new Query(sql, delegate (SqlDataReader reader)
            {
                while (reader.Read())
                {
                    // An aggregate query gives one row. If an override returned several rows, each
                    // would overwrite the previous value, and the last one would win.
                    performance.SetMeasureValue(PerformanceMeasure.PassageCount, reader.GetInt32(0));
                }

                successCallback.Invoke();

            }, delegate (DatabaseQueryException error)
            {
                errorCallback.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                this.AddDeviceParams(cmd, performance.Devices);
                cmd.Parameters.AddWithValue("@fromAt", performance.FromAt);
                cmd.Parameters.AddWithValue("@toAt", performance.ToAt);
            });
        }

        /// <summary>
        /// Fills twelve measures from one aggregate row. Ordinals 0 to 11 follow the order of the
        /// measures array in GetMilkingDatasQuerySql, so reordering that array requires the same
        /// change here.
        /// </summary>
        public Query GetMilkingDatasQuery(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback = null)
        {
            var format = this.GetMilkingDatasQuerySql();
            var sql = String.Format(format, this.GetDeviceSqlParams(performance.Devices));
            
            return new Query(sql, delegate (SqlDataReader reader)
            {
                while (reader.Read())
                {
                    // Yield sums and counts fall back to zero when NULL, while CellCount and Mdi
                    // keep null so that an empty window has no value instead of a false zero.
                    performance.SetMeasureValue(PerformanceMeasure.Production, this.GetReaderDoubleOrZero(reader, 0));
                    performance.SetMeasureValue(PerformanceMeasure.UsefulProduction, this.GetReaderDoubleOrZero(reader, 1));
                    performance.SetMeasureValue(PerformanceMeasure.UselessProduction, this.GetReaderDoubleOrZero(reader, 2));
                    performance.SetMeasureValue(PerformanceMeasure.CellCount, this.GetReaderIntOrNull(reader, 3));
                    performance.SetMeasureValue(PerformanceMeasure.Duration, this.GetReaderIntOrZero(reader, 4));
                    performance.SetMeasureValue(PerformanceMeasure.MilkingCount, this.GetReaderIntOrZero(reader, 5));
                    performance.SetMeasureValue(PerformanceMeasure.Mdi, this.GetReaderDoubleOrNull(reader, 6));
                    performance.SetMeasureValue(PerformanceMeasure.MdiOutCount, this.GetReaderIntOrZero(reader, 7));
                    performance.SetMeasureValue(PerformanceMeasure.MisfireCount, this.GetReaderIntOrZero(reader, 8));
                    performance.SetMeasureValue(PerformanceMeasure.AdjustedMisfireCount, this.GetReaderIntOrZero(reader, 9));
                    performance.SetMeasureValue(PerformanceMeasure.KickoffCount, this.GetReaderIntOrZero(reader, 10));
                    performance.SetMeasureValue(PerformanceMeasure.CowCount, this.GetReaderIntOrZero(reader, 11));
                }

                successCallback.Invoke();

            }, delegate (DatabaseQueryException error)
            {
                errorCallback?.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                this.AddDeviceParams(cmd, performance.Devices);
                // This ratio is compared against TotalYield divided by ExpectedYield in the
                // adjusted misfire expression of GetMilkingDatasQuerySql.
                cmd.Parameters.AddWithValue("@adjustedMisfireExpectedYieldRatio", 0.85);
                cmd.Parameters.AddWithValue("@fromAt", performance.FromAt);
                cmd.Parameters.AddWithValue("@toAt", performance.ToAt);
            });
        }

        /// <summary>
        /// Uses its own fromAt and toAt instead of the performance window, so the reference period
        /// can differ from the measured one. The result is a single average, or null when no daily
        /// rows match.
        /// </summary>
        public Query GetReferenceYieldQuery(Performance.Performance performance, DateTime fromAt, DateTime toAt, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            var format = this.GetReferenceYieldQuerySql();
            var sql = String.Format(format, this.GetDeviceSqlParams(performance.Devices));

            return new Query(sql, delegate (SqlDataReader reader)
            {
                while (reader.Read())
                {
                    performance.SetMeasureValue(PerformanceMeasure.ReferenceYield, this.GetReaderDoubleOrNull(reader, 0));
                }

                successCallback.Invoke();

            }, delegate (DatabaseQueryException error)
            {
                errorCallback.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                this.AddDeviceParams(cmd, performance.Devices);
                // The date window comes from the method arguments, unlike the other performance
                // queries, which bind performance.FromAt and ToAt.
                cmd.Parameters.AddWithValue("@fromAt", fromAt);
                cmd.Parameters.AddWithValue("@toAt", toAt);
            });
        }

        /// <summary>
        /// Sums feed consumed in the performance window by animals whose group shares a herd with
        /// the chosen device.
        /// </summary>
        public Query GetFeedConsumptionQuery(Performance.Performance performance, Action successCallback, Action<DatabaseQueryException> errorCallback)
        {
            Device[] devices;
            // Only the first device is passed. The SQL joins on Device.Herd, so several devices
            // from one herd would repeat each consumption row and inflate the SUM. With no
            // devices, the IN list becomes NULL and the sum is null.
            if (performance.Devices.Length > 0)
            {
                devices = new Device[] { performance.Devices[0] };
            }
            else
            {
                devices = new Device[] { };
            }
            var format = this.GetFeedConsumptionQuerySql();
            // The local devices array is captured by the binding delegate, so the SQL placeholders
            // and the bound values come from the same one-element or empty array.
            var sql = String.Format(format, this.GetDeviceSqlParams(devices));

            return new Query(sql, delegate (SqlDataReader reader)
            {
                while (reader.Read())
                {
                    var consumption = this.GetReaderDoubleOrNull(reader, 0);
                    performance.SetMeasureValue(PerformanceMeasure.FeedConsumption, consumption);
                }

                successCallback.Invoke();

            }, delegate (DatabaseQueryException error)
            {
                errorCallback.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                this.AddDeviceParams(cmd, devices);
                cmd.Parameters.AddWithValue("@fromAt", performance.FromAt);
                cmd.Parameters.AddWithValue("@toAt", performance.ToAt);
            });
        }

        public Query GetDeviceParametersQuery(string guid, string[] skipParameters, Action<Dictionary<string, string>> successCallback, Action<DatabaseQueryException> errorCallback)
        {
            var format = this.GetDeviceParametersSql();
            var sql = String.Format(format, this.GetSqlParams("propertyName", skipParameters));

            return new Query(sql, delegate (SqlDataReader reader)
            {
                string key = null;
                string value = null;
                var parameters = new Dictionary<string, string>();

                while (reader.Read())
                {
                    key = this.GetReaderStr(reader, 0);
                    value = this.GetReaderStr(reader, 1);
                    // Dictionary.Add throws on a key already present and on a null key, so a
                    // property name repeated in the results or a NULL name makes the reader
                    // callback fail.
                    parameters.Add(key, value);
                }

                successCallback.Invoke(parameters);

            }, delegate (DatabaseQueryException error)
            {
                errorCallback.Invoke(error);
            }, delegate (SqlCommand cmd)
            {
                cmd.Parameters.AddWithValue("@guid", guid);
                var index = 0;
                foreach(var skipParameter in skipParameters)
                {
                    cmd.Parameters.AddWithValue("@propertyName" + index.ToString(), skipParameter);
                    ++index;
                }
            });
        }

        /// <summary>
        /// Contains a {0} placeholder for the excluded property names. Rows are ordered by setting
        /// OID, newest first. This builder is not virtual, unlike the ones below.
        /// </summary>
        protected string GetDeviceParametersSql()
        {
            return @"SELECT
                    setting.PropertyName AS parameter_key,
                    setting.StoredValue AS value
                FROM
                    AbstractSetting AS setting
                JOIN
                    DeviceSetting ON (setting.OID = DeviceSetting.OID)
                JOIN
                    Device ON (DeviceSetting.Device = Device.OID AND Device.DeviceGuid LIKE @guid)
                WHERE
                    setting.PropertyName NOT IN({0})
                ORDER BY
                    setting.OID DESC";
        }

        /// <summary>
        /// Overrides must keep the select order and the six LIKE placeholder names that
        /// GetDevicesQuery binds. Rows with Deleted set are excluded.
        /// </summary>
        protected virtual string GetDevicesQuerySql()
        {
            return @"SELECT 
                    Device.OID AS id,
                    Device.DeviceGuid AS uuid,
                    Device.DeviceName AS label,
                    Device.Active AS active,
                    Device.ControllerDevice AS controllerId,
                    Device.IPAddress AS ipAddress,
                    ObjectType.TypeName AS type,
                    Device.Computer AS computerId
                FROM
                    Device
                JOIN
                    XPObjectType AS ObjectType ON (Device.ObjectType = ObjectType.OID AND ((ObjectType.TypeName LIKE @computerType OR ObjectType.TypeName LIKE @computerAltType OR ObjectType.TypeName LIKE @robotType OR  ObjectType.TypeName LIKE @gateType) OR
                        (Device.Computer IS NOT NULL AND (ObjectType.TypeName LIKE @controllerType OR ObjectType.TypeName LIKE @controllerAltType))))
                WHERE
                    Device.Deleted = 0";
        }

        /// <summary>
        /// The window excludes fromAt and includes toAt, like every other time filter here, so
        /// adjacent windows do not count an entry twice.
        /// </summary>
        protected virtual string GetCirculationQuerySql()
        {
            return @"SELECT
                    COUNT(AnimalLocation.Animal) AS circulation_number
                FROM
                    AnimalLocation
                WHERE
                    AnimalLocation.EntryDateTime > @fromAt AND AnimalLocation.EntryDateTime <= @toAt";
        }

        /// <summary>
        /// Each SelectClause wraps its expression for one measure, and the array order fixes the
        /// column ordinals read in GetMilkingDatasQuery. Zero Occ and Mdi values are turned into
        /// NULL in SQL so that they read as missing rather than zero.
        /// </summary>
        protected virtual string GetMilkingDatasQuerySql()
        {
            // For the adjusted misfire, an incomplete session counts only when
            // TotalYield/ExpectedYield is below the bound ratio. For example, 8 over 10 gives 0.8
            // below 0.85 and counts as 1, while 9 over 10 gives 0 because it is not below. NULLIF
            // turns a zero expected yield into NULL, the comparison is not true, and the session
            // counts as 1. A session counts toward MdiOutCount only when Mdi is above 1.7.
            var measures = new string[] {
                PerformanceMeasure.Production.SelectClause("SessionMilkYield.TotalYield"),
                PerformanceMeasure.UsefulProduction.SelectClause("CASE WHEN SessionMilkYield.Destination = 1 THEN SessionMilkYield.TotalYield ELSE 0 END"),
                PerformanceMeasure.UselessProduction.SelectClause("CASE WHEN SessionMilkYield.Destination != 1 THEN SessionMilkYield.TotalYield ELSE 0 END"),
                PerformanceMeasure.CellCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Occ = 0 THEN NULL ELSE VoluntarySessionMilkYield.Occ END"),
                PerformanceMeasure.Duration.SelectClause("DATEDIFF(second, SessionMilkYield.BeginTime, SessionMilkYield.EndTime)"),
                PerformanceMeasure.MilkingCount.SelectClause("SessionMilkYield.OID"),
                PerformanceMeasure.Mdi.SelectClause("CASE WHEN VoluntarySessionMilkYield.Mdi = 0 THEN NULL ELSE VoluntarySessionMilkYield.Mdi END"),
                PerformanceMeasure.MdiOutCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Mdi > 1.7 THEN 1 ELSE 0 END"),
                PerformanceMeasure.MisfireCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Incomplete = 0 THEN 0 ELSE 1 END"),
                PerformanceMeasure.AdjustedMisfireCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Incomplete = 0 THEN 0 ELSE (CASE WHEN (SessionMilkYield.TotalYield/NULLIF(SessionMilkYield.ExpectedYield, 0)) >= @adjustedMisfireExpectedYieldRatio THEN 0 ELSE 1 END) END"),
                PerformanceMeasure.KickoffCount.SelectClause("CASE WHEN VoluntarySessionMilkYield.Kickoff = 0 THEN 0 ELSE 1 END"),
                PerformanceMeasure.CowCount.SelectClause("DISTINCT SessionMilkYield.BasicAnimal")
            };

            // Sessions are selected by EndTime inside the window and by milking device in the {0}
            // list, so a session that starts before fromAt still counts if it ends inside the
            // window.
            return @"SELECT " + String.Join(",", measures) + @"
                FROM
                    SessionMilkYield
                JOIN
                    VoluntarySessionMilkYield ON(VoluntarySessionMilkYield.OID = SessionMilkYield.OID)
                JOIN
                    Device ON(SessionMilkYield.MilkingDevice = Device.OID)
                WHERE
                    SessionMilkYield.EndTime > @fromAt AND SessionMilkYield.EndTime <= @toAt AND Device.OID IN ({0})";
        }

        /// <summary>
        /// Averages daily yield over all animal groups in the herds of the listed devices. Group is
        /// a reserved word in SQL, so it is quoted with doubled quotes inside the verbatim string.
        /// </summary>
        protected virtual string GetReferenceYieldQuerySql()
        {
            return @"SELECT
                AVG(HistoryAnimalDailyData.DailyYield) AS yield
            FROM
                HistoryAnimalDailyData
            JOIN
                AnimalGroup AS _Group ON (_Group.OID = HistoryAnimalDailyData.""Group"")
            JOIN
                Device ON (Device.Herd = _Group.Herd)
            WHERE
                HistoryAnimalDailyData.DayDate > @fromAt AND HistoryAnimalDailyData.DayDate <= @toAt AND Device.OID IN ({0})";
        }

        /// <summary>
        /// The device filter sits in the join condition, so only consumption from herds of the
        /// listed devices is summed. An empty window gives NULL, which the reader keeps as null.
        /// </summary>
        protected virtual string GetFeedConsumptionQuerySql()
        {
            return @"
                SELECT
                     SUM(FeedConsumption.Consumed) AS consumption
                 FROM
                     AnimalFeedConsumed AS FeedConsumption
                JOIN 
	                 AnimalDaily ON (AnimalDaily.OID = FeedConsumption.AnimalDaily)
                JOIN
	                AnimalGroup ON (AnimalGroup.OID = AnimalDaily.AnimalGroup)
                JOIN
	                Device ON (Device.Herd = AnimalGroup.Herd AND Device.OID IN ({0}))
                 WHERE
                     FeedConsumption.DateAndTime > @fromAt AND FeedConsumption.DateAndTime <= @toAt";
        }
    }
}
