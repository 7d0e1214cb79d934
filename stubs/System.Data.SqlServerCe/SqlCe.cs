// Stand-in for SQL Server Compact 4.0 (System.Data.SqlServerCe): connection, command, reader,
// transaction and connection-string builder, handed on to SQLite. The .sdf file named by
// "Data Source" is an SQLite file here; SQLite without its encryption extension has no password,
// so the "Password" is kept in the connection string but not applied. Queries of SQL Server
// Compact's INFORMATION_SCHEMA views are answered from SQLite's catalogue.
using System.Collections;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection() { return new SqlCeConnection(); }
        public override DbCommand CreateCommand() { return new SqlCeCommand(); }
        public override DbParameter CreateParameter() { return new SQLiteParameter(); }
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() { return new SqlCeConnectionStringBuilder(); }
    }

    public class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get { return TryGetValue("Data Source", out object v) ? (string)v : string.Empty; }
            set { this["Data Source"] = value; }
        }

        public string Password
        {
            get { return TryGetValue("Password", out object v) ? (string)v : string.Empty; }
            set { this["Password"] = value; }
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString;

        public SqlCeConnection() : this(string.Empty) { }

        public SqlCeConnection(string connectionString)
        {
            Inner = new SQLiteConnection();
            Inner.StateChange += (sender, e) => OnStateChange(e);
            ConnectionString = connectionString;
        }

        internal SQLiteConnection Inner { get; }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                _connectionString = value ?? string.Empty;
                var ce = new SqlCeConnectionStringBuilder { ConnectionString = _connectionString };
                // Only Data Source is passed to SQLite; every other key stays in ConnectionString
                // without effect, whereas SQL Server Compact applies its own keywords such as Max
                // Database Size or Mode.
                Inner.ConnectionString = new SQLiteConnectionStringBuilder { DataSource = ce.DataSource }.ConnectionString;
            }
        }

        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return "4.0 (SQLite " + SQLiteConnection.SQLiteVersion + ")"; } }
        public override ConnectionState State { get { return Inner.State; } }
        protected override DbProviderFactory DbProviderFactory { get { return SqlCeProviderFactory.Instance; } }

        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Close() { Inner.Close(); }
        public override void Open() { Inner.Open(); }

        public new SqlCeTransaction BeginTransaction() { return (SqlCeTransaction)BeginDbTransaction(IsolationLevel.Unspecified); }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The requested isolation level is dropped and SQLite's default transaction is used,
            // while SQL Server Compact honours ReadCommitted, RepeatableRead and Serializable.
            return new SqlCeTransaction(this, Inner.BeginTransaction());
        }

        protected override DbCommand CreateDbCommand() { return new SqlCeCommand(string.Empty, this); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;

        internal SqlCeTransaction(SqlCeConnection connection, SQLiteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        internal SQLiteTransaction Inner { get; }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        protected override DbConnection DbConnection { get { return _connection; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeParameterCollection : DbParameterCollection
    {
        private readonly SQLiteParameterCollection _inner;

        internal SqlCeParameterCollection(SQLiteParameterCollection inner) { _inner = inner; }

        public DbParameter AddWithValue(string parameterName, object value) { return _inner.AddWithValue(parameterName, value ?? DBNull.Value); }

        public override int Count { get { return _inner.Count; } }
        public override object SyncRoot { get { return _inner.SyncRoot; } }
        public override int Add(object value) { return _inner.Add(value); }
        public override void AddRange(Array values) { _inner.AddRange(values); }
        public override void Clear() { _inner.Clear(); }
        public override bool Contains(object value) { return _inner.Contains(value); }
        public override bool Contains(string value) { return _inner.Contains(value); }
        public override void CopyTo(Array array, int index) { _inner.CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _inner.GetEnumerator(); }
        public override int IndexOf(object value) { return _inner.IndexOf(value); }
        public override int IndexOf(string parameterName) { return _inner.IndexOf(parameterName); }
        public override void Insert(int index, object value) { _inner.Insert(index, value); }
        public override void Remove(object value) { _inner.Remove(value); }
        public override void RemoveAt(int index) { _inner.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { _inner.RemoveAt(parameterName); }
        protected override DbParameter GetParameter(int index) { return _inner[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _inner[parameterName]; }
        protected override void SetParameter(int index, DbParameter value) { _inner[index] = (SQLiteParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _inner[parameterName] = (SQLiteParameter)value; }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        public SqlCeCommand() : this(string.Empty, null) { }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this(new SQLiteCommand())
        {
            CommandText = commandText;
            Connection = connection;
        }

        internal SqlCeCommand(SQLiteCommand inner)
        {
            Inner = inner;
            Parameters = new SqlCeParameterCollection(Inner.Parameters);
        }

        internal SQLiteCommand Inner { get; }

        public new SqlCeParameterCollection Parameters { get; }
        public new SqlCeConnection Connection { get { return _connection; } set { DbConnection = value; } }
        public new SqlCeTransaction Transaction { get { return _transaction; } set { DbTransaction = value; } }

        public override string CommandText { get { return Inner.CommandText; } set { Inner.CommandText = Translate(value); } }

        /// <summary>
        /// SQL Server Compact's catalogue views, which SQLite lacks, read from SQLite's own catalogue.
        /// </summary>
        private static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            // Names are replaced anywhere in the text, inside string literals too. The substitutes
            // have only TABLE_NAME and COLUMN_NAME, not columns such as TABLE_TYPE or DATA_TYPE of
            // the SQL Server Compact views, and they also list SQLite's own tables such as
            // sqlite_sequence.
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES",
                "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.COLUMNS",
                "(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table')",
                RegexOptions.IgnoreCase);
            return sql;
        }
        public override int CommandTimeout { get { return Inner.CommandTimeout; } set { Inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return Inner.CommandType; } set { Inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return Inner.UpdatedRowSource; } set { Inner.UpdatedRowSource = value; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlCeConnection)value;
                Inner.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection { get { return Parameters; } }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set
            {
                _transaction = (SqlCeTransaction)value;
                Inner.Transaction = _transaction == null ? null : _transaction.Inner;
            }
        }

        public override void Cancel() { Inner.Cancel(); }
        public override int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }

        /// <summary>Integer results come back as int, as SQL Server Compact returns COUNT(*).</summary>
        public override object ExecuteScalar()
        {
            object value = Inner.ExecuteScalar();
            // BIGINT values that fit are narrowed too, where SQL Server Compact returns long;
            // larger values stay long.
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            return value;
        }

        public override void Prepare() { Inner.Prepare(); }
        protected override DbParameter CreateDbParameter() { return Inner.CreateParameter(); }

        public new SqlCeDataReader ExecuteReader() { return new SqlCeDataReader(Inner.ExecuteReader()); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Inner.ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SQLiteDataReader _inner;

        internal SqlCeDataReader(SQLiteDataReader inner) { _inner = inner; }

        public override object this[int ordinal] { get { return _inner[ordinal]; } }
        public override object this[string name] { get { return _inner[name]; } }
        public override int Depth { get { return _inner.Depth; } }
        public override int FieldCount { get { return _inner.FieldCount; } }
        public override bool HasRows { get { return _inner.HasRows; } }
        public override bool IsClosed { get { return _inner.IsClosed; } }
        public override int RecordsAffected { get { return _inner.RecordsAffected; } }
        public override bool GetBoolean(int ordinal) { return _inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return _inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return _inner.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return _inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _inner.GetDouble(ordinal); }
        public override IEnumerator GetEnumerator() { return _inner.GetEnumerator(); }
        public override Type GetFieldType(int ordinal) { return _inner.GetFieldType(ordinal); }
        public override float GetFloat(int ordinal) { return _inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return _inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return _inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _inner.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return _inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return _inner.GetOrdinal(name); }
        public override DataTable GetSchemaTable() { return _inner.GetSchemaTable(); }
        public override string GetString(int ordinal) { return _inner.GetString(ordinal); }
        public override object GetValue(int ordinal) { return _inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return _inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return _inner.IsDBNull(ordinal); }
        public override bool NextResult() { return _inner.NextResult(); }
        public override bool Read() { return _inner.Read(); }
        public override void Close() { _inner.Close(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
