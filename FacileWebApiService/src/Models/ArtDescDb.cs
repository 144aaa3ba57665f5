using System;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
	public class ArtDescDb
	{
		public string ard_codart { get; set; }
		public string ard_codnaz { get; set; }
		public string ard_desc1 { get; set; }
		public string ard_desc2 { get; set; }
		public string ard_user { get; set; }
		public DateTime? ard_created_at { get; set; }
		public DateTime? ard_last_update { get; set; }

		/// <summary>
		/// Costruttore vuoto, chiama DbUtils.Initialize(). Serve per la deserializzazione JSON.
		/// </summary>
		public ArtDescDb()
		{
			ArtDescDb self = this;
			DbUtils.Initialize(ref self);
		}

		public static string GetTableDescription() => "Descrizione Articoli";

		/// <summary>
		/// Usato da ArtAnagService per caricare la descrizione di un articolo
		/// </summary>
		/// <param name="cmd"> Comando yet formed, se null viene aperta una nuova connessione</param>
		/// <param name="ana"> Record dell'anagrafica articoli</param>
		/// <param name="codNaz"> Codice della nazione</param>
		/// <param name="ard"> The refecence to the object where to write, if ard = null a new object is allocated</param>
		public static void GetArtDesc(ref OdbcCommand cmd, ArtAnagDb ana, string codNaz, ref ArtDescDb ard)
		{
			// The record starts from the master article descriptions, so an Italian code or a
			// missing translation returns those.
			if (ard == null) ard = new ArtDescDb();
			DbUtils.Initialize(ref ard);

			ard.ard_codart = ana.ana_codice;
			ard.ard_codnaz = codNaz;
			ard.ard_desc1 = ana.ana_desc1;
			ard.ard_desc2 = ana.ana_desc2;
			// For other languages a found artdesc row replaces the whole object, not just the two
			// descriptions.
			if (!IsItalian(codNaz))
			{
				ArtDescDb an_ard = new ArtDescDb();
				if (Search(ref cmd, ana.ana_codice, codNaz, ref an_ard))
				{
					ard = an_ard;
				}
			}
		}


		/// <summary>
		/// Carica da DB il record artdesc alla chiave specificata
		/// </summary>
		/// <param name="cmd"> Comando yet formed, se null viene aperta una nuova connessione</param>
		/// <param name="codArt"> Codice articolo</param>
		/// <param name="codNaz"> Codice della nazione</param>
		/// <param name="ard"> Riferimento cui scrivere il risultato della query</param>
		/// <param name="writeLock"> Se true aggiunge alla query la stringa di lock del record, usato da Write prima di scrivere</param>
		/// <returns> true se la query trova record matching con la chiave di ricerca (false o eccezioni se il db fallisce)</returns>
		public static bool Search(ref OdbcCommand cmd, string codArt, string codNaz, ref ArtDescDb ard, bool writeLock = false)
		{
			// codArt is trimmed without a null check, so a null article code throws here, while a
			// null codNaz just makes the search return true.
			string codArtTrim = codArt.Trim();
			string codNazTrim = codNaz?.Trim();

			// Nel caso di uso condiviso non devo inizializzare ard
			if (ard != null)
			{
				DbUtils.Initialize(ref ard);
			}

			// Empty keys return true without touching the database, so Write on a record with a
			// blank key passes the existence check.
			if (String.IsNullOrWhiteSpace(codArtTrim)) return true;
			if (String.IsNullOrWhiteSpace(codNazTrim)) return true;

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

					// The already trimmed codes are passed on, so the recursive call trims again
					// harmlessly.
					bool result = Search(ref cmd2, codArtTrim, codNazTrim, ref ard, writeLock);

					connection.Close();
					return result;
				}
			}
			else // Reuse query
			{
				sql = $"SELECT * FROM admin.artdesc WHERE ard_codart = {codArtTrim.SqlQuote()} AND ard_codnaz = {codNazTrim.SqlQuote()}";
				if (writeLock)
				{
					sql += DbUtils.GetSearchLockString();
				}

				// Aggiustamenti alla query per renderla Crystal compatibile
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
				// No positional parameters are used, so the list is cleared to drop any left from
				// a previous statement on the shared command.
				cmd.Parameters.Clear();

				// Eseguo la query e leggo i dati
				var reader = cmd.ExecuteReader();

				bool retval = reader.HasRows;

				// uso il ciclo while perché reader.Read() restituisce falso solo quando non ci sono più righe da leggere, 
				// altrimenti non indica quando la query non restituisce righe, ed è quello che mi interessa
				while (ard != null && reader.Read()) // se passo un riferimento null a ard significa che non mi serve la deserializzazione
				{
					DbUtils.SqlRead(ref reader, ref ard);
				}
				reader.Close();

				return retval;
			}
		}

		/// <summary>
		/// Writes a record in artdesc.
		/// </summary>
		/// <param name="cmd">Comando yet formed</param>
		/// <param name="msg">Tipo di operazione del database</param>
		/// <param name="ard">Riferimento al record da scrivere</param>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtDescDb ard, ref object obj, bool joined = false)
		{
			// Format stringhe utente
			DbUtils.Trim(ref ard);

			// Controlli di coerenza
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_RIMUOVI || msg == DbMessage.DB_REWRITE)
			{
				ArtDescDb ard_val = new ArtDescDb();
				// The locked read must come before the timestamp comparison, so no other writer
				// can change the row between the check and the write.
				if (!Search(ref cmd, ard.ard_codart, ard.ard_codnaz, ref ard_val, writeLock: true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				// Optimistic check: the caller must send back the ard_last_update it read; any
				// difference, including null against a value, rejects the write.
				if (ard_val.ard_last_update != ard.ard_last_update)
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}
			// Writing
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					{
						try
						{
							// A duplicate key on insert is turned into the application duplicate
							// error; other ODBC errors pass through unchanged.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ard, "admin.artdesc");
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
							}
							else throw;
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// Rewrite is written exactly as an update, after the same locked existence and
					// timestamp check.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ard, "admin.artdesc", $"WHERE ard_codart = {ard.ard_codart.SqlQuote()} AND ard_codnaz = {ard.ard_codnaz.SqlQuote()}" );
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.artdesc WHERE ard_codart = {ard.ard_codart.SqlQuote()} AND ard_codnaz = {ard.ard_codnaz.SqlQuote()}");
					cmd.Parameters.Clear();
					cmd.ExecuteNonQuery();
					break;
			}
		}

	}
}
