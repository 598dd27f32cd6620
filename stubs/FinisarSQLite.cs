// Stand-in for Finisar.SQLite, the ADO.NET SQLite library the program was written against, which
// no registry serves. It keeps only the members DataStore calls and hands the work on to
// Mono.Data.Sqlite, with DataStore's connection string and SQL as they are.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Finisar.SQLite
{
	/// <summary>
	/// Each class wraps one Mono.Data.Sqlite object and passes every call straight through to it. A
	/// connection makes commands and transactions around the inner ones, and each command wraps its
	/// inner parameter list once, when it is built. Parameters are found by name, and each lookup
	/// returns a new wrapper over the same inner parameter.
	/// </summary>
	public class SQLiteConnection
	{
		internal SqliteConnection inner;

		public SQLiteConnection(string connectionString)
		{
			inner = new SqliteConnection(connectionString);
		}

		public void Open()
		{
			inner.Open();
		}

		public SQLiteCommand CreateCommand()
		{
			return new SQLiteCommand(inner.CreateCommand());
		}

		public SQLiteTransaction BeginTransaction()
		{
			return new SQLiteTransaction(inner.BeginTransaction());
		}
	}

	public class SQLiteTransaction : IDisposable
	{
		private SqliteTransaction inner;

		internal SQLiteTransaction(SqliteTransaction inner)
		{
			this.inner = inner;
		}

		public void Commit()
		{
			inner.Commit();
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}

	public class SQLiteParameter
	{
		internal SqliteParameter inner;

		internal SQLiteParameter(SqliteParameter inner)
		{
			this.inner = inner;
		}

		public object Value
		{
			get { return inner.Value; }
			set { inner.Value = value; }
		}
	}

	/// <summary>
	/// Parameters are bound by name: adding a name that is already there gives that parameter
	/// its new value, so a command run in a loop binds the value added last.
	/// </summary>
	public class SQLiteParameterCollection
	{
		private SqliteParameterCollection inner;

		internal SQLiteParameterCollection(SqliteParameterCollection inner)
		{
			this.inner = inner;
		}

		public SQLiteParameter Add(string name, object value)
		{
			SQLiteParameter p = get(name);
			p.Value = value;
			return p;
		}

		public SQLiteParameter Add(string name, DbType type)
		{
			SQLiteParameter p = get(name);
			p.inner.DbType = type;
			return p;
		}

		public void Clear()
		{
			inner.Clear();
		}

		private SQLiteParameter get(string name)
		{
			int i = inner.IndexOf(name);
			if (i < 0)
				i = inner.Add(new SqliteParameter(name));
			return new SQLiteParameter(inner[i]);
		}
	}

	public class SQLiteCommand : IDbCommand
	{
		private SqliteCommand inner;
		private SQLiteParameterCollection parameters;

		internal SQLiteCommand(SqliteCommand inner)
		{
			this.inner = inner;
			parameters = new SQLiteParameterCollection(inner.Parameters);
		}

		public string CommandText
		{
			get { return inner.CommandText; }
			set { inner.CommandText = value; }
		}

		public SQLiteParameterCollection Parameters
		{
			get { return parameters; }
		}

		public int ExecuteNonQuery()
		{
			return inner.ExecuteNonQuery();
		}

		public IDataReader ExecuteReader()
		{
			return inner.ExecuteReader();
		}

		public object ExecuteScalar()
		{
			return inner.ExecuteScalar();
		}

		public void Dispose()
		{
			inner.Dispose();
		}

		IDataParameterCollection IDbCommand.Parameters { get { return inner.Parameters; } }
		IDbConnection IDbCommand.Connection { get { return inner.Connection; } set { inner.Connection = (SqliteConnection) value; } }
		IDbTransaction IDbCommand.Transaction { get { return inner.Transaction; } set { inner.Transaction = (SqliteTransaction) value; } }
		int IDbCommand.CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
		CommandType IDbCommand.CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
		UpdateRowSource IDbCommand.UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
		void IDbCommand.Cancel() { inner.Cancel(); }
		IDbDataParameter IDbCommand.CreateParameter() { return inner.CreateParameter(); }
		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
		void IDbCommand.Prepare() { inner.Prepare(); }
	}
}
