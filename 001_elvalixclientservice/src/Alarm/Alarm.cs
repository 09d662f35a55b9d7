/*
 * Immutable alarm record: the constructor sets every value once, and the private setters leave
 * them read-only from outside.
 */
using System;

namespace daldenia.Alarm
{
    public class Alarm
    {
        public long OID { get; private set; }
        public int Level { get; private set; }
        public String Code { get; private set; }
        public DateTime ThrowAt { get; private set; }
        public String[] Datas { get; private set; }
        public String DeviceUuid { get; private set; }
        public String GateUuid { get; private set; }

        /// <summary>
        /// The severity argument is stored as Level, and datas is kept as the same array reference
        /// the caller passed in.
        /// </summary>
        public Alarm(long oid, String code, int severity, DateTime throwAt, String[] datas, String deviceUuid, String gateUuid)
        {
            OID = oid;
            Code = code;
            Level = severity;
            ThrowAt = throwAt;
            Datas = datas;
            DeviceUuid = deviceUuid;
            GateUuid = gateUuid;
        }
    }
}
