/*
 * Overrides the device listing query for the 2022 schema, returning each non-deleted device with
 * its GUID, name, active flag, controller, IP address and type name.
 */
using daldenia.Performance;

namespace daldenia.Database.QueryProvider
{
    public class Schema2022QueryProvider : QueryProvider
    {
        public Schema2022QueryProvider(PerformanceManager performanceManager) : base(performanceManager, QueryProviderVersion.Version2022)
        {
        }

        protected override string GetDevicesQuerySql()
        {
            // A device is kept when its type name matches any of the six LIKE patterns passed as
            // parameters. The inner parentheses do not change that, since every alternative is
            // joined by OR.
            return @"SELECT 
                    Device.OID AS id,
                    Device.DeviceGuid AS uuid,
                    Device.DeviceName AS label,
                    Device.Active AS active,
                    Device.ControllerDevice AS controllerId,
                    Device.AmsIPAddress AS ipAddress,
                    ObjectType.TypeName AS type
                FROM
                    Device
                JOIN
                    XPObjectType AS ObjectType ON (Device.ObjectType = ObjectType.OID AND ((ObjectType.TypeName LIKE @computerType OR ObjectType.TypeName LIKE @computerAltType OR ObjectType.TypeName LIKE @robotType OR  ObjectType.TypeName LIKE @gateType) OR
                        ObjectType.TypeName LIKE @controllerType OR ObjectType.TypeName LIKE @controllerAltType))
                WHERE
                    Device.Deleted = 0";
        }
    }
}
