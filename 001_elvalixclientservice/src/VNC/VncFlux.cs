using daldenia.Core.Cygwin;
using daldenia.Equipment;

namespace daldenia.VNC
{
    /// <summary>
    /// Groups what one VNC session needs: device, port, password and SSH pipe. All four are set
    /// once, in the constructor.
    /// </summary>
    public class VncFlux
    {
        public Device Device { get; private set; }
        public int Port { get; private set; }
        public string Password { get; private set; }
        public SshPipe Pipe { get; private set; }

        public VncFlux(Device device, int port, string password, SshPipe pipe)
        {
            this.Device = device;
            this.Port = port;
            this.Password = password;
            this.Pipe = pipe;
        }
    }
}
