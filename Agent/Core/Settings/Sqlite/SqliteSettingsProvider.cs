/*
 * Stores settings as rows of one SQLite table keyed by owner and setting name. The file is named
 * after the agent unless a path is given. Initialize must run first; it creates the file and the
 * table. A read that finds no row stores the default and returns it. A write replaces a row's
 * value or adds the row, in one transaction.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Sqlite;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace Agent.Core.Settings.Sqlite
{
    /// <summary>
    /// Settings kept in the table Setting, one row per owner and setting name. A setting read for
    /// the first time is stored with the default it was read with, so it can be listed and
    /// updated afterwards.
    /// </summary>
    public class SqliteSettingsProvider : SqliteRepository, ISettingsProvider
    {
        /// <summary>
        /// A dbFileName given here is used as it is; otherwise GetDbFileName builds the path from
        /// the agent identity.
        /// </summary>
        public SqliteSettingsProvider(IAgentIdentity agentIdentity, ILogWriter applicationLog, string dbFileName = null)
            : base(dbFileName ?? GetDbFileName(agentIdentity), applicationLog)
        {
        }

        private static string GetDbFileName(IAgentIdentity agentIdentity)
        {
            return Path.Combine(agentIdentity.PathToAgentDataDirectory, "agent_" + agentIdentity.ID + ".settings");
        }

        /// <summary>
        /// Names this provider in the message thrown when a method runs before Initialize.
        /// </summary>
        protected override string ClassName
        {
            get { return "Core.Settings.Sqlite.SqliteSettingsProvider"; }
        }

        public void Initialize()
        {
            InitializeBase();
            VerifyTable("Setting",
                "CREATE TABLE Setting (" +
                "Owner TEXT NOT NULL, " +
                "AppSetting TEXT NOT NULL, " +
                "Value TEXT NULL, " +
                "PRIMARY KEY (Owner, AppSetting))");
        }

        private static SQLiteCommand BuildSettingCommand(string sql, string owner, string settingName)
        {
            // Owner and name travel as parameters, so their text never becomes part of the SQL.
            // Callers add @Value themselves.
            var dbCommand = new SQLiteCommand(sql);
            dbCommand.Parameters.Add("@Owner", DbType.String).Value = owner;
            dbCommand.Parameters.Add("@AppSetting", DbType.String).Value = settingName;
            return dbCommand;
        }

        private static string GetValueRowHandler(SQLiteDataReader dataReader)
        {
            // A stored NULL maps to null, so GetSetting returns null for such a row rather than
            // the default.
            return dataReader.IsDBNull(0) ? null : dataReader[0].ToString();
        }

        public string GetSetting(string owner, string settingName, string defaultValue)
        {
            var values = ExecuteQuery(
                BuildSettingCommand("SELECT Value FROM Setting WHERE Owner = @Owner AND AppSetting = @AppSetting;", owner, settingName),
                GetValueRowHandler);
            if (values.Count > 0)
            {
                return values[0];
            }

            // OR IGNORE keeps a row that another caller inserted since the SELECT, instead of
            // failing on the primary key. This call still returns its own defaultValue.
            var dbCommand = BuildSettingCommand(
                "INSERT OR IGNORE INTO Setting (Owner, AppSetting, Value) VALUES (@Owner, @AppSetting, @Value);", owner, settingName);
            dbCommand.Parameters.Add("@Value", DbType.String).Value = defaultValue;
            ExecuteNonQuery(dbCommand);
            return defaultValue;
        }

        public void UpsertSetting(string owner, string settingName, string value)
        {
            // Both statements run as one command in one transaction. changes() is 0 when the
            // UPDATE matched no row, and only then does the INSERT add one.
            var dbCommand = BuildSettingCommand(
                "UPDATE Setting SET Value = @Value WHERE Owner = @Owner AND AppSetting = @AppSetting;" +
                " INSERT INTO Setting (Owner, AppSetting, Value) SELECT @Owner, @AppSetting, @Value WHERE changes() == 0;",
                owner, settingName);
            dbCommand.Parameters.Add("@Value", DbType.String).Value = value;
            ExecuteNonQuery(dbCommand);
        }

        /// <summary>
        /// Stores the setting as UpsertSetting does, so one not read yet is kept as well.
        /// </summary>
        public void UpdateSetting(string owner, string settingName, string value)
        {
            UpsertSetting(owner, settingName, value);
        }

        public void DeleteSetting(string owner, string settingName)
        {
            // After a delete, the next GetSetting for that owner and name stores its default
            // again.
            ExecuteNonQuery(BuildSettingCommand("DELETE FROM Setting WHERE Owner = @Owner AND AppSetting = @AppSetting;", owner, settingName));
        }

        /// <summary>
        /// Serialized describes each setting as SettingsDefaults knows it, else as a plain string.
        /// </summary>
        public Setting[] GetAllSettings()
        {
            var dbCommand = new SQLiteCommand("SELECT Owner, AppSetting, Value FROM Setting;");
            // Owner and AppSetting are NOT NULL, so GetString can read them directly. The
            // description SettingsDefaults holds for the pair is used when there is one; otherwise
            // the standard default's is used.
            return ExecuteQuery(dbCommand, dataReader => new Setting
            {
                Owner = dataReader.GetString(0),
                AppSetting = dataReader.GetString(1),
                Value = dataReader.IsDBNull(2) ? null : dataReader[2].ToString(),
                Serialized = (SettingsDefaults.GetSerializedSettings(dataReader.GetString(0), dataReader.GetString(1))
                    ?? SettingsDefaults.GetStandardDefault()).GetJSON()
            }).ToArray();
        }
    }
}
