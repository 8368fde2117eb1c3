/*
 * Wraps a response whose body has already been parsed into a Json token, copying outcome fields
 * and bytes from any IRawResponse. RawResponse.JsonResponseFromRawResponse builds one through the
 * copying constructor and then assigns the parsed token. Dispose clears Json first and then lets
 * RawResponse clear Data.
 */
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class JsonResponse : RawResponse, IJsonResponse
    {
        private bool _isDisposed;
        public JToken? Json
        {
            get; set;
        }

        public JsonResponse()
            : base() { }

        public JsonResponse(IRawResponse raw)
        {
            if (raw is not null)
            {
                Success = raw.Success;
                Error = raw.Error;
                ErrorMsg = raw.ErrorMsg;
                if (raw.HasData)
                {
                    Data = raw.Data;
                }
            }

            // If raw is null, is not an IJsonResponse, or carries a null Json, Json becomes a new
            // empty JObject, so it is non-null after construction.
            Json = (raw as IJsonResponse)?.Json ?? new JObject();
        }

        /// <summary>
        /// Takes the outcome and content of another response into this one, as the constructor
        /// does.
        /// </summary>
        public void FromRawResponse(IRawResponse raw)
        {
            if (raw is null)
            {
                return;
            }
            Success = raw.Success;
            Error = raw.Error;
            ErrorMsg = raw.ErrorMsg;
            if (raw.HasData)
            {
                Data = raw.Data;
            }
            Json = (raw as IJsonResponse)?.Json ?? new JObject();
        }


        public override string ToString()
        {
            // Json is null only after Dispose, when the base fallback decodes Data, which base
            // disposal has also cleared, so the result is empty.
            return Json?.ToString() ?? base.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    Json = null;
                }
                _isDisposed = true;
            }
            base.Dispose(disposing);
        }
    }
}
