using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Tabella di raccordo tra gli articoli e i taxons (categorie merceologiche). 
	/// <para/> Ogni articolo può appartenere a più taxon.
	/// </summary>
	public class ArtTaxonsDb
	{
		public string atx_art_cod { get; set; }
		public int atx_txn_cod { get; set; }
		public DateTime? atx_last_update { get; set; }
		public bool atx_disabled { get; set; }
		public string atx_user { get; set; }

		public string ana_desc1 { get; set; } // Read only 
		public int ana_web { get; set; } // Read only

		public int mer_codice { get; set; } // Read only
		public string mer_desc { get; set; } // Read only

		public int mar_codice { get; set; } // read only
		public string mar_desc { get; set; } // read only

		public string img_data { get; set; } // immagine di default dell'articolo atx_art_cod

		/// <summary>
		/// Costruttore vuoto, chiama DbUtils.Initialize(). Serve per la deserializzazione JSON.
		/// </summary>
		public ArtTaxonsDb()
		{
			ArtTaxonsDb self = this;
			DbUtils.Initialize(ref self);
		}

		/// <summary>
		/// Campi ignorati in fase di join
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() { "ana_desc1", "ana_web", "mar_codice", "mar_desc", "mer_codice", "mer_desc", "img_data" };
		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		/// <summary>
		/// Query per effettuare il join (usato in Search)
		/// </summary>
		private static readonly string JoinQuery = @"
			SELECT arttaxo1.*, COALESCE(mar_codice, 0) AS mar_codice, mar_desc, COALESCE(mer_codice, 0) AS mer_codice, mer_desc, ana_desc1, ana_web, img_data
			FROM admin.arttaxo1 
			LEFT JOIN admin.artanag ON atx_art_cod = ana_codice
			LEFT JOIN admin.catmerc1 ON (ana_mer = mer_codice) 
			LEFT JOIN admin.marchi ON(ana_mar = mar_codice)
			LEFT JOIN admin.artimag2 ON (atx_art_cod = img_codice AND img_formato = 1)";
		public static string GetJoinQuery() => JoinQuery;

		public static string GetTableDescription() => "ArtTaxons";


		/// <summary>
		/// Carica da db un record arttaxo1 corrispondente alla chiave specificata
		/// </summary>
		/// <param name="cmd"> se è null viene allocato intern, se != null viene usato per eseguire la ricerca</param>
		/// <param name="codart"> Codice articolo</param>
		/// <param name="codice"> Codice taxon</param>
		/// <param name="atx"> Riferimento cui scrivere il risultato della query, se null non viene deserializzato nulla</param>
		/// <param name="joined"> If true merge ana_desc1, ana_web, mer_codice, mer_desc, mar_codice, mar_desc, img_data in atx</param>
		/// <param name="writeLock"> Una volta trovato il record, applica il lock per ottenere il lock elevato successivamente in fase di write </param>
		/// <returns>true se la query trova risultati compatibili con la chiave di ricerca</returns>
		public static bool Search(ref OdbcCommand cmd, string codart, int codice, ref ArtTaxonsDb atx, bool joined = false, bool writeLock = false)
		{
			// Ricerca nel caso in cui devo allocare un comando
			if (atx != null) DbUtils.Initialize(ref atx);

			string sql;
			// Caso di Create new query
			if (cmd == null)
			{
				using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand cmd2 = new OdbcCommand()
					{
						Connection = connection
					};
					bool result = Search(ref cmd2, codart, codice, ref atx, joined, writeLock);

					connection.Close();
					return result;
				}
			}
			else
			{
				// Build SQL query string
				if (!joined)
				{
					sql = $"SELECT * FROM admin.arttaxo1 WHERE atx_art_cod = {codart.Trim().SqlQuote()} AND atx_txn_cod = ?";
				}
				else
				{
					// Build a complete join :)
					sql = JoinQuery + $" WHERE atx_art_cod = {codart.Trim().SqlQuote()} AND atx_txn_cod = ?";
				}

				// Per evitare i deadlock facciamo una query in più di selezione con necessità di lock, sia prima di scrivere
				// sia prima di confrontare per vedere se il record è stato modificato prima di scrivere, prima di fare un update o un delete
				if (writeLock && !joined) sql += DbUtils.GetSearchLockString();

				// Formatto la query in modo da renderla compatibile con le query impostate manualmente in CrystalReport
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);

				// Crystal parameters parsing
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				// Execute reader
				var reader = cmd.ExecuteReader();

				bool retval = reader.HasRows;

				// uso il ciclo while perché reader.Read() restituisce falso solo quando non ci sono più righe da leggere, altrimenti non indica quando la query non restituisce righe, ed è quello che mi interessa
				// NOTA: se il campo è join però voglio comunque deserializzare tutti i campi
				while (atx != null && reader.Read())
				{
					DbUtils.SqlRead(ref reader, ref atx, joined ? null : ExcludeFields);
				}
				reader.Close();

				return retval;
			}
		}

		/// <summary>
		/// Writes a record in arttaxo1.
		/// </summary>
		/// <param name="cmd">Comando yet formed</param>
		/// <param name="msg">Tipo di operazione del database</param>
		/// <param name="atx">Riferimento al record da scrivere</param>
		/// <param name="joined">Se true il record viene ricaricato con i campi del join</param>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtTaxonsDb atx, ref object obj, bool joined = false)
		{
			// Format stringhe utente
			DbUtils.Trim(ref atx);
			// Codes are upper-cased before the checks, so lookups and keys use the upper-case
			// form.
			DbUtils.ToUpper(ref atx);

			// Controlli di coerenza
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				ArtTaxonsDb atx_val = new ArtTaxonsDb();
				// Locked read of the stored row: it must precede the timestamp comparison so the
				// row cannot change in between.
				if (!Search(ref cmd, atx.atx_art_cod, atx.atx_txn_cod, ref atx_val, false, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (atx_val.atx_last_update != atx.atx_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Controlli di integrità referenziale
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				// Check dell'esistenca dell'articolo
				ArtAnagDb ana = null;
				// The article must exist before insert, update or bulk insert; a blank code fails
				// here instead of reaching the search, which would otherwise report a match.
				if (String.IsNullOrWhiteSpace(atx.atx_art_cod) || !ArtAnagDb.Search(ref cmd, atx.atx_art_cod, ref ana)) throw new RsaException(RsaException.ArticoloMsg + $" ({atx.atx_art_cod})", RsaException.ArticoloErr);
				// Check dell'esistenca del taxon
				TaxonsDb txn = null;
				// Taxon code 0 is treated as missing and rejected without a query.
				if (atx.atx_txn_cod == 0 || !TaxonsDb.Search(ref cmd, atx.atx_txn_cod, ref txn)) throw new RsaException(RsaException.TaxonsMsg + $" ({atx.atx_txn_cod})", RsaException.TaxonsErr);
			}
			// Writing
			switch (msg)
			{
				// Bulk insert: se il record esiste già viene aggiornato
				case DbMessage.DB_BULK_INS:
					{
						try
						{
							// Join-only fields are excluded so the generated statement names only
							// arttaxo1 columns.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref atx, "admin.arttaxo1", null, ExcludeFields);
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							// On a duplicate key the bulk insert falls back to an update of the
							// existing link, so repeated imports do not fail; bulk insert skips
							// the timestamp check and does not reload.
							if (DbUtils.IsDupKeyErr(e))
							{
								try
								{
									// Aggiorno il record invece che inserirlo
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref atx, "admin.arttaxo1", $"WHERE atx_art_cod = {atx.atx_art_cod.SqlQuote()} AND atx_txn_cod = ?" , ExcludeFields);
									// Added after SqlCommand builds the text because the where
									// clause has one positional placeholder for the taxon code.
									cmd.Parameters.Add("@numero", OdbcType.Int).Value = atx.atx_txn_cod;
									cmd.ExecuteNonQuery();
								}
								catch (OdbcException exc)
								{
									// A duplicate error during the fallback update is reported
									// with both key codes.
									if (DbUtils.IsDupKeyErr(exc))
									{
										// Aggiungo in coda all'eccezione il codice del record duppicato
										throw new RsaException(RsaException.DuplicateMsg + $" ({atx.atx_art_cod} - {atx.atx_txn_cod})", RsaException.DuplicateErr);
									}
									throw;
								}
							}
							else throw;
						}
						break;
					}
				case DbMessage.DB_INSERT:
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref atx, "admin.arttaxo1", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							// The reload runs inside the try, so a failed reload is not mistaken
							// for a duplicate key and its error propagates unchanged.
							Reload(ref cmd, ref atx, joined);
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								// Aggiungo in coda all'eccezione il codice del record duppicato
								throw new RsaException(RsaException.DuplicateMsg + $" ({atx.atx_art_cod} - {atx.atx_txn_cod})", RsaException.DuplicateErr);
							}
							else throw;
						}
						break;
					}
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref atx, "admin.arttaxo1", $"WHERE atx_art_cod = {atx.atx_art_cod.SqlQuote()} AND atx_txn_cod = ?", ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = atx.atx_txn_cod;
					cmd.ExecuteNonQuery();
					// Reloading after the write returns the new last-update value, which the next
					// update must send back to pass the timestamp check.
					Reload(ref cmd, ref atx, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.arttaxo1 WHERE atx_art_cod = {atx.atx_art_cod.SqlQuote()} AND atx_txn_cod = ?");
					cmd.Parameters.Clear();
					// The list is cleared first because the delete text comes from QueryAdapt, not
					// SqlCommand, and needs exactly one parameter.
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = atx.atx_txn_cod;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/// <summary>
		/// Ricarica il dato dopo una scrittura
		/// </summary>
		/// <param name="cmd"> Command yet formed</param>
		/// <param name="atx"> Valore di ritorno</param>
		/// <param name="joined"> Se true ricarica anche i campi del join</param>
		public static void Reload(ref OdbcCommand cmd, ref ArtTaxonsDb atx, bool joined)
		{
			// The record is read back into atx itself, so every field the caller passed is
			// replaced by what the database holds; a missing row is reported as deleted.
			if (!Search(ref cmd, atx.atx_art_cod, atx.atx_txn_cod, ref atx, joined))
			{
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}

	}
}
