using BrireTo.SDK.LorvaDex.Core;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAuthentication
{
    /// <summary>
    /// Credentials go in as JSON; the reply is a JsonResponse.
    /// </summary>
    Task<JsonResponse> SendLoginCredentials(JObject userCred);
    JsonResponse Logout();

    /// <summary>
    /// Checks for re-using legacy security and upgrading to admin w/ password override
    /// </summary>
    /// <returns></returns>
    Task<bool> MissingAdminAccount();
}
