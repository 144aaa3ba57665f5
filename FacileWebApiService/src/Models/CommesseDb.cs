using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web.UI;
using System.Security.Cryptography;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Dynamic;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Classe che definisce record della tabella 'commesse'
	/// </summary>
	public class CommesseDb
	{

		//campi tabella commesse
		public int cms_codice { get; set; }
		public string cms_desc { get; set; }
		public DateTime? cms_last_update { get; set; }
		public string cms_user { get; set; }
		public DateTime? cms_created_at { get; set; }
		public DateTime? cms_data { get; set; }
		public int cms_cli { get; set; }
		public DateTime? cms_data_fine { get; set; }
		public int cms_txt { get; set; }
		public double cms_valore { get; set; }

		/// <summary>
		/// Filled only by the join query; it has no column in admin.commesse, so ExcludeFields
		/// keeps it out of every insert and update.
		/// </summary>
		public string cli_desc { get; set; }

		//campi esclusi da salvataggio
		private static readonly List<string> ExcludeFields = new List<string>() { "cli_desc" };
		/// <summary>
		/// The LEFT JOIN keeps job orders whose customer code matches no row in clienti1; cli_desc
		/// is then null.
		/// </summary>
		private static readonly string JoinQuery = @"
			SELECT commesse.*, cli_desc 
			FROM admin.commesse 
			LEFT JOIN admin.clienti1 ON (cms_cli = cli_codice)";

		public static string GetJoinQuery() { return JoinQuery; }
		public static List<string> GetJoinExcludeFields() { return ExcludeFields; }

		/// <summary>
		/// Costruttore istanza
		/// </summary>
		public CommesseDb() { CommesseDb self = this; DbUtils.Initialize<CommesseDb>(ref self, false); }

		/// <summary>
		/// Ricerca di un record dati i campi chiave
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="codice">valore codice anagrafica ricercata, 0 qualsiasi</param>
		/// <param name="cms">istanza con valori del record trovato, null si limita a verificare presenza anagrafica</param>
		/// <param name="joined">true per includere campi in join se previsti</param>
		/// <param name="writeLock">lock per scrittura (default false)</param>
		/// <returns>true anagrafica trovato, false non trovato</returns>
		public static bool Search(ref OdbcCommand cmd, int codice, ref CommesseDb cms, bool joined = false, bool writeLock = false)
		{
			//inizializza istanza da restituire
			if (cms != null) { DbUtils.Initialize<CommesseDb>(ref cms, false); }

			//verifica se codice commessa definito
			if (codice == 0) { return true; }

			//caso chiamata senza connessione, crea e chiude al termine limitazione di operazione
			if (cmd == null)
			{
				// Used when the caller passes no command: a private connection is opened for this
				// one lookup and disposed on return, so a write lock taken here ends with it.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false))) {

					conn.Open();
					OdbcCommand c = new OdbcCommand() { Connection = conn };
					bool ret = Search(ref c, codice, ref cms, joined, writeLock);
					conn.Close();
					return ret;
				}
			}

			//localizza record
			string select = "SELECT * FROM admin.commesse WHERE cms_codice = ?"; if (joined) { select = JoinQuery + "  WHERE cms_codice = ?"; }
			// The lock suffix is only added to the plain select, so a joined search never locks,
			// even with writeLock set.
			if (writeLock && !joined) { select += DbUtils.GetSearchLockString(); }
			cmd.CommandText = DbUtils.QueryAdapt(select, 1L, 0L);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();

			//aggiorna istanza se chiamante lo richiede e record trovato
			if (reader.HasRows)
			{
				// With cms null the loop never reads and only presence is reported. With more than
				// one row, the last row read wins.
				while (cms != null && reader.Read()) { DbUtils.SqlRead<CommesseDb>(ref reader, ref cms, joined ? null : ExcludeFields); }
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
		/// <param name="cms">dati record da scrivere, eventualmente aggiornati</param>
		/// <param name="obj">dizionario con campi aggiuntivi non facenti parte dell'anagrafica per log</param>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CommesseDb cms, ref object obj, bool joined = false)
		{

			//pulizia dati prima di scrittura su database
			DbUtils.Trim<CommesseDb>(ref cms);

			//controlli per modifica ed eliminazione
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{

				//legge dati correnti da database in lock
				CommesseDb _cms = new CommesseDb();
				// The stored record is re-read with a write lock so that the timestamp comparison
				// below and the write that follows see the same row.
				if (!Search(ref cmd, cms.cms_codice, ref _cms, false, true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }

				//verifica concorrenza
				if (_cms.cms_last_update != cms.cms_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }

			}

			//preliminari per scrittura o inserimento
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{

				//campi descrizioni obbligatori
				if (string.IsNullOrWhiteSpace(cms.cms_desc)) { throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({cms.cms_codice}) : desc", RsaException.CampoObbligatorioErr); }

				//verifica esistenza codice cliente
				ClientiDb cli = null;
				// A customer code of 0 passes, because Search returns true for code 0 without
				// querying.
				if (!ClientiDb.Search(ref cmd, cms.cms_cli, ref cli)) { throw new RsaException(RsaException.ClientiMsg + $" ({cms.cms_cli})", RsaException.ClientiErr); }

            }

			//switch messaggio richiesta
			switch (msg)
			{

				default:
					break;

				// Tries an insert first; on a duplicate key it overwrites the existing record with
				// the same code. There is no concurrency check and no reload afterwards.
				case DbMessage.DB_BULK_INS:

					//inserimento massivo fast in anagrafica, solo se non presente
					try
					{
						cmd.CommandText = DbUtils.SqlCommand<CommesseDb>(ref cmd, DbMessage.DB_INSERT, ref cms, "admin.commesse", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{

						//riprova come aggiornamento se chiave duplicata, infine inserisce in anagrafica
						if (DbUtils.IsDupKeyErr(ex))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand<CommesseDb>(ref cmd, DbMessage.DB_UPDATE, ref cms, "admin.commesse", "WHERE cms_codice = ?", ExcludeFields);
								// This parameter binds the "?" in the WHERE clause, so it must
								// come after the SET parameters built by SqlCommand.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = cms.cms_codice;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException ex1)
							{
								// A duplicate key on the update means another unique key clashes,
								// not the code itself.
								if (DbUtils.IsDupKeyErr(ex1)) { throw new RsaException(RsaException.DuplicateMsg + $" ({cms.cms_codice})", RsaException.DuplicateErr); }
								else { throw; }
							}
						}
						else { throw; }
					}
					break;
				case DbMessage.DB_INSERT:

					//esegue inserimento con retry in caso di codice in uso, eventualmente ricalcola
					while (true)
					{

						try
						{
							// The command is rebuilt on every pass because cms_codice changes
							// between attempts. For example, if codes 10 and 11 are taken, an
							// insert with 10 ends up stored as 12.
							cmd.CommandText = DbUtils.SqlCommand<CommesseDb>(ref cmd, DbMessage.DB_INSERT, ref cms, "admin.commesse", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							// Reload refreshes the instance with the values the database actually
							// stored, such as timestamps, and the final code.
							Reload(ref cmd, ref cms, joined);
							break;
						}
						catch (OdbcException exc)
						{
							// Every other database error stops the loop and propagates; only a key
							// clash moves on to the next code.
							if (DbUtils.IsDupKeyErr(exc)) { cms.cms_codice++; continue; }
							else { throw; }
						}
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					//esegue update su stesso record
					cmd.CommandText = DbUtils.SqlCommand<CommesseDb>(ref cmd, DbMessage.DB_UPDATE, ref cms, "admin.commesse", "WHERE cms_codice = ?", ExcludeFields);
					// The key parameter is appended after the SET values, matching the position of
					// the WHERE placeholder.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = cms.cms_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref cms, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					//verifica presenza riferimenti in tabelle 
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 WHERE rig_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotacco WHERE pco_cms = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					if (System.Convert.ToInt64(cmd.ExecuteScalar()) > 0L) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }

                    //elimina testo associato acquisizione
                    if (cms.cms_txt != 0)
                    {
						// The linked note text is deleted before the job order row. Both run on
						// the caller's command, so whether they stay together depends on the
						// caller's transaction.
						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.textnote WHERE txt_codice = ?", 0, 0L);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_txt;
						cmd.ExecuteNonQuery();
					}

					//esegue delete se presente
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.commesse WHERE cms_codice = ?", 0, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = cms.cms_codice;
					cmd.ExecuteNonQuery();

					break;
			}
		}
	
		/// <summary>
		/// Ricarica istanza record in corso da database
		/// </summary>
		/// <param name="cmd">connessione a database</param>
		/// <param name="cms">istanza con valori del record trovato, null si limita a verificare presenza anagrafica</param>
		/// <param name="joined">true per includere campi in join se previsti</param>
		public static void Reload(ref OdbcCommand cmd, ref CommesseDb cms, bool joined)
		{

			//non verifica errore ritorno false poiche viene filtrato per determinare opz scrittura, verifica successivamente
			if (!Search(ref cmd, cms.cms_codice, ref cms, joined, false)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }

		}


	}
}
