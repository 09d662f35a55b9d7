using System;

namespace daldenia.Equipment
{
    public class NotFoundDeviceException : Exception
    {
        public string Uuid { get; private set; }

        public NotFoundDeviceException(string uuid) : base(String.Format("Équipement introuvable (uuid: {0})", uuid))
        {
            this.Uuid = uuid;
        }
    }
}
