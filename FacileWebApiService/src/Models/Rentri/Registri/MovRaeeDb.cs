using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class MovRaeeDb
	{
		#region Private data

		/// <summary>
		/// Joined columns from admin.raee that have no column in admin.movraee, so they are skipped
		/// on plain reads and on every insert or update.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { "rae_name", "rae_code" };

		#endregion

		#region Public properties

		public int mra_id { get; set; }
		public string mra_registro { get; set; }
		public int mra_anno { get; set; }
		public int mra_codice { get; set; }
		public int mra_rae { get; set; }
		public string mra_user { get; set; }
		public DateTime? mra_created_at { get; set; }
		public DateTime? mra_last_update { get; set; }

		// =================================================== JOINED FIELDS ================================================

		public string rae_name { get; set; }
		public string rae_code { get; set; }

		#endregion

		#region Public methods

		/// <summary>
		/// Costruttore di default (svuota tutti i campi)
		/// </summary>
		public MovRaeeDb()
		{
			MovRaeeDb self = this;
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
		SELECT movraee.*, rae_name, rae_code
		FROM admin.movraee
		LEFT JOIN admin.raee ON mra_rae = rae_id";

		// JOIN DYNAMIC EXCLUDE FIELD (LIST)
		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		// ========================================== CRUD METHODS ==========================================

		/// <summary>
		/// Metodo di ricerca (per chiave + lock di scrittura)
		/// </summary>
		/// <param name="cmd">Comando di lettura</param>
		/// <param name="codice">Valore della chiave da cercare</param>
		/// <param name="mra">Istanza della classe con dati pre-esistenti (nel caso null, viene allocata direttamente)</param>
		/// <param name="joined">Campi in join</param>
		/// <param name="writeLock">Lock di scrittura</param>
		/// <returns>True se ha effettuato una o più letture sul DB, false se soggetto non trovato oppure campo chiave nullo</returns>
		public static bool Search(ref OdbcCommand cmd, int codice, ref MovRaeeDb mra, bool joined = false, bool writeLock = false)
		{
			if(mra != null)
				DbUtils.Initialize(ref mra);

			// A zero key reports a hit without querying, so callers checking a foreign key treat 0
			// as "no link" rather than as a missing row; mra is left freshly initialized.
			if(codice == 0) return true;

			// With no command a private connection is opened and closed around a recursive call,
			// so any write lock taken there ends with that connection.
			if(cmd == null)
			{
				using(OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
					bool ret = Search(ref cmd1, codice, ref mra, joined, writeLock);
					conn.Close();
					return ret;
				}
			}
			else
			{
				string strCommand;

				if(joined) strCommand = JoinQuery + " WHERE mra_id = ?";
				else strCommand = "SELECT * FROM admin.movraee WHERE mra_id = ?";

				// Se non è in join, aggiungo la query di lock
				if(writeLock && !joined)
					strCommand += DbUtils.GetSearchLockString();

				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(strCommand, 1);
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				// HasRows is taken before reading, so the result is true even when mra is null and
				// nothing is copied.
				OdbcDataReader Reader = cmd.ExecuteReader();
				bool HasRows = Reader.HasRows;

				// A null mra means "existence check only": rows are counted but not read.
				while(mra != null && Reader.Read())
				{
					if(joined)
						DbUtils.SqlRead(ref Reader, ref mra, null);
					else
						DbUtils.SqlRead(ref Reader, ref mra, ExcludeFields);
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
		/// <param name="mra">Chiave singola</param>
		/// <param name="obj">Chiave multipla</param>
		/// <param name="joined">Campi in join</param>
		/// <exception cref="RsaException">Eccezioni proprie dell'RSA handler</exception>
		/// <exception cref="OdbcException">Eccezioni generiche del driver ODBC</exception>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovRaeeDb mra, ref object obj, bool joined = false)
		{
			// Trimming comes first so the values compared and written match what is stored.
			DbUtils.Trim(ref mra);

			// Lock di write
			if(msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// The stored row is read with a write lock, then its last update stamp must equal
				// the caller's; a missing row raises the deleted error and a different stamp the
				// modified error, so two clients cannot overwrite each other.
				MovRaeeDb TempDb = new MovRaeeDb();

				// Cerco con Write Lock
				if(!Search(ref cmd, mra.mra_id, ref TempDb, false, true)) throw
						new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// Confronto data ultimo aggiornamento
				if(TempDb.mra_last_update != mra.mra_last_update) throw
						new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Check chiave esterna
			if(msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				// Runs for both insert kinds and updates; mra_rae of 0 passes because Search
				// returns true for a zero key.
				RaeeDb RaeeTemp = null;
				if(!RaeeDb.Search(ref cmd, mra.mra_rae, ref RaeeTemp)) throw
						new RsaException(RsaException.RaeeMsg, RsaException.RaeeErr);
			}

			// Preparazione comando
			switch(msg)
			{
				case DbMessage.DB_INSERT: // ============================== Insert in tabella ==============================

					// On a duplicate key the id is bumped by one and the insert retried until a
					// free id is found, e.g. ids 5 and 6 taken, starting at 5 stores 6. The reload
					// then replaces mra with the stored row, stamps included.
					while(true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mra, "admin.movraee", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref mra, joined);
						}
						catch(OdbcException ex)
						{
							if(DbUtils.IsDupKeyErr(ex))
							{
								mra.mra_id++;
								continue;
							}
							else throw;
						}

						break;
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mra, "admin.movraee", "WHERE mra_id = ?", ExcludeFields);
					// The WHERE placeholder is appended after the SET parameters built by
					// SqlCommand, so it must be added last.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mra.mra_id;

					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref mra, joined);
					break;

				case DbMessage.DB_DELETE:  // ============================== Delete in tabella ==============================
				case DbMessage.DB_CLEAR:

					// Parameters left by the lock search are cleared so only the key is bound.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movraee WHERE mra_id =  ?");
					cmd.Parameters.Add("@codice", System.Data.Odbc.OdbcType.Int).Value = mra.mra_id;

					cmd.ExecuteNonQuery();
					break;

				// ======================================= Bulk insert in tabella ==============================

				case DbMessage.DB_BULK_INS:
					// A bulk row that already exists is overwritten instead of failing, and no
					// reload follows, so mra keeps the caller's values.
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mra, "admin.movraee", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch(OdbcException ex)
					{
						if(DbUtils.IsDupKeyErr(ex))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mra, "admin.movraee", "WHERE mra_id = ?", ExcludeFields);
								// The key bound here is mra_id, as in the normal update path.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = mra.mra_id;
								cmd.ExecuteNonQuery();
							}
							catch(OdbcException ex2)
							{
								// A duplicate on the fallback update becomes a duplicate error
								// carrying mra_codice.
								if(DbUtils.IsDupKeyErr(ex2)) throw
										new RsaException(RsaException.DuplicateMsg + $" ({mra.mra_codice})", RsaException.DuplicateErr);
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
		/// <param name="mra">Istanza canonica con in post-modifica</param>
		/// <param name="joined">Flag di lettura di campi in join</param>
		/// <exception cref="RsaException">Eccezioni proprie dell'RSA security handler</exception>
		public static void Reload(ref OdbcCommand cmd, ref MovRaeeDb mra, bool joined)
		{
			// Reading into the same instance overwrites every field, including the joined names
			// when joined is set.
			if(!Search(ref cmd, mra.mra_id, ref mra, joined)) throw
					new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}

		#endregion
	}
}
