using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using RSA = FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Record of the admin.allegati table, keyed by year and code; all_data holds the file content
	/// and is read only on full searches.
	/// </summary>
	public class AllegatiDb
	{
		public int all_codice { get; set; }
		public short all_tab_tipo { get; set; }
		public int all_tab_codice { get; set; }
		public string all_desc { get; set; }
		public string all_fname { get; set; }
		public string all_user { get; set; }
		public int all_anno { get; set; }
		public bool all_escludi { get; set; }
		public string all_num_fat { get; set; }
		public DateTime? all_data_fat { get; set; }
		public int all_bytes_size { get; set; }
		public DateTime? all_date_time { get; set; }
		public DateTime? all_last_update { get; set; }
		public byte[] all_data { get; set; }


		// campi esclusi nelle operazioni di inserimento/modifica/lettura
		private static readonly List<string> ExcludeFields = new List<string>()
		{
			"all_data",
		};

		// campi estratti nelle operazioni di lettura parziale
		public static readonly string PartialFields = "all_codice, all_tab_tipo, all_tab_codice, all_desc, all_fname, all_user, all_anno, all_escludi, all_num_fat, all_data_fat, all_bytes_size, all_date_time, all_last_update";


		public AllegatiDb()
		{
			AllegatiDb t = this;
			DbUtils.Initialize<AllegatiDb>(ref t);
		}

		public static List<string> GetExcludeFields()
		{
			// restituisce i campi da escludere
			return ExcludeFields;
		}

		public static string GetPartialFields()
		{
			// restituisce i campi da estrarre
			return PartialFields;
		}

		/* ------------------------------------------------------------------------
		crea un'istanza vuota con il codice che andrebbe assegnato nello Write
		se all_codice è zero
		------------------------------------------------------------------------- */

		public static void Blank(ref OdbcCommand cmd, ref AllegatiDb all)
		{
			// azzera e inizializza campi
			DbUtils.Initialize<AllegatiDb>(ref all);

			// se non ha la connessione apre se stesso
			if (cmd == null)
			{
				using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				conn.Open();

				// cerca trovando il codice successivo
				OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
				// The connection opened here is disposed by the using declaration when this branch
				// ends.
				AllegatiDb.Blank(ref cmd1, ref all);
			}
			else
			{
				// inizio con il codice =1
				all.all_codice = 1;

				// imposta l'anno in base all'opzione d'impostazioni
				all.all_anno = DbUtils.GetImpoOptions().dit_anno;

				// per FairCom non occorre il parametro di anno
				if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) AS codice FROM admin.allegati");

				// mssql e mysql hanno l'anno nella chiave
				else
				{
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) AS codice FROM admin.allegati WHERE all_anno = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = all.all_anno;
				}

				// esegue e legge il massimo ritornato
				var rd = cmd.ExecuteReader();
				while (rd.Read())
					all.all_codice += rd.GetInt32(rd.GetOrdinal("codice"));
				rd.Close();
			}
		}
		/* ------------------------------------------------------------------------
		ricerca di una riga della tabella dato il codice primario

		restituisce true o false, in caso di errore scatena eccezioni

		- cmd:				comando di database per operare sulla tabella, se mandato a null apre
							una connessione locale poi la chiude al termine
		- anno:				anno della chiave primaria
		- codice:			codice della chiave primaria
		- all:				se =null cerca solo, altrimenti compila questo record in caso di successo
		- partial:			se =true esclude il campo blob, altrimenti compila tutti i campi
		- writeLock:		se =true apre in transazione con lock
		------------------------------------------------------------------------- */
		public static bool Search(ref OdbcCommand cmd, int anno, int codice, ref AllegatiDb all, bool partial = true, bool writeLock = false)
		{
			// azzera eventuale oggetto destinazione
			if (all != null)
				DbUtils.Initialize<AllegatiDb>(ref all);

			// non consente di cercare tutto
			if (codice == 0)
				return true;

			// cerca usando una connessione locale
			if (cmd == null)
			{
				using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				conn.Open();
				OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
				bool ret1 = Search(ref cmd1, anno, codice, ref all, partial, writeLock);
				conn.Close();
				return ret1;
			}

			// esegue la query usando i campi parziali o tutti con la clausola di lock se richiesto
			string query;
			if (partial)
				query = "SELECT " + PartialFields + " FROM admin.allegati WHERE all_anno = ? AND all_codice = ?";
			else
				query = "SELECT * FROM admin.allegati WHERE all_anno = ? AND all_codice = ?";

			// aggiunge in fondo il lock di scrittura
			if (writeLock)
				query += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			// esegue la query
			var rd = cmd.ExecuteReader();

			// legge il risultato
			bool found = rd.HasRows;
			// A partial read skips the blob column, which the partial select does not return.
			while (all != null && rd.Read())
			{
				DbUtils.SqlRead(ref rd, ref all, partial ? ExcludeFields : null);
				found = true;
			}
			rd.Close();
			return found;
		}
		/* ------------------------------------------------------------------------
		aggiorna la tabella secondo il criterio del messaggio msg

		--------------------------------
		operazioni e cmd.CommandText
		--------------------------------

		DB_INSERT		inserimento, esegue cmd.ExecuteNonQuery()
		DB_UPDATE		aggiornamento, esegue cmd.ExecuteNonQuery()
		DB_DELETE		esegue cmd.ExecuteNonQuery()

		in caso di errore scatena eccezioni
		------------------------------------------------------------------------- */

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AllegatiDb all, ref object obj, bool partial = true)
		{
			// regolarizza gli spazi e arrotonda i numeri
			DbUtils.Trim<AllegatiDb>(ref all);

			// controllo del record esistente
			switch (msg)
			{
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_REWRITE:

					// cerca per controllare eventuale variazione
					AllegatiDb exist = new AllegatiDb();
					// The lock check uses a partial read, so the blob is not fetched just to
					// compare the timestamp.
					if (!Search(ref cmd, all.all_anno, all.all_codice, ref exist, true, true))
						throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);

					// controlla la data di ultima modifica
					if (exist.all_last_update != all.all_last_update)
						throw new RSA(RSA.ModifiedMsg, RSA.ModifiedErr);
					break;
			}

			// controlli di integrità
			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_UPDATE:

					// Only type 0 (customer) is validated; other all_tab_tipo values are written
					// with no link check.
					switch (all.all_tab_tipo)
					{
						// controlla se il codice è del cliente e se esiste
						case 0:
							ClientiDb cli1 = null;
							if (!ClientiDb.Search(ref cmd, all.all_tab_codice, ref cli1))
								throw new RSA(RSA.ClientiMsg, RSA.ClientiErr);
							break;
					}
					break;
			}

			// salva l'anno originale della chiave
			int anno = all.all_anno;

			// con l'anno zero allora lo imposta lui
			if (all.all_anno == 0)
				all.all_anno = DbUtils.GetImpoOptions().dit_anno;

			// copia la dimensione se sono presenti dati
			if (all.all_data.Length > 0)
				all.all_bytes_size = all.all_data.Length;

			// scrittura record
			switch (msg)
			{
				case DbMessage.DB_INSERT:

					// ripete fin che il codice non produce collisioni
					for (; ; )
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand<AllegatiDb>(ref cmd, DbMessage.DB_INSERT, ref all, "admin.allegati", null, null);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref all, partial);
						}
						catch (OdbcException exc)
						{
							// controlla se è un errore di chiave primaria duplicata
							if (DbUtils.IsDupKeyErr(exc))
							{
								// incrementa il codice
								all.all_codice++;

								// ripete
								continue;
							}

							// passa l'eccezione
							throw;
						}
						break;
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					// Without new content the blob column is left out of the SET list, so an
					// update carrying no data keeps the stored file.
					cmd.CommandText = DbUtils.SqlCommand<AllegatiDb>(ref cmd, DbMessage.DB_UPDATE, ref all, "admin.allegati", "WHERE all_anno = ? AND all_codice = ?", all.all_data.Length > 0 ? null : ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = all.all_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref all, partial);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_anno = ? AND all_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = all.all_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		/* ------------------------------------------------------------------------
		ricaricamento record

		- cmd:					connessione database tornata da chiamata insert
		- all (ref):			istanza da aggiornare
		- partial:				se =false scarica tutta la tabella
		------------------------------------------------------------------------- */

		public static void Reload(ref OdbcCommand cmd, ref AllegatiDb all, bool partial)
		{
			if (!AllegatiDb.Search(ref cmd, all.all_anno, all.all_codice, ref all, partial))
				throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);
		}
	}
}
