using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using RSA = FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Record of admin.artagg, linking an article to a customer or supplier code; ara_rel says
	/// which one ara_cli refers to.
	/// </summary>
	public class ArtAgganciDb
	{
		public int ara_rel { get; set; }
		public string ara_codart { get; set; }
		public int ara_cli { get; set; }
		public string ara_old_artcli { get; set; }
		public string ara_user { get; set; }
		public DateTime? ara_last_update { get; set; }
		public string ara_artcli { get; set; }

		// dati extra della relazione
		public string cli_desc { get; set; }
		public string ana_desc1 { get; set; }


		/// <summary>
		/// Description columns come only from the join, so they are excluded from writes and from
		/// the plain read.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>()
		{
			"cli_desc",
			"ana_desc1",
		};

		/// <summary>
		/// The article join matches the uppercased article code, since Write uppercases text fields
		/// before storing them.
		/// </summary>
		private static readonly string JoinQuery =
		@"
		SELECT artagg.*, cli_desc, ana_desc1
		FROM admin.artagg
		LEFT JOIN admin.clienti1 ON ara_cli = cli_codice
		LEFT JOIN admin.artanag ON ara_codart = ana_codice";



		public ArtAgganciDb()
		{
			ArtAgganciDb t = this;
			DbUtils.Initialize<ArtAgganciDb>(ref t);
		}

		// serve a restituire la query di join
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		// serve a restituire la lista di campi inutilizzabili nelle operazioni di inserimento
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}


		/* ------------------------------------------------------------------------
		ricerca di una riga della tabella dato il codice primario

		restituisce true o false, in caso di errore scatena eccezioni

		- cmd:				comando di database per operare sulla tabella, se mandato a null apre
							una connessione locale poi la chiude al termine
		- codart:			codice dell'articolo
		- rel:				relazione tra codart e codclf 0=cliente,1=fornitore
		- codclf:			codice del cliente o del fornitore
		- ara:				se =null cerca solo, altrimenti compila questo record in caso di successo
		- joined:			se =true restituisce il join a tabelle collegate
		- writeLock:		se =true apre in transazione con lock
		------------------------------------------------------------------------- */

		public static bool Search(ref OdbcCommand cmd, string codArt, int rel, int codclf, ref ArtAgganciDb ara, bool joined = false, bool writeLock = false)
		{
			// azzera eventuale oggetto destinazione
			if (ara != null)
				DbUtils.Initialize<ArtAgganciDb>(ref ara);

			// cerca usando una connessione locale
			if (cmd == null)
			{
				using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				conn.Open();
				OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
				bool ret1 = ArtAgganciDb.Search(ref cmd1, codArt, rel, codclf, ref ara, joined, writeLock);
				conn.Close();
				return ret1;
			}

			// crea la query di ricerca
			string query;
			if (!joined)
				query = "SELECT * FROM admin.artagg WHERE ara_codart = ? AND ara_rel = ? AND ara_cli = ?";
			else
				query = JoinQuery + " WHERE ara_codart = ? AND ara_rel = ? AND ara_cli = ?";

			// aggiunge in fondo il lock di scrittura
			if (writeLock && !joined)
				query += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			cmd.Parameters.Clear();

			// A null article code is bound as an empty string, so the parameter never carries a
			// null value.
			cmd.Parameters.Add("@codart", OdbcType.VarChar).Value = codArt ?? string.Empty;
			cmd.Parameters.Add("@rel", OdbcType.Int).Value = rel;
			cmd.Parameters.Add("@cod", OdbcType.Int).Value = codclf;

			// esegue la query
			var rd = cmd.ExecuteReader();

			// legge il risultato
			bool found = rd.HasRows;
			while (ara != null && rd.Read())
			{
				if (joined)
					DbUtils.SqlRead(ref rd, ref ara);
				else
					DbUtils.SqlRead(ref rd, ref ara, ExcludeFields);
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

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtAgganciDb ara, ref object obj, bool joined = false)
		{
			// regolarizza gli spazi e arrotonda i numeri
			DbUtils.Trim<ArtAgganciDb>(ref ara);
			// Uppercasing happens before the lock search and the write, so all three use the same
			// normalized article code as the stored row.
			DbUtils.ToUpper<ArtAgganciDb>(ref ara);

			// controllo del record esistente
			switch (msg)
			{
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_REWRITE:

					// cerca per controllare eventuale variazione
					ArtAgganciDb exist = new ArtAgganciDb();
					if (!ArtAgganciDb.Search(ref cmd, ara.ara_codart, ara.ara_rel, ara.ara_cli, ref exist, false, true))
						throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);

					// controlla la data di ultima modifica
					if (exist.ara_last_update != ara.ara_last_update)
						throw new RSA(RSA.ModifiedMsg, RSA.ModifiedErr);
					break;
			}

			// controlli di integrità
			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_UPDATE:

					// controlla l'esistenza dell'articolo
					ArtAnagDb art1 = null;
					// The article must exist whatever the relation type; ara_rel 0 checks ara_cli
					// against customers and 1 against suppliers.
					if (!ArtAnagDb.Search(ref cmd, ara.ara_codart, ref art1))
						throw new RSA(RSA.ArticoloMsg, RSA.ArticoloErr);

					// tipo cliente
					if (ara.ara_rel == 0)
					{
						// controlla l'esistenza del cliente
						ClientiDb cli1 = null;
						if (!ClientiDb.Search(ref cmd, ara.ara_cli, ref cli1))
							throw new RSA(RSA.ClientiMsg, RSA.ClientiErr);
					}

					// tipo fornitore
					if (ara.ara_rel == 1)
					{
						// controlla l'esistenza del fornitore
						FornitoriDb for1 = null;
						if (!FornitoriDb.Search(ref cmd, ara.ara_cli, ref for1))
							throw new RSA(RSA.FornitoriMsg, RSA.FornitoriErr);
					}
					break;
			}

			// scrittura record
			switch (msg)
			{
				case DbMessage.DB_INSERT:

					try
					{
						cmd.CommandText = DbUtils.SqlCommand<ArtAgganciDb>(ref cmd, DbMessage.DB_INSERT, ref ara, "admin.artagg", null, ExcludeFields);
						cmd.ExecuteNonQuery();
						Reload(ref cmd, ref ara, joined);
					}
					catch (OdbcException exc)
					{
						// controlla se è un errore di chiave primaria duplicata
						if (DbUtils.IsDupKeyErr(exc))
							throw new RSA(RSA.DuplicateMsg, RSA.DuplicateErr);

						// passa l'eccezione
						throw;
					};
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					// The WHERE parameters follow those built by SqlCommand, in the order article,
					// relation, code.
					cmd.CommandText = DbUtils.SqlCommand<ArtAgganciDb>(ref cmd, DbMessage.DB_UPDATE, ref ara, "admin.artagg", "WHERE ara_codart = ? AND ara_rel = ? AND ara_cli = ?", ExcludeFields);
					cmd.Parameters.Add("@codart", OdbcType.VarChar).Value = ara.ara_codart ?? string.Empty;
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = ara.ara_rel;
					cmd.Parameters.Add("@cod", OdbcType.Int).Value = ara.ara_cli;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref ara, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artagg WHERE ara_codart = ? AND ara_rel = ? AND ara_cli = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codart", OdbcType.VarChar).Value = ara.ara_codart ?? string.Empty;
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = ara.ara_rel;
					cmd.Parameters.Add("@cod", OdbcType.Int).Value = ara.ara_cli;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		/* ------------------------------------------------------------------------
		ricaricamento record

		- cmd:					connessione database tornata da chiamata insert
		- ara (ref):			istanza da aggiornare
		- joined:				se =true restituisce il join a tabelle collegate
		------------------------------------------------------------------------- */

		public static void Reload(ref OdbcCommand cmd, ref ArtAgganciDb ara, bool joined)
		{
			// A deleted error is thrown if the row cannot be read back after the write.
			if (!ArtAgganciDb.Search(ref cmd, ara.ara_codart, ara.ara_rel, ara.ara_cli, ref ara, joined))
				throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);
		}
	}
}
