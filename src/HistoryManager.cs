/*
 * Keeps a log of service calls in a SQLite file, one row per call, holding doctor and patient
 * codes, the operation name and the request and response text. The constructor makes sure the
 * table and its index exist. Write, Delete, Find and Vacuum then each open their own connection
 * and dispose it when done, so no connection is shared between calls. All times are local time
 * from DateTime.Now, and Find and Delete compare against the same clock.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Data;

namespace CalreMex
{
	/// <summary>
	/// One row of the history table as Find returns it, with one property per column.
	/// </summary>
	public class HistoryEntry
	{

		#region Costruttori
		public HistoryEntry()
		{
		}
		#endregion

		#region Properties
		private DateTime _dateIns;
		public DateTime DateIns
		{
			get
			{
				return _dateIns;
			}
			set
			{
				_dateIns = value;
			}
		}

		private string _cfMedico;
		public string CfMedico
		{
			get
			{
				return _cfMedico;
			}
			set
			{
				_cfMedico = value;
			}
		}

		private string _cfPaziente;
		public string CfPaziente
		{
			get
			{
				return _cfPaziente;
			}
			set
			{
				_cfPaziente = value;
			}
		}

		private string _operazione;
		public string Operazione
		{
			get
			{
				return _operazione;
			}
			set
			{
				_operazione = value;
			}
		}

		private string _request;
		public string Request
		{
			get
			{
				return _request;
			}
			set
			{
				_request = value;
			}
		}

		private string _response;
		public string Response
		{
			get
			{
				return _response;
			}
			set
			{
				_response = value;
			}
		}

		#endregion

	}    //	end of HistoryEntry

	public class HistoryManager
	{

		#region Metodi
		/// <summary>
		/// Checks sqlite_master and creates the table first, then the index. The index step must
		/// come second because the index is built on the table.
		/// </summary>
		private void CheckTables()
		{
			using (DbConnection conn = this.CreateConnection())
			{
				string query;
				//	check esistenza tabella
				query = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='history'";
				using (DbCommand comm = conn.CreateCommand())
				{
					comm.CommandText = query;
					int nCount = Convert.ToInt32(comm.ExecuteScalar());
					if (nCount == 0)
					{
						comm.CommandText = "create table history (\n" +
						"date_ins datetime not null,\n" +
						"cfmedico varchar(16),\n" +
						"cfpaziente varchar(16),\n" +
						"operazione varchar(50),\n" +
						"request text,\n" +
						"response text)";
						comm.ExecuteNonQuery();
					}
				}
				//	check esistenza indice
				query = "SELECT COUNT(*) FROM sqlite_master WHERE type='index' AND name='history_idx_0'";
				using (DbCommand comm = conn.CreateCommand())
				{
					comm.CommandText = query;
					int nCount = Convert.ToInt32(comm.ExecuteScalar());
					if (nCount == 0)
					{
						// The index on cfmedico followed by date_ins matches the filter Find uses.
						comm.CommandText = "create index history_idx_0 on history (\n" +
						"cfmedico,\n" +
						"date_ins)";
						comm.ExecuteNonQuery();
					}
				}
			}
		}
		#endregion

		#region Costruttori
		/// <summary>
		/// The file name goes into the connection string. CheckTables runs here, so every later
		/// call can assume the table exists.
		/// </summary>
		public HistoryManager(string filename)
		{
			_db = filename;
			CheckTables();
		}
		#endregion

		#region Properties
		private string _db;
		private string Db
		{
			get
			{
				return _db;
			}
		}
		#endregion

		#region Metodi
		public void Write(string cfMedico, string cfPaziente, string servizio, string request, string response)
		{
			using (DbConnection conn = this.CreateConnection())
			{
				string query = "insert into history (date_ins, cfmedico, cfpaziente, operazione, request, response)\n" +
				"values (@date_ins, @cfmedico, @cfpaziente, @operazione, @request, @response)";
				using (DbCommand comm = conn.CreateCommand())
				{
					comm.CommandText = query;
					comm.Parameters.Add(this.CreateParameter(comm, "@date_ins", DbType.DateTime));
					// The insert time is taken here rather than passed in, so rows are ordered by
					// when they were written.
					comm.Parameters["@date_ins"].Value = DateTime.Now;
					comm.Parameters.Add(this.CreateParameter(comm, "@cfmedico", DbType.String));
					comm.Parameters["@cfmedico"].Value = cfMedico;
					comm.Parameters.Add(this.CreateParameter(comm, "@cfpaziente", DbType.String));
					comm.Parameters["@cfpaziente"].Value = cfPaziente;
					comm.Parameters.Add(this.CreateParameter(comm, "@operazione", DbType.String));
					comm.Parameters["@operazione"].Value = servizio;
					comm.Parameters.Add(this.CreateParameter(comm, "@request", DbType.String));
					comm.Parameters["@request"].Value = request;
					comm.Parameters.Add(this.CreateParameter(comm, "@response", DbType.String));
					comm.Parameters["@response"].Value = response;
					comm.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// The factory is looked up by its invariant name, which must be registered for the
		/// process. The returned connection is already open and belongs to the caller, who disposes
		/// it.
		/// </summary>
		private DbConnection CreateConnection()
		{
			DbProviderFactory factory = DbProviderFactories.GetFactory("System.Data.SQLite");
			string strConn = "Data Source=" + this._db + ";Version=3;";
			DbConnection conn = factory.CreateConnection();
			conn.ConnectionString = strConn;
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Sets only the type and name; each caller assigns the value afterwards.
		/// </summary>
		private DbParameter CreateParameter(DbCommand Command, string Name, DbType Type)
		{
			DbParameter par = Command.CreateParameter();
			par.DbType = Type;
			par.ParameterName = Name;
			return par;
		}

		public void Delete(string servizio, int days)
		{
			using (DbConnection conn = this.CreateConnection())
			{
				string query = "delete from history " +
				" where date_ins < @mydate";
				using (DbCommand comm = conn.CreateCommand())
				{
					comm.CommandText = query;
					comm.Parameters.Add(this.CreateParameter(comm, "@mydate", DbType.DateTime));
					// The cutoff is now minus days. With days = 30, every row of every operation
					// written more than 30 days before the call is removed; a negative value moves
					// the cutoff into the future and removes everything.
					comm.Parameters["@mydate"].Value = DateTime.Now.AddDays(days * -1);
					comm.ExecuteNonQuery();
				}
			}
		}

		public void Vacuum()
		{
			try 
			{	// ho trovato una segnalazione "librerie di accesso database saturo" durante un VACUUM
				//		quindi faccio il tutto in try, meglio aver perso un megabytes di database 
				//		che un utente in piedi disperato perchè non può lavorare
				//		vedi task: 519838

				using (DbConnection conn = this.CreateConnection())
				{
					using (DbCommand comm = conn.CreateCommand())
					{
						string szVacuum = "vacuum";
						comm.CommandType = System.Data.CommandType.Text;
						comm.CommandText = szVacuum;
						comm.Prepare();
						comm.ExecuteNonQuery();
					}
				}
			}
			catch (Exception ex)
			{
			}
				
		}

		/// <summary>
		/// Any failure is swallowed. The list then holds the rows read before the failure, or none
		/// if it happened earlier.
		/// </summary>
		public List<HistoryEntry> Find(string cfMedico, DateTime dataDa, DateTime dataA, string tipo)
		{
			List<HistoryEntry> elenco = new List<HistoryEntry>();
			try 
			{

				using (DbConnection conn = this.CreateConnection())
				{
					string query = "select * from history " +
					" where cfmedico = @cfmedico and date_ins between @datada and @dataa\n";
					if (!string.IsNullOrEmpty(tipo))
					{
						// The newline ending the base query keeps this clause separated from it.
						query += "and operazione = @operazione";
					}
					using (DbCommand comm = conn.CreateCommand())
					{
						comm.CommandText = query;
						comm.Parameters.Add(this.CreateParameter(comm, "@cfmedico", DbType.String));
						comm.Parameters["@cfmedico"].Value = cfMedico;
						comm.Parameters.Add(this.CreateParameter(comm, "@datada", DbType.DateTime));
						comm.Parameters["@datada"].Value = dataDa.Date;
						comm.Parameters.Add(this.CreateParameter(comm, "@dataa", DbType.DateTime));
						// The range runs from the start of the dataDa day to 23:59:59 of the dataA
						// day. With both set to the same day at 15:30, the whole of that day is
						// matched.
						comm.Parameters["@dataa"].Value = dataA.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
						if (!string.IsNullOrEmpty(tipo))
						{
							comm.Parameters.Add(this.CreateParameter(comm, "@operazione", DbType.String));
							comm.Parameters["@operazione"].Value = tipo;
						}
						using (DbDataReader reader = comm.ExecuteReader())
						{
							while (reader.Read())
							{
								HistoryEntry entry = this.RetrieveEntry(reader);
								elenco.Add(entry);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
			}
			return elenco;
		}

		/// <summary>
		/// Columns are read by name. A NULL text column becomes an empty string through
		/// Convert.ToString.
		/// </summary>
		private HistoryEntry RetrieveEntry(DbDataReader reader)
		{
			return new HistoryEntry()
			{
				DateIns = Convert.ToDateTime(reader["date_ins"]),
				CfMedico = Convert.ToString(reader["cfmedico"]),
				CfPaziente = Convert.ToString(reader["cfpaziente"]),
				Operazione = Convert.ToString(reader["operazione"]),
				Request = Convert.ToString(reader["request"]),
				Response = Convert.ToString(reader["response"]),
			};
		}
		#endregion


	}    //	end of HistoryManager
}
