using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Velnemex.Switch.JsonResponse
{
    /// <summary>
    /// A message from the terminal. The lower-case field names are the wire names.
    /// </summary>
    public class BaseResponse
    {
        public string message_type;
        public Dictionary<string, string> data;
    }

    public class TransactionResponse : BaseResponse
    {
        public Dictionary<string, string> receipt;
    }
}
