using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace NUtility
{
    /// <summary>
    /// The SQLite database in the data directory, created from the shipped schema when absent.
    /// </summary>
    public class DatabaseHelper
    {
        public const string DatabaseFileName = "npvr.db";

        private static DatabaseHelper instance = new DatabaseHelper();
        private bool checkedSchema = false;

        public static DatabaseHelper GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Returns an open connection.
        /// </summary>
        public DbConnection GetConnection()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), DatabaseFileName));
            connection.Open();
            lock (this)
            {
                if (!checkedSchema)
                {
                    CreateCommand(connection, GetSchema()).ExecuteNonQuery();
                    checkedSchema = true;
                }
            }
            return connection;
        }

        public void FreeConnection(DbConnection connection)
        {
            connection.Close();
        }

        /// <summary>
        /// The values, if any, fill the SQL's "?" in order; times are stored as they are given.
        /// </summary>
        public DbCommand CreateCommand(DbConnection connection, string sql, params object[] values)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (object value in values)
            {
                DbParameter parameter = GetDatabaseParameter("@value", value is DateTime ? DbType.DateTime : value is int ? DbType.Int32 : DbType.String);
                parameter.Value = value is DateTime ? DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified) : value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// A positional parameter for a "?" in the SQL; the name is for the reader of the code.
        /// </summary>
        public DbParameter GetDatabaseParameter(string name, DbType type)
        {
            SqliteParameter parameter = new SqliteParameter();
            parameter.DbType = type;
            return parameter;
        }

        /// <summary>
        /// The shipped schema: every table, "create table if not exists".
        /// </summary>
        public static string GetSchema()
        {
            using (Stream s = typeof(DatabaseHelper).Assembly.GetManifestResourceStream("NUtility.Schema.sql"))
            using (StreamReader reader = new StreamReader(s))
                return reader.ReadToEnd();
        }
    }
}
