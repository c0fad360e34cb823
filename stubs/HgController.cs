// Stand-in for the baseband hardware controller of Baseband Studio (a device, not rebuilt here):
// only what VsaController calls on it.
namespace Agilent.BasebandStudio.N5103.Hardware
{
    /// <summary>
    /// Controls the baseband hardware
    /// </summary>
    public class HgController
    {
        public bool EnableCaptureSource { get; set; }
    }
}
