/*
 * Callback that receives the VncFlux once it has been opened.
 */
namespace daldenia.VNC
{
    public delegate void OpenFluxCallback(VncFlux flux);
}
