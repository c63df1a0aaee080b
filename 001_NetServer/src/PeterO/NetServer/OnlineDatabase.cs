/*
 * Wraps one OLE DB connection with helpers that bind positional parameters and return rows as
 * dictionaries keyed by column name. Each OnlineClient creates its own instance, and every helper
 * disposes its command and reader before returning.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;

namespace PeterO.NetServer {
    internal class OnlineDatabase : IDisposable {
        private OleDbConnection database;
        private object syncRoot;
        public OnlineDatabase(string connectionString) {
            this.syncRoot = new object();
            this.database = new OleDbConnection(connectionString);
            // An open failure is logged and not rethrown, so the object still exists and later
            // commands fail instead.
            try {
this.database.Open();
            } catch(Exception ex) {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        public void Dispose() {
            this.database.Dispose();
        }

        /// <summary>
        /// OLE DB binds ? placeholders by position, so the "?" name is irrelevant and args must
        /// follow placeholder order. A null array adds no parameters.
        /// </summary>
        private static void AddParameters(OleDbCommand command, object[] args) {
            if(args == null)
                return;
            foreach(object arg in args) {
                command.Parameters.AddWithValue("?", arg);
            }
        }

        public bool QueryHasResults(string query, params object[] args) {
            using(OleDbCommand command = new OleDbCommand(query, this.database)) {
                AddParameters(command, args);
                using(OleDbDataReader reader = command.ExecuteReader()) {
                    // True when at least one row matches; no row is read.
                    return reader.HasRows;
                }
            }
        }

        public void ExecuteNonQuery(string query, params object[] args) {
            using(OleDbCommand cmd=new OleDbCommand(query,
                                              this.database)) {
                AddParameters(cmd, args);
                Console.WriteLine(cmd.CommandText);
                cmd.ExecuteNonQuery();
            }
        }

        public Dictionary<string, object> QueryGetResult(string query, params object[] args) {
            using(OleDbCommand command = new OleDbCommand(query, this.database)) {
                AddParameters(command, args);
                using(OleDbDataReader reader = command.ExecuteReader()) {
                    // Returns null when there is no row. Otherwise only the first row is copied,
                    // and each column becomes a key with its provider value; a database null
                    // appears as DBNull.
                    if(!reader.HasRows)
                        return null;
                    reader.Read();
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    for(int i = 0;i < reader.FieldCount;i++) {
                        string name=reader.GetName(i);
                        dictionary[name]=reader[i];
                    }
                    return dictionary;
                }
            }
        }

        public List<Dictionary<string, object>> QueryGetResults(string query, params object[] args) {
            using(OleDbCommand command = new OleDbCommand(query, this.database)) {
                AddParameters(command, args);
                List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
                using(OleDbDataReader reader = command.ExecuteReader()) {
                    // Copies every row the same way, so no match gives an empty list, never null.
                    while(reader.Read()) {
                        Dictionary<string, object> dictionary = new Dictionary<string, object>();
                        for(int i = 0;i < reader.FieldCount;i++) {
                            string name=reader.GetName(i);
                            dictionary[name]=reader[i];
                        }
                        list.Add(dictionary);
                    }
                }
                return list;
            }
        }
    }
}
