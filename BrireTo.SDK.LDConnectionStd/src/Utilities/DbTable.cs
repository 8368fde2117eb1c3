using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	public class DbTable
	{
		public DbTools DbTools { get; set; }
		private string _name;

		public DbTable(string name, ILDConnection conn)
		{
			_name = name;
			DbTools = new DbTools(conn);
		}

		/// <summary>
		/// Inserts the specified record into the table
		/// </summary>
		/// <param name="data"></param>
		/// <returns>The server's response.</returns>
		public Task<JsonResponse> Add(JObject data)
		{
			// The qid is the operation letter followed by the table name: c, r, u or d for create,
			// read, update and delete.
			JObject body = new JObject()
			{
				["qid"] = "c" + _name,
				["args"] = data
			};

			return DbTools.UserDbQuery(body);
		}

		/// <summary>
		/// Adds a collection of items to a table.
		/// </summary>
		/// <param name="items">Items to be added to the table.</param>
		/// <returns>The server's response.</returns>
		public Task<JsonResponse> BulkAdd(JArray items)
		{
			// Each item becomes its own create query, and all of them are sent in a single bulk
			// request under "items". An empty array sends an empty list.
			JObject body = new JObject();
			JArray array = new JArray();
			foreach (var item in items)
			{
				JObject arrayItem = new JObject()
				{
					["qid"] = "c" + _name,
					["args"] = item
				};

				array.Add(arrayItem);
			}
			body["items"] = array;

			return DbTools.UserDbQueryBulk(body);
		}

		/// <summary>
		/// Performs a SELECT on this table using the specified where clause.
		/// </summary>
		/// <param name="where">Clause that selects the records to read.</param>
		/// <returns>The server's response.</returns>
		public Task<JsonResponse> Read(string where = null)
		{
			JObject body = new JObject()
			{
				["qid"] = "r" + _name
			};

			// Without a where clause, the query targets the whole table.
			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}

		/// <summary>
		/// Updates the records in this table that match the search criteria
		/// with the specified values.
		/// </summary>
		/// <param name="where">Criteria used to select the records to update.</param>
		/// <param name="data">Values that will be used to update the records.</param>
		/// <returns>The server's response.</returns>
		public Task<JsonResponse> Update(JObject data, string where = null)
		{
			JObject body = new JObject()
			{
				["qid"] = "u" + _name,
				["args"] = data
			};

			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}

		/// <summary>
		/// Deletes the rows from this table that match the critera
		/// in the WHERE clause.
		/// </summary>
		/// <param name="where">SQLite WHERE clause</param>
		/// <returns>The server's response.</returns>
		public Task<JsonResponse> Delete(string where = null)
		{
			JObject body = new JObject()
			{
				["qid"] = "d" + _name,
			};

			// With a null or empty where, no filter is sent, so the delete applies to the entire
			// table.
			if (!string.IsNullOrEmpty(where))
			{
				body["where"] = where;
			}

			return DbTools.UserDbQuery(body);
		}
	}
}
