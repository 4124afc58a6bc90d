using Agent.Core.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Agent.Sqlite
{
    /// <summary>
    /// Base of the SQLite repositories. It knows one database file and hands out a new, unopened
    /// connection for every call, so repositories on the same file never share one.
    /// </summary>
    public abstract class SqliteRepository
    {
        private readonly string _dbFilePath;
        private bool _initialized;

        protected SqliteRepository(string dbFilePath, ILogWriter applicationLog)
        {
            _dbFilePath = dbFilePath;
            ApplicationLog = applicationLog;
        }

        protected abstract string ClassName { get; }

        protected ILogWriter ApplicationLog { get; }

        /// <summary>
        /// Repositories that keep no version of their own have one schema, version 1.
        /// </summary>
        public virtual int GetVersion()
        {
            return 1;
        }

        public string DatabasePath()
        {
            return _dbFilePath;
        }

        /// <summary>
        /// Creates the database file when it is missing; the other members throw until this ran.
        /// </summary>
        protected void InitializeBase()
        {
            if (!File.Exists(_dbFilePath))
            {
                SQLiteConnection.CreateFile(_dbFilePath);
            }

            _initialized = true;
        }

        protected void CheckInitialized()
        {
            if (!_initialized)
            {
                throw new InvalidOperationException(ClassName + ": not initialized.");
            }
        }

        /// <summary>
        /// Foreign keys are switched on as the connection opens (the provider ignores the
        /// connection string keyword), so the ON DELETE CASCADE clauses of the tables take effect.
        /// </summary>
        protected SQLiteConnection GetConnection()
        {
            var connection = new SQLiteConnection("Data Source=" + _dbFilePath);
            connection.StateChange += (sender, e) =>
            {
                if (e.CurrentState == ConnectionState.Open)
                {
                    using (var pragma = new SQLiteCommand("PRAGMA foreign_keys = ON;", connection))
                    {
                        pragma.ExecuteNonQuery();
                    }
                }
            };
            return connection;
        }

        /// <summary>
        /// Runs the query on its own connection and maps every row with rowHandler.
        /// </summary>
        public List<T> ExecuteQuery<T>(SQLiteCommand command, Func<SQLiteDataReader, T> rowHandler)
        {
            CheckInitialized();
            var rows = new List<T>();
            using (var db = GetConnection())
            {
                db.Open();
                command.Connection = db;
                using (var dataReader = command.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        rows.Add(rowHandler(dataReader));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Runs command, then each command of cmdList in order, all in one transaction; either may
        /// be null.
        /// </summary>
        public void ExecuteNonQuery(SQLiteCommand command, List<SQLiteCommand> cmdList = null)
        {
            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var transaction = db.BeginTransaction())
                {
                    var commands = new List<SQLiteCommand>();
                    if (command != null)
                    {
                        commands.Add(command);
                    }

                    if (cmdList != null)
                    {
                        commands.AddRange(cmdList);
                    }

                    foreach (var cmd in commands)
                    {
                        cmd.Connection = db;
                        cmd.Transaction = transaction;
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// True when a table, index, view or trigger of that name exists in the file.
        /// </summary>
        protected bool DatabaseObjectExists(string name)
        {
            var command = new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name = @Name;");
            command.Parameters.Add("@Name", DbType.String).Value = name;
            return ExecuteQuery(command, dataReader => Convert.ToInt64(dataReader[0]))[0] > 0;
        }

        protected void VerifyTable(string tableName, string createSql)
        {
            if (!DatabaseObjectExists(tableName))
            {
                ExecuteNonQuery(new SQLiteCommand(createSql));
            }
        }

        protected void VerifyIndex(string indexName, string createSql)
        {
            if (!DatabaseObjectExists(indexName))
            {
                ExecuteNonQuery(new SQLiteCommand(createSql));
            }
        }

        /// <summary>
        /// Runs alterSql when the table has no column of that name.
        /// </summary>
        protected void VerifyColumn(string tableName, string columnName, string alterSql)
        {
            var command = new SQLiteCommand("SELECT COUNT(*) FROM pragma_table_info(@Table) WHERE name = @Column;");
            command.Parameters.Add("@Table", DbType.String).Value = tableName;
            command.Parameters.Add("@Column", DbType.String).Value = columnName;
            if (ExecuteQuery(command, dataReader => Convert.ToInt64(dataReader[0]))[0] == 0)
            {
                ExecuteNonQuery(new SQLiteCommand(alterSql));
            }
        }
    }
}
