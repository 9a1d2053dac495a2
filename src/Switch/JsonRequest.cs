using System.Collections.Generic;

namespace MelveDex.Engine.Plugin.Velnemex.Switch.JsonRequest
{
    /// <summary>
    /// A message to the terminal. The lower-case field names are the wire names.
    /// </summary>
    public class BaseRequest
    {
        public int version;
        public string message_type;
    }

    public class TransactionRequest : BaseRequest
    {
        public Dictionary<string, object> data;
    }
}
