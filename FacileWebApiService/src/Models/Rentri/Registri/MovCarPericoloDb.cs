using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class MovCarPericoloDb
	{
		#region Private data

		/// <summary>
		/// Columns taken from admin.caratter by the join; they are not in admin.movcarpericolo and
		/// are left out of plain reads and of every insert or update.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { "cap_name", "cap_code" };

		#endregion

		#region Public properties

		public int mcp_id { get; set; }
		public string mcp_registro { get; set; }
		public int mcp_anno { get; set; }
		public int mcp_codice { get; set; }
		public int mcp_cap { get; set; }
		public string mcp_user { get; set; }
		public DateTime? mcp_created_at { get; set; }
		public DateTime? mcp_last_update { get; set; }

		// =================================================== JOINED FIELDS ================================================

		public string cap_name { get; set; }
		public string cap_code { get; set; }

		#endregion

		#region Public methods

		/// <summary>
		/// Costruttore di default (svuota tutti i campi)
		/// </summary>
		public MovCarPericoloDb()
		{
			MovCarPericoloDb self = this;
			DbUtils.Initialize(ref self);
		}

		// ============================================= JOIN ==========================================

		//	! ATTENZIONE! Impostare la query di join nella proprietà di classe
		//	XXX.JoinQuery = "SELECT xxx.*, qualcosa FROM admin.xxx JOIN..... WHERE etc";
		//	in caso di query con join, la clausola WHERE deve sempre seguire l'ultimo join (SqlQueryAdaptFrom invece cerca la prima)

		// Non si può cambiarla dinamicamente, perchè la modifica riguarderebbe l'intera classe (non è una property di istanza)

		public static string GetJoinQuery() => JoinQuery;

		// ON STATIC INITIALIZATION
		private static readonly string JoinQuery = @"
		SELECT movcarpericolo.*, cap_name, cap_code
		FROM admin.movcarpericolo
		LEFT JOIN admin.caratter ON mcp_cap = cap_id";

		// JOIN DYNAMIC EXCLUDE FIELD (LIST)
		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		// ========================================== CRUD METHODS ==========================================

		/// <summary>
		/// Metodo di ricerca (per chiave + lock di scrittura)
		/// </summary>
		/// <param name="cmd">Comando di lettura</param>
		/// <param name="codice">Valore della chiave da cercare</param>
		/// <param name="mcp">Istanza della classe con dati pre-esistenti (nel caso null, viene allocata direttamente)</param>
		/// <param name="joined">Campi in join</param>
		/// <param name="writeLock">Lock di scrittura</param>
		/// <returns>True se ha effettuato una o più letture sul DB, false se soggetto non trovato oppure campo chiave nullo</returns>
		public static bool Search(ref OdbcCommand cmd, int codice, ref MovCarPericoloDb mcp, bool joined = false, bool writeLock = false)
		{
			if(mcp != null)
				DbUtils.Initialize(ref mcp);

			// A zero key returns true with no query, so a mcp_cap of 0 passes the foreign key
			// check in Write; mcp stays initialized.
			if(codice == 0) return true;

			// Without a command a connection is opened just for this lookup, so a write lock asked
			// for here ends when it closes.
			if(cmd == null)
			{
				using(OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
					bool ret = Search(ref cmd1, codice, ref mcp, joined, writeLock);
					conn.Close();
					return ret;
				}
			}
			else
			{
				string strCommand;

				if(joined) strCommand = JoinQuery + " WHERE mcp_id = ?";
				else strCommand = "SELECT * FROM admin.movcarpericolo WHERE mcp_id = ?";

				// Se non è in join, aggiungo la query di lock
				if(writeLock && !joined)
					strCommand += DbUtils.GetSearchLockString();

				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(strCommand, 1);
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader Reader = cmd.ExecuteReader();
				// HasRows is captured before reading, so existence is reported even when mcp is
				// null and no fields are filled.
				bool HasRows = Reader.HasRows;

				// Passing a null mcp turns the search into a pure existence test.
				while(mcp != null && Reader.Read())
				{
					if(joined)
						DbUtils.SqlRead(ref Reader, ref mcp, null);
					else
						DbUtils.SqlRead(ref Reader, ref mcp, ExcludeFields);
				}

				Reader.Close();
				return HasRows;
			}
		}

		/// <summary>
		/// Metodo di scrittura (insert, update, delete)
		/// </summary>
		/// <param name="cmd">Comando</param>
		/// <param name="msg">Tipo di scrittura da effettuare</param>
		/// <param name="mcp">Chiave singola</param>
		/// <param name="obj">Chiave multipla</param>
		/// <param name="joined">Campi in join</param>
		/// <exception cref="RsaException">Eccezioni proprie dell'RSA handler</exception>
		/// <exception cref="OdbcException">Eccezioni generiche del driver ODBC</exception>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovCarPericoloDb mcp, ref object obj, bool joined = false)
		{
			// Trim before the stamp comparison and the write, so stored and sent values line up.
			DbUtils.Trim(ref mcp);

			// Lock di write
			if(msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// Optimistic check under a write lock: a missing row raises the deleted error, a
				// last update stamp differing from the caller's the modified error.
				MovCarPericoloDb TempDb = new MovCarPericoloDb();

				// Cerco con Write Lock
				if(!Search(ref cmd, mcp.mcp_id, ref TempDb, false, true)) throw
						new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// Confronto data ultimo aggiornamento
				if(TempDb.mcp_last_update != mcp.mcp_last_update) throw
						new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Check chiave esterna
			if(msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				// Insert, update and bulk insert all require the hazard characteristic to exist; a
				// zero code is accepted because Search short-circuits on 0.
				CaratteristicheDb CaratTemp = null;
				if(!CaratteristicheDb.Search(ref cmd, mcp.mcp_cap, ref CaratTemp)) throw
						new RsaException(RsaException.CaratteristichePericoloMsg, RsaException.CaratteristichePericoloErr);
			}

			// Preparazione comando
			switch(msg)
			{
				case DbMessage.DB_INSERT: // ============================== Insert in tabella ==============================

					// Each duplicate key bumps mcp_id by one and retries, e.g. ids 10 and 11
					// taken, starting at 10 stores 11; other ODBC errors propagate. Reload then
					// refreshes mcp from the stored row.
					while(true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mcp, "admin.movcarpericolo", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref mcp, joined);
						}
						catch(OdbcException ex)
						{
							if(DbUtils.IsDupKeyErr(ex))
							{
								mcp.mcp_id++;
								continue;
							}
							else throw;
						}

						break;
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mcp, "admin.movcarpericolo", "WHERE mcp_id = ?", ExcludeFields);
					// Added after SqlCommand has bound the SET values, matching the trailing WHERE
					// placeholder.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mcp.mcp_id;

					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref mcp, joined);
					break;

				case DbMessage.DB_DELETE:  // ============================== Delete in tabella ==============================
				case DbMessage.DB_CLEAR:

					// Clears what the locking search left on the shared command.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movcarpericolo WHERE mcp_id =  ?");
					cmd.Parameters.Add("@codice", System.Data.Odbc.OdbcType.Int).Value = mcp.mcp_id;

					cmd.ExecuteNonQuery();
					break;

				// ======================================= Bulk insert in tabella ==============================

				case DbMessage.DB_BULK_INS:
					// Bulk import falls back to updating an existing row on a duplicate key, with
					// no stamp check and no reload afterwards.
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mcp, "admin.movcarpericolo", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch(OdbcException ex)
					{
						if(DbUtils.IsDupKeyErr(ex))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mcp, "admin.movcarpericolo", "WHERE mcp_id = ?", ExcludeFields);
								// This fallback binds mcp_id to the mcp_id placeholder, like
								// the regular update.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = mcp.mcp_id;
								cmd.ExecuteNonQuery();
							}
							catch(OdbcException ex2)
							{
								// A second duplicate is reported as a duplicate error tagged with
								// mcp_codice.
								if(DbUtils.IsDupKeyErr(ex2)) throw
										new RsaException(RsaException.DuplicateMsg + $" ({mcp.mcp_codice})", RsaException.DuplicateErr);
								else throw;
							}
						}
						else throw;
					}
					break;

				default: // Non gestito
					break;
			}
		}

		/// <summary>
		/// Reload del registro (dopo una modifica)
		/// </summary>
		/// <param name="cmd">Comando di lettura</param>
		/// <param name="mcp">Istanza canonica con in post-modifica</param>
		/// <param name="joined">Flag di lettura di campi in join</param>
		/// <exception cref="RsaException">Eccezioni proprie dell'RSA security handler</exception>
		public static void Reload(ref OdbcCommand cmd, ref MovCarPericoloDb mcp, bool joined)
		{
			// A row missing after the write raises the deleted error; otherwise mcp is overwritten
			// with its stored values.
			if(!Search(ref cmd, mcp.mcp_id, ref mcp, joined)) throw
					new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}

		#endregion
	}
}
