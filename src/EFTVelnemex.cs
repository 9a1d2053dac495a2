using MelveDex.Engine.Domain.ExternalAccessoryManagement;

namespace MelveDex.Engine.Plugin.Velnemex
{
    /// <summary>
    /// The EFT class the engine creates for the Velnemex terminal.
    /// </summary>
    public class EFTVelnemex : Switch.EFTSwitch
    {
        public EFTVelnemex(IEAManagement eaManagement) : base(eaManagement)
        {
        }
    }
}
