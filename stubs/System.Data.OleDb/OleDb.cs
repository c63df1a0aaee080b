// Stand-in for System.Data.OleDb and the Jet provider (Microsoft.Jet.Oledb.4.0), a Windows
// component that can't be had here. It holds only the members that 001_NetServer calls and
// hands the work to SQLite (Microsoft.Data.Sqlite) on the file that the connection string's
// "Data Source" names, so a Jet database is an SQLite file here. The SQL it is given stays as
// written; what Jet reads otherwise than SQLite is carried over before it runs.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb {
    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder {
    }

    public sealed class OleDbConnection : IDisposable {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString) {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            this.Connection = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = (string)builder["Data Source"]
            }.ToString());
        }

        public void Open() {
            try {
                this.Connection.Open();
            } catch (SqliteException ex) {
                throw new OleDbException(ex);
            }
        }

        public void Dispose() {
            this.Connection.Dispose();
        }
    }

    public sealed class OleDbParameterCollection {
        internal readonly List<object> Values = new List<object>();

        // Jet binds parameters by position; the name is not used.
        public void AddWithValue(string parameterName, object value) {
            this.Values.Add(value);
        }
    }

    public sealed class OleDbCommand : IDisposable {
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection) {
            this.CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery() {
            using (SqliteCommand command = this.CreateCommand()) {
                try {
                    return command.ExecuteNonQuery();
                } catch (SqliteException ex) {
                    throw new OleDbException(ex);
                }
            }
        }

        public OleDbDataReader ExecuteReader() {
            SqliteCommand command = this.CreateCommand();
            try {
                return new OleDbDataReader(command, command.ExecuteReader());
            } catch (SqliteException ex) {
                command.Dispose();
                throw new OleDbException(ex);
            }
        }

        public void Dispose() {
        }

        private SqliteCommand CreateCommand() {
            // Jet's "DELETE * FROM" is SQLite's "DELETE FROM"; a "counter" column is numbered
            // on insert, as an INTEGER primary key is; "?" markers are filled in order.
            string sql = Regex.Replace(this.CommandText, @"^(\s*DELETE)\s+\*", "$1",
                RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(\w\s+)counter\b", "$1INTEGER", RegexOptions.IgnoreCase);
            int index = 0;
            sql = Regex.Replace(sql, @"\?", match => "@p" + index++);
            SqliteCommand command = this.connection.Connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < this.Parameters.Values.Count; i++) {
                command.Parameters.AddWithValue("@p" + i, this.Parameters.Values[i]);
            }
            return command;
        }
    }

    public sealed class OleDbDataReader : IDisposable {
        private readonly SqliteCommand command;
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader) {
            this.command = command;
            this.reader = reader;
        }

        public bool HasRows => this.reader.HasRows;

        public int FieldCount => this.reader.FieldCount;

        // Jet has no 64-bit integer: integers read back as Int32.
        public object this[int ordinal] {
            get {
                object value = this.reader.GetValue(ordinal);
                return value is long ? Convert.ToInt32(value) : value;
            }
        }

        public bool Read() {
            return this.reader.Read();
        }

        public string GetName(int ordinal) {
            return this.reader.GetName(ordinal);
        }

        public void Dispose() {
            this.reader.Dispose();
            this.command.Dispose();
        }
    }

    public sealed class OleDbError {
        internal OleDbError(SqliteException ex) {
            this.Message = ex.Message;
            this.NativeError = ex.SqliteErrorCode;
            this.Source = ex.Source;
            this.SQLState = ex.SqlState;
        }

        public string Message { get; }

        public int NativeError { get; }

        public string Source { get; }

        public string SQLState { get; }
    }

    public sealed class OleDbException : DbException {
        internal OleDbException(SqliteException ex) : base(ex.Message, ex) {
            this.Errors = new[] { new OleDbError(ex) };
        }

        public IReadOnlyList<OleDbError> Errors { get; }
    }
}
