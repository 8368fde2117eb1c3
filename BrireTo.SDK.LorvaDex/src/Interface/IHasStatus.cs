/*
 * Holds a JSON status object and offers async status refreshes by StatusInfo kind, optionally
 * naming a function, each returning a JsonResponse.
 */
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IHasStatus
{
	JObject StatusJson { get; }
	Task<JsonResponse> RefreshStatus(StatusInfo type);
	Task<JsonResponse> RefreshStatus(string func, StatusInfo type);
}
