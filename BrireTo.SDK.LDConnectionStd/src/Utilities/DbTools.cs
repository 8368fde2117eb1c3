/*
 * Sends database commands over an ILDConnection: each helper picks a function name, and SendQuery
 * serializes the JSON body compactly as UTF-8 and passes it to GetJsonAsync under the /sdk path,
 * with that name as the func value.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	public class DbTools
	{
		ILDConnection _conn;

		public DbTools(ILDConnection connection)
		{
			_conn = connection;
		}

		public Task<JsonResponse> UserDbQuery(JObject body) => SendQuery("userdbquery", body);
		public Task<JsonResponse> UserDbQueryBulk(JObject body) => SendQuery("userdbquerybulk", body);
		public Task<JsonResponse> AudCalDbQuery(JObject body) => SendQuery("dbquery", body);

		public async Task<JsonResponse> SendQuery(string cmd, JObject content)
		{
			// For example UserDbQuery builds /sdk?func=userdbquery.
			string path = "/sdk?func=" + cmd;
			var payload = System.Text.Encoding.UTF8.GetBytes(content.ToString(Newtonsoft.Json.Formatting.None));
			return await _conn.GetJsonAsync(path, payload);
		}
	}
}
