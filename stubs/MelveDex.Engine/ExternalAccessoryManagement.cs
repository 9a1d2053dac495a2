// Stand-in for the MelveDex engine (the host that loads the plug-in): its accessory-management contracts.
using System;
using System.Threading.Tasks;

namespace MelveDex.Engine.Domain.ExternalAccessoryManagement
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public interface IEAManagement
    {
        Task<ConnectionStatus> GetConnectionStatusAsync();
        Task ReconnectAsync();
    }

    public interface IPED
    {
        bool HasJournalScreen { get; }
    }

    public class EAException : Exception
    {
        public enum EAErrorCode
        {
            Failed,
            Connection,
        }

        public EAException(EAErrorCode errorCode, string message) : base(message)
        {
            this.ErrorCode = errorCode;
        }

        public EAErrorCode ErrorCode { get; }
    }
}
