/*
 * Joins the raw and query response contracts and adds a settable JSON token.
 */
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IJsonResponse : IRawResponse, IQueryResponse
{
	JToken Json { get; set; }
}
