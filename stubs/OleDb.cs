// Stand-in for the Jet OLE DB provider, which Mono's System.Data.OleDb does not implement and Linux
// does not have: only the members that the program calls, handing on to Mono.Data.Sqlite. The file
// named by the connection string's Data Source is an SQLite file; `?` parameters are bound in order.
// When that file does not exist yet, it is created and the schema script of the same name with the
// extension .sql from the program's folder is run on it, as a Jet install ships the .mdb with its tables.
using System;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal SqliteConnection Connection;

		public OleDbConnection(string ConnectionString)
		{
			Connection = new SqliteConnection(ConnectionString);
		}

		public ConnectionState State
		{
			get
			{
				return Connection.State;
			}
		}

		public void Open()
		{
			string DataSource = new SqliteConnectionStringBuilder(Connection.ConnectionString).DataSource;
			bool Created = !File.Exists(DataSource);

			Connection.Open();
			if(Created)
				new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,Path.GetFileNameWithoutExtension(DataSource)+".sql")),Connection).ExecuteNonQuery();
		}

		public OleDbTransaction BeginTransaction()
		{
			return new OleDbTransaction(Connection.BeginTransaction());
		}
	}

	public class OleDbTransaction
	{
		internal SqliteTransaction Transaction;

		internal OleDbTransaction(SqliteTransaction Transaction)
		{
			this.Transaction = Transaction;
		}

		public void Commit()
		{
			Transaction.Commit();
		}

		public void Rollback()
		{
			Transaction.Rollback();
		}
	}

	public class OleDbCommand
	{
		internal SqliteCommand Command = new SqliteCommand();
		public OleDbParameterCollection Parameters;
		OleDbTransaction CommandTransaction;

		public OleDbCommand()
		{
			Parameters = new OleDbParameterCollection(Command.Parameters);
		}

		public OleDbCommand(string CommandText,OleDbConnection Connection) : this()
		{
			this.CommandText = CommandText;
			this.Connection = Connection;
		}

		public OleDbConnection Connection
		{
			set
			{
				Command.Connection = value.Connection;
			}
		}

		public OleDbTransaction Transaction
		{
			get
			{
				return CommandTransaction;
			}
			set
			{
				CommandTransaction = value;
				Command.Transaction = value.Transaction;
			}
		}

		public string CommandText
		{
			set
			{
				Command.CommandText = value;
			}
		}

		public int ExecuteNonQuery()
		{
			return Command.ExecuteNonQuery();
		}
	}

	public class OleDbParameterCollection
	{
		SqliteParameterCollection Parameters;

		internal OleDbParameterCollection(SqliteParameterCollection Parameters)
		{
			this.Parameters = Parameters;
		}

		public void AddWithValue(string ParameterName,object Value)
		{
			// Unnamed, so that it binds to the next `?` of the command.
			SqliteParameter Parameter = new SqliteParameter();
			Parameter.Value = Value;
			Parameters.Add(Parameter);
		}

		public void Clear()
		{
			Parameters.Clear();
		}
	}

	public class OleDbDataAdapter
	{
		public OleDbCommand SelectCommand;

		public int Fill(DataTable Table)
		{
			return new SqliteDataAdapter(SelectCommand.Command).Fill(Table);
		}
	}
}
