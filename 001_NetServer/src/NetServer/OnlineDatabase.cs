/*
 * Wraps one OleDb connection for each client. Its helpers build a command with positional ?
 * parameters, run it, and return a flag, nothing, one row or all rows as dictionaries keyed by
 * column name. A failed Open is only logged, and later commands then run against a closed
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
namespace NetServer
{
	class OnlineDatabase : IDisposable
	{
		OleDbConnection database;
		object syncRoot;
		public OnlineDatabase(string connectionString)
		{
			syncRoot = new object();
			
			database = new OleDbConnection(connectionString);
			try
			{
				database.Open();
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
			}
		}
		public void Dispose()
		{
			database.Dispose();
		}
		/// <summary>
		/// OleDb binds parameters by position, so args must follow the order of the ? marks; every
		/// parameter gets the name "?". A null array adds nothing.
		/// </summary>
		static void AddParameters(OleDbCommand cmd, object[] args)
		{
			if(args == null)
				return;
			foreach(object arg in args)
			{
				cmd.Parameters.AddWithValue("?", arg);
			}
		}
		/// <summary>
		/// True when the reader has at least one row; the reader is disposed before the method
		/// returns.
		/// </summary>
		public bool QueryHasResults(string query, params object[] args)
		{
			OleDbCommand cmd = new OleDbCommand(query, database);
			AddParameters(cmd, args);
			using(OleDbDataReader reader = cmd.ExecuteReader())
			{
				return (reader.HasRows);
			}
		}
		public void ExecuteNonQuery(string query, params object[] args)
		{
			OleDbCommand cmd = new OleDbCommand(query, database);
			AddParameters(cmd, args);
			// Logs the command text with its ? marks, not the bound values.
			Console.WriteLine(cmd.CommandText);
			cmd.ExecuteNonQuery();
		}
		/// <summary>
		/// Returns the first row only, or null when there is none; SQL NULL columns hold
		/// DBNull.Value.
		/// </summary>
		public Dictionary<string, object> QueryGetResult(string query, params object[] args)
		{
			OleDbCommand cmd = new OleDbCommand(query, database);
			AddParameters(cmd, args);
			using(OleDbDataReader reader = cmd.ExecuteReader())
			{
				if(!reader.HasRows)
				{
					return null;
				}
				reader.Read();
				Dictionary<string, object> result = new Dictionary<string, object>();
				for(int i = 0; i < reader.FieldCount; ++i)
				{
					string name = reader.GetName(i);
					result[name] = reader[i];
				}
				return result;
			}
		}
		/// <summary>
		/// Returns an empty list rather than null when no row matches.
		/// </summary>
		public List<Dictionary<string, object>> QueryGetResults(string query, params object[] args)
		{
			OleDbCommand cmd = new OleDbCommand(query, database);
			AddParameters(cmd, args);
			List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
			using(OleDbDataReader reader = cmd.ExecuteReader())
			{
				while(reader.Read())
				{
					Dictionary<string, object> result = new Dictionary<string, object>();
					for(int i = 0; i < reader.FieldCount; ++i)
					{
						string name = reader.GetName(i);
						result[name] = reader[i];
					}
					results.Add(result);
				}
			}
			return results;
		}
	}
}
