using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NUtility;

namespace LandaRia
{
    /// <summary>
    /// Brings the database up to the schema that ships in NUtility (Schema.sql). The database
    /// records its schema version in SQLite's user_version.
    /// </summary>
    public static class UpdateManager
    {
        public const int SchemaVersion = 1;

        /// <summary>
        /// Updates the database when its recorded version is older than SchemaVersion.
        /// interactive: the outcome is shown in a message box.
        /// </summary>
        public static void CheckForRequiredUpgrade(bool interactive)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            int version;
            try
            {
                version = Convert.ToInt32(db.CreateCommand(connection, "pragma user_version").ExecuteScalar());
            }
            finally
            {
                db.FreeConnection(connection);
            }
            string message = "The database is up to date (version " + version + ")";
            if (version < SchemaVersion)
            {
                DoDatabaseUpdates();
                message = "The database was updated from version " + version + " to " + SchemaVersion;
            }
            Logger.Info(message);
            if (interactive)
                MessageBox.Show(message, "Database");
        }

        /// <summary>
        /// Adds the schema's missing tables and columns, keeping the data, and records
        /// SchemaVersion. A NOT NULL column without a default is added without NOT NULL, since the
        /// rows already there have no value for it.
        /// </summary>
        public static void DoDatabaseUpdates()
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                string schema = DatabaseHelper.GetSchema();
                db.CreateCommand(connection, schema).ExecuteNonQuery();
                foreach (Match table in Regex.Matches(schema, @"create table if not exists (\w+) \((.*)\);"))
                {
                    string tableName = table.Groups[1].Value;
                    List<string> columns = new List<string>();
                    DbDataReader reader = db.CreateCommand(connection, "pragma table_info(" + tableName + ")").ExecuteReader();
                    while (reader.Read())
                        columns.Add(reader["name"].ToString().ToLower());
                    reader.Close();
                    foreach (string column in table.Groups[2].Value.Split(','))
                    {
                        string definition = column.Trim();
                        if (columns.Contains(definition.Split(' ')[0].ToLower()))
                            continue;
                        if (!definition.Contains(" default "))
                            definition = definition.Replace(" not null", "");
                        Logger.Info("Adding column " + tableName + "." + definition);
                        db.CreateCommand(connection, "alter table " + tableName + " add column " + definition).ExecuteNonQuery();
                    }
                }
                db.CreateCommand(connection, "pragma user_version = " + SchemaVersion).ExecuteNonQuery();
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }
    }
}
