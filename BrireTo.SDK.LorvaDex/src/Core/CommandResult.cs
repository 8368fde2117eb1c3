/*
 * The outcome of one command: a success flag, parsed JSON, raw bytes and error details.
 */
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public struct CommandResult
    {
        public bool success;
        public JObject jo;
        public byte[] data;
        public LDError error;
        public string errMsg;
    }
}
