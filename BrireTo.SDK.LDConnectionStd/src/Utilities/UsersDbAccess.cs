using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	/// <summary>
	/// The user database on a meter (users, their alerts, schedules and triggers), reached through
	/// the meter's user-database queries.
	/// </summary>
	public class UsersDbAccess
	{
		private readonly ILDConnection _conn;

		public DbTable UsersTable { get; }
		public DbTable AlertsTable { get; }
		public DbTable ScheduleTable { get; }
		public DbTable TriggersTable { get; }

		public UsersDbAccess(ILDConnection conn)
		{
			_conn = conn;
			UsersTable = new DbTable("Users", conn);
			AlertsTable = new DbTable("Alerts", conn);
			ScheduleTable = new DbTable("Schedules", conn);
			TriggersTable = new DbTable("Triggers", conn);
		}

		public Task<JsonResponse> AlertsTableDeleteAll() => AlertsTable.Delete();
		public Task<JsonResponse> ScheduleTableDeleteAll() => ScheduleTable.Delete();
		public Task<JsonResponse> TriggersTableDeleteAll() => TriggersTable.Delete();

		/// <summary>Creates every user under "Users" in one command; the meter answers with DbResults.</summary>
		public Task<JsonResponse> CreateUsers(JObject users) => UsersTable.DbTools.SendQuery("createUsers", users);

		/// <summary>Reads the ListUsers view; the rows come back under Results.ListUsers.</summary>
		public Task<JsonResponse> ListUsers() => new DbTable("ListUsers", _conn).Read();
	}
}
