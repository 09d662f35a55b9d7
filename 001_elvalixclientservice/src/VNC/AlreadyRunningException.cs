using System;

namespace daldenia.VNC
{
    public class AlreadyRunningException : Exception
    {
        public VncFlux Flux { get; private set; }

        /// <summary>
        /// The message is built from flux.Device.Uuid, so flux and its Device must be non-null.
        /// </summary>
        public AlreadyRunningException(VncFlux flux) : base("Un flux VNC est déjà ouvert pour l'équipement " + flux.Device.Uuid)
        {
            this.Flux = flux;
        }
    }
}
