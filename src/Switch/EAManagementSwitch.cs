using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Velnemex.Switch
{
    /// <summary>
    /// The connection manager the engine creates and hands to EFTVelnemex. It holds the plug-in's
    /// settings and its link to the terminal.
    /// </summary>
    public class EAManagementSwitch : IEAManagement
    {
        public readonly ISettingsService settingsService;

        public EAManagementSwitch(ISettingsService settingsService)
        {
            this.settingsService = Settings.CreateSettings(settingsService);
            this.Dal = new DalSwitch();
        }

        public DalSwitch Dal { get; }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EAManagementSwitch.GetConnectionStatusAsync");
            return Task.FromResult(Dal.IsConnected ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
        }

        /// <summary>
        /// One attempt. A failure is logged and leaves the status Disconnected for the caller to act on.
        /// </summary>
        public async Task ReconnectAsync()
        {
            Logger.Log(LoggingLevel.Debug, "EAManagementSwitch.ReconnectAsync");
            try
            {
                await Dal.ConnectAsync(settingsService);
            }
            catch (Exception e)
            {
                Logger.Log(LoggingLevel.Error, "Could not connect to the terminal (" + e.Message + ")");
            }
        }
    }
}
