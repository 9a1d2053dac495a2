using MelveDex.Engine.Core;
using MelveDex.Engine.Domain;
using MelveDex.Engine.Domain.ExternalAccessoryManagement;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Velnemex.Switch
{
    /// <summary>
    /// The TCP link to the terminal: one JSON message per line, UTF-8, each ending in "\n". The
    /// terminal's address comes from the IPAddress and Port settings.
    /// </summary>
    public class DalSwitch
    {
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private TcpClient client;
        private NetworkStream stream;
        private StreamReader reader;

        public bool IsConnected
        {
            get { return client != null && client.Connected; }
        }

        public async Task ConnectAsync(ISettingsService settingsService)
        {
            Logger.Log(LoggingLevel.Debug, "DalSwitch.ConnectAsync");
            Disconnect();
            var newClient = new TcpClient();
            try
            {
                await newClient.ConnectAsync(settingsService.GetValueString(SettingType.IPAddress), settingsService.GetValueInt(SettingType.Port));
            }
            catch
            {
                newClient.Dispose();
                throw;
            }
            client = newClient;
            stream = client.GetStream();
            reader = new StreamReader(stream, Utf8);
        }

        public void Disconnect()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Connects when not connected, writes the request, then reads message after message until
        /// isLastMessage accepts one, and returns that one.
        /// </summary>
        public async Task<string> ProcessTransactionAsync(ISettingsService settingsService, string request, Func<string, bool> isLastMessage)
        {
            Logger.Log(LoggingLevel.Debug, "DalSwitch.ProcessTransactionAsync");
            if (!IsConnected)
            {
                await ConnectAsync(settingsService);
            }
            await SendInTransactionMessage(request);
            while (true)
            {
                string message = await reader.ReadLineAsync();
                if (message == null)
                {
                    Disconnect();
                    throw new EAException(EAException.EAErrorCode.Connection, "The terminal closed the connection");
                }
                Logger.Log(LoggingLevel.Verbose, "Received: " + message);
                if (isLastMessage(message))
                {
                    return message;
                }
            }
        }

        /// <summary>
        /// Writes one message, also while ProcessTransactionAsync is still reading.
        /// </summary>
        public async Task SendInTransactionMessage(string message)
        {
            Logger.Log(LoggingLevel.Verbose, "Sending: " + message);
            await stream.WriteAsync(Utf8.GetBytes(message + "\n"));
        }
    }
}
