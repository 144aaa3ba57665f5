using System;
using System.Data.Odbc;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Classe che definisce record della tabella 'comuni'
	/// </summary>
	public class ComuniDb
	{

		//campi tabella
		public Int32 com_codice { get; set; }
		/// <summary>
		/// The table is comuni1, not comuni; every query in this class uses that name.
		/// </summary>
		public Int16 com_regione { get; set; } 
		public string com_cod_cat { get; set; }
		public string com_desc { get; set; }
		public string com_cap { get; set; }
		public string com_prov { get; set; }
		public string com_rifiuti { get; set; }
		public string com_uff_iva { get; set; }
		public string com_uff_imposte { get; set; }
		public string com_uff_registro { get; set; }
		public string com_uff_registr1 { get; set; }
		public string com_cod_istat { get; set; }
		public string com_cod_usl { get; set; }
		public string com_cod_schps { get; set; }
		public string com_user { get; set; }
		public DateTime? com_last_update { get; set; }

		/// <summary>
		/// Costruttore istanza
		/// </summary>
		public ComuniDb() { ComuniDb self = this; DbUtils.Initialize<ComuniDb>(ref self, false); }

		/// <summary>
		/// Restituisce descrizione tabella
		/// </summary>
		public static string GetTableDescription() { return "Comuni"; }

		/// <summary>
		/// Ricerca di un record dati i campi chiave
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="codice">valore codice intero ricercato, 0 qualsiasi</param>
		/// <param name="com">istanza con valori del record trovato, null si limita a verificare presenza record</param>
		/// <param name="writeLock">lock per scrittura (default false)</param>
		/// <returns>true record trovato, false non trovato</returns>
		public static bool Search(ref OdbcCommand cmd, int codice, ref ComuniDb com, bool writeLock = false)
		{

			//inizializza istanza da restituire
			if (com != null) { DbUtils.Initialize<ComuniDb>(ref com, false); }

			//verifica se codice intero definito
			if (codice == 0) { return true; }

			//caso chiamata senza connessione, crea e chiude al termine limitazione di operazione
			if (cmd == null)
			{
				// Used when no command is passed: a connection of its own serves this lookup only
				// and is disposed on return, releasing any write lock.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false))) {

					conn.Open();
					OdbcCommand c = new OdbcCommand() { Connection = conn };
					bool ret = Search(ref c, codice, ref com, writeLock);
					conn.Close();
					return ret;
				}
			}

			//localizza record
			string select = "SELECT * FROM admin.comuni1 WHERE com_codice = ?";
			if (writeLock) { select += DbUtils.GetSearchLockString(); }
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(select, 1L, 0L);
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();

			//aggiorna istanza se chiamante lo richiede e record trovato
			if (reader.HasRows)
			{
				// When com is null, rows are never read and only existence is returned.
				while (com != null && reader.Read()) { DbUtils.SqlRead<ComuniDb>(ref reader, ref com); }
				reader.Close();
				return true;
			}

			//record non trovato
			reader.Close();
			return false;
		}

		/// <summary>
		/// Ricerca di un record dati i campi chiave
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="codice">valore descrizione stringa ricercata, vuoto qualsiasi</param>
		/// <param name="com">istanza con valori del record trovato, null si limita a verificare presenza record</param>
		/// <returns>true record trovato, false non trovato</returns>
		public static bool Search(ref OdbcCommand cmd, string codice, ref ComuniDb com)
		{

			//inizializza istanza da restituire
			if (com != null) { DbUtils.Initialize<ComuniDb>(ref com, false); }

			//verifica se descrizione definita
			if (string.IsNullOrWhiteSpace(codice)) { return true; }

			//caso chiamata senza connessione, crea e chiude al termine limitazione di operazione
			if (cmd == null)
			{
				// Same private connection handling as the lookup by code.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false))) {

					conn.Open();
					OdbcCommand c = new OdbcCommand() { Connection = conn };
					bool ret = Search(ref c, codice, ref com);
					conn.Close();
					return ret;
				}
			}

			//localizza record
			string select = "SELECT * FROM admin.comuni1 WHERE com_desc = ? ORDER BY com_codice";
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(select, 1L, 0L);
			// The name is trimmed before matching, which fits the trimmed, upper-cased values
			// written by Write.
			cmd.Parameters.Add("@desc", OdbcType.VarChar).Value = codice.Trim();
			OdbcDataReader reader = cmd.ExecuteReader();

			//aggiorna istanza se chiamante lo richiede e record trovato
			if (reader.HasRows)
			{
				while (com != null && reader.Read()) { DbUtils.SqlRead<ComuniDb>(ref reader, ref com); }
				reader.Close();
				return true;
			}

			//record non trovato
			reader.Close();
			return false;
		}

		/// <summary>
		/// Scrive/aggiorna/elimina record
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="msg">operazione richiesta</param>
		/// <param name="com">dati record da scrivere, eventualmente aggiornati</param>
		/// <param name="obj">dizionario con campi aggiuntivi non facenti parte dell'anagrafica per log</param>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ComuniDb com, ref object obj, bool joined = false)
		{

			//pulizia dati prima di scrittura su database e forzatura a maiuscole
			DbUtils.Trim<ComuniDb>(ref com);
			// Stored text is forced to upper case, so lookups by name are expected to pass
			// upper-case values.
			DbUtils.ToUpper<ComuniDb>(ref com);

			//controlli per modifica ed eliminazione
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{

				//legge dati correnti da database in lock
				ComuniDb _com = new ComuniDb();
				// The row is read with a write lock so that the last-update comparison and the
				// write act on the same state.
				if (!Search(ref cmd, com.com_codice, ref _com, true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }

				//verifica concorrenza
				if (_com.com_last_update != com.com_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }
			}

			//switch messaggio richiesta
			switch (msg)
			{
				default:
					break;
				case DbMessage.DB_INSERT:

					//esegue inserimento con retry in caso di codice in uso, eventualmente ricalcola
					while (true)
					{

						try
						{
							// The statement is rebuilt on each attempt because com_codice is
							// incremented after a duplicate key.
							cmd.CommandText = DbUtils.SqlCommand<ComuniDb>(ref cmd, DbMessage.DB_INSERT, ref com, "admin.comuni1");
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref com);
							break;
						}
						catch (OdbcException exc)
						{
							// On a key clash the code moves to the next value and the insert is
							// retried until it succeeds or another error occurs.
							if (DbUtils.IsDupKeyErr(exc)) { com.com_codice++; continue; }
							else { throw; }
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					//esegue update su stesso record
					cmd.CommandText = DbUtils.SqlCommand<ComuniDb>(ref cmd, DbMessage.DB_UPDATE, ref com, "admin.comuni1", "WHERE com_codice = ?");
					// This binds the WHERE placeholder, after the SET parameters from SqlCommand.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = com.com_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref com);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					//esegue delete se presente
					cmd.CommandText = "DELETE FROM admin.comuni1 WHERE com_codice = ?";
					// The parameter list is cleared first, dropping what the lock search bound.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = com.com_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/// <summary>
		/// Ricarica istanza record in corso da database
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="com">istanza con valori del record trovato, null si limita a verificare presenza anagrafica</param>
		public static void Reload(ref OdbcCommand cmd, ref ComuniDb com)
		{

			//non verifica errore ritorno false poiche viene filtrato per determinare opz scrittura, verifica successivamente
			if (!Search(ref cmd, com.com_codice, ref com)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
		}

	}
} 
