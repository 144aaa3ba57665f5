/*
 * Maps rows of admin.fircarpericolo to objects, optionally joined with admin.caratter to add
 * cap_name and cap_code. Search loads one row by fcp_id and opens its own connection when no
 * command is given. Write first re-reads the row under a write lock to compare fcp_last_update,
 * then checks that the referenced characteristic exists. After that it inserts, updates or deletes
 * the row. Inserts and updates end with Reload, which re-reads the saved row into the same object.
 * ExcludeFields keeps the joined-only columns out of plain reads and out of generated writes.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using System.Text.Json.Serialization;

namespace FacileWebApiService.Models.Rentri.Fir
{
	public class FirCarPericoloDb
	{
		public int fcp_id { get; set; }
		public short fcp_tipo_fir { get; set; }
		public int fcp_codice { get; set; }
		public int fcp_cap { get; set; }
		public String fcp_user { get; set; }
		public DateTime? fcp_created_at { get; set; }
		public DateTime? fcp_last_update { get; set; }
		public String cap_name { get; set; }
		public String cap_code { get; set; }
		public FirCarPericoloDb()
		{
			FirCarPericoloDb self = this;
			DbUtils.Initialize(ref self);
		}
		/// <summary>
		/// These columns exist only in the join result, so they are skipped when reading the plain
		/// table and when building INSERT or UPDATE statements.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>
												{ "cap_name","cap_code"};

		private static readonly string JoinQuery =
			@"
		SELECT fircarpericolo.*, cap_name, cap_code
		FROM admin.fircarpericolo
		LEFT JOIN admin.caratter ON fcp_cap = cap_id";

		public static string GetJoinQuery()
        {
			return JoinQuery;
        }
		public static List<string> GetJoinExcludeFields()
        {
			return ExcludeFields;
        }
		public static bool Search(
			ref OdbcCommand cmd,
			int codice, //PK
			ref FirCarPericoloDb fcp,
			bool joined = false,
			bool writeLock = false)
		{
			if (fcp != null)
				DbUtils.Initialize(ref fcp);

			// A zero key returns true without querying, leaving fcp freshly initialized.
			if (codice == 0) return true;  //writing: not valid key		

			// With no command, the method recurses using a command on a new connection, which the
			// using block disposes.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand myCmd = new OdbcCommand() { Connection = conn };
					bool ret = Search(ref myCmd, codice, ref fcp, joined, writeLock);
					conn.Close();
					return ret;
				}
			}

			string selectFields;
			if (joined)
			{
				selectFields = JoinQuery + " WHERE fcp_id = ?";
			}
			else
			{
				selectFields = "SELECT * " +
				   "FROM admin.fircarpericolo" +
				   " WHERE fcp_id = ?";
			}

			// The lock clause is appended only to the plain single-table query, never to the join.
			if (writeLock && !joined)
				selectFields += DbUtils.GetSearchLockString();

			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(selectFields, 1, 0);
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			OdbcDataReader rdr = cmd.ExecuteReader();
			// HasRows is taken before reading. With fcp null the loop is skipped, so the call
			// still works as an existence check.
			bool hasRows = rdr.HasRows;
			while (fcp != null && rdr.Read())
			{
				if (joined) 
					DbUtils.SqlRead(ref rdr, ref fcp, null);
				else 
					DbUtils.SqlRead(ref rdr, ref fcp, ExcludeFields);
			}

			rdr.Close();
			return hasRows;
		}


		
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirCarPericoloDb fcp, ref object obj, bool joined = false)
		{
			DbUtils.Trim<FirCarPericoloDb>(ref fcp);
			// For these messages the stored row is read with a lock first: a missing row raises
			// error 99, and a differing fcp_last_update raises error 100.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				//locking verifica esistenza e data
				FirCarPericoloDb oldFcp = new FirCarPericoloDb();
				if (Search(ref cmd, fcp.fcp_id, ref oldFcp, false, true) == false)
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 99);

				if (oldFcp.fcp_last_update != fcp.fcp_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 100);

				//resto valido anche su cancellazione e clear, spostamento non si verifica
			}

			// Inserts and updates need CaratteristicheDb.Search to succeed for fcp_cap, or error
			// 106 is raised.
			if(msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
				CaratteristicheDb car = null;
				if (CaratteristicheDb.Search(ref cmd, fcp.fcp_cap, ref car) == false)
					throw new RsaException(RsaException.CaratteristichePericoloMsg, RsaException.CaratteristichePericoloErr, 106);
			}


			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_BULK_INS:
					while (true) // manage any dup repeating until find a good code
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand<FirCarPericoloDb>(ref cmd, DbMessage.DB_INSERT, ref fcp, "admin.fircarpericolo", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref fcp, joined);

							return;
						}
						catch (OdbcException odbcEx)
						{
							if (DbUtils.IsDupKeyErr(odbcEx))
							{
								// For example, if fcp_id 10 collides, the insert is retried with
								// 11, 12 and so on; any other ODBC error propagates.
								fcp.fcp_id++;
								continue;
							}
							else
								throw;
						}
					}

				case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    {
						// A rewrite runs as the same UPDATE. The key value is added after the
						// generated parameters to fill the WHERE placeholder.
						cmd.CommandText = DbUtils.SqlCommand<FirCarPericoloDb>(ref cmd, DbMessage.DB_UPDATE, ref fcp, "admin.fircarpericolo", "WHERE fcp_id = ?", ExcludeFields);
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = fcp.fcp_id;
						cmd.ExecuteNonQuery();
						Reload(ref cmd, ref fcp, joined);
						return;
					}

				case DbMessage.DB_DELETE:
			    case DbMessage.DB_CLEAR:
					{
						// Clears parameters possibly left on the shared command by the earlier
						// lock check.
						cmd.Parameters.Clear();
						cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.fircarpericolo WHERE fcp_id =  ?", 0, 0);
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = fcp.fcp_id;
						cmd.ExecuteNonQuery();
						return;
					}
			}
		}

		/// <summary>
		/// Refills fcp from the stored row so the caller holds what was saved; if the row is gone,
		/// error 154 is raised.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref FirCarPericoloDb fcp, bool joined)
		{
			if (Search(ref cmd, fcp.fcp_id, ref fcp, joined) == false)
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 154);
		}
	}
}
