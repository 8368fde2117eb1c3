using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Services
{

    /// <summary>
    /// Response structure for service requests
    /// </summary>
    [DataContract(Namespace = "www.brireto.com/2018/07")]
    public class ServiceReply
    {

        /// <summary>
        /// Result status of the service request
        /// </summary>
        [DataMember]
        public ServiceResponse Response { get; set; }


        /// <summary>
        /// Additional information about the status of the request.
        /// </summary>
        [DataMember]
        public string Message { get; set; }


        /// <summary>
        /// JSON object with additional information about the result.
        /// </summary>
        [DataMember]
        public JObject Json { get; set; }


        /// <summary>
        /// If non-null, returns information about the causes of parsing failure.
        /// </summary>
        [DataMember]
        public ParseError ParseErrors { get; set; }



        /// <summary>
        /// Defaults to Success with an empty message and no JSON payload.
        /// </summary>
        public ServiceReply() :
            this(ServiceResponse.Success, String.Empty, null)
        {
            // Nothing more to do
        }


        /// <summary>
        /// Leaves Json null; ParseErrors is never set by any constructor.
        /// </summary>
        public ServiceReply(ServiceResponse reason) :
            this(reason, String.Empty, null)
        {
            // Nothing more to do
        }


        public ServiceReply(ServiceResponse reason, string msg) :
            this(reason, msg, null)
        {
            // Nothing more to do
        }


        /// <summary>
        /// All constructors end here; ParseErrors stays null unless a caller sets it afterwards.
        /// </summary>
        public ServiceReply(ServiceResponse reason, string msg, JObject json)
        {
            Response = reason;
            Message = msg;
            Json = json;
        }



    }
}
