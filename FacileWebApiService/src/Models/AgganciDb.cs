using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using RSA = FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Record of the admin.agganci1 table, keyed by supplier, customer and recipient; the three
	/// trailing description fields come only from the join query.
	/// </summary>
	public class AgganciDb
	{
		public int agg_forn { get; set; }
		public int agg_cli { get; set; }
		public int agg_dst { get; set; }
		public string agg_codice { get; set; }
		public float agg_comp_nos { get; set; }
		public float agg_comp_age { get; set; }
		public string agg_codfor { get; set; }
		public string agg_codsoc { get; set; }
		public string agg_user { get; set; }
		public DateTime? agg_last_update { get; set; }

		// dati extra della relazione
		public string for_desc { get; set; }
		public string cli_desc { get; set; }
		public string dst_desc { get; set; }


		/// <summary>
		/// Description columns exist only in the join result, so they are skipped when building
		/// insert or update statements and when reading a plain row.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>()
		{
			"for_desc",
			"cli_desc",
			"dst_desc",
		};

		/// <summary>
		/// Left joins keep the link row even when the related customer, supplier or recipient row
		/// is gone; its description then reads as null.
		/// </summary>
		private static readonly string JoinQuery =
		@"
		SELECT agganci1.*, for_desc, cli_desc, dst_desc
		FROM admin.agganci1
		LEFT JOIN admin.clienti1 ON agg_cli = cli_codice
		LEFT JOIN admin.fornito1 ON agg_forn = for_codice
		LEFT JOIN admin.destina1 ON agg_dst = dst_codice";



		/// <summary>
		/// Runs the shared initializer on a fresh instance, so a new record starts out the same way
		/// Search leaves a reused one.
		/// </summary>
		public AgganciDb()
		{
			AgganciDb t = this;
			DbUtils.Initialize<AgganciDb>(ref t);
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
		- codFor, codCli, codDst:	chiavi di ricerca
		- agg:				se =null cerca solo, altrimenti compila questo record in caso di successo
		- joined:			se =true restituisce il join a tabelle collegate
		- writeLock:		se =true apre in transazione con lock
		------------------------------------------------------------------------- */

		public static bool Search(ref OdbcCommand cmd, int codFor, int codCli, int codDst, ref AgganciDb agg, bool joined = false, bool writeLock = false)
		{
			// azzera eventuale oggetto destinazione
			if (agg != null)
				DbUtils.Initialize<AgganciDb>(ref agg);

			// non consente di cercare tutto
			if (codFor == 0 && codCli == 0 && codDst == 0)
				return true;

			// cerca usando una connessione locale
			if (cmd == null)
			{
				using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				conn.Open();
				OdbcCommand cmd1 = new OdbcCommand { Connection = conn };
				bool ret1 = AgganciDb.Search(ref cmd1, codFor, codCli, codDst, ref agg, joined, writeLock);
				conn.Close();
				return ret1;
			}

			// crea la query di ricerca
			string query;
			// The joined query gets no lock clause, so a joined search never takes the write lock
			// even when writeLock is true.
			if (!joined)
				query = "SELECT * FROM admin.agganci1 WHERE agg_forn = ? AND agg_cli = ? AND agg_dst = ?";
			else
				query = JoinQuery + " WHERE agg_forn = ? AND agg_cli = ? AND agg_dst = ?";

			// aggiunge in fondo il lock di scrittura
			if (writeLock && !joined)
				query += DbUtils.GetSearchLockString();

			// The query is adapted to the configured database dialect before its three positional
			// parameters are bound in key order.
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			cmd.Parameters.Clear();

			cmd.Parameters.Add("@for", OdbcType.Int).Value = codFor;
			cmd.Parameters.Add("@cli", OdbcType.Int).Value = codCli;
			cmd.Parameters.Add("@dst", OdbcType.Int).Value = codDst;

			// esegue la query
			var rd = cmd.ExecuteReader();

			// legge il risultato
			bool found = rd.HasRows;
			// Leaves rd.HasRows as the result when agg is null, so a search without a target
			// record still reports existence.
			while (agg != null && rd.Read())
			{
				// The joined read fills the description fields too; the plain read skips them
				// because those columns are absent from agganci1.
				if (joined)
					DbUtils.SqlRead(ref rd, ref agg);
				else
					DbUtils.SqlRead(ref rd, ref agg, ExcludeFields);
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

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AgganciDb agg, ref object obj, bool joined = false)
		{
			// regolarizza gli spazi e arrotonda i numeri
			DbUtils.Trim<AgganciDb>(ref agg);

			// controllo del record esistente
			switch (msg)
			{
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_REWRITE:

					// cerca per controllare eventuale variazione
					AgganciDb exist = new AgganciDb();
					// The existing row is read with a write lock and without the join, so the
					// timestamp check below and the write that follows see the same row.
					if (!AgganciDb.Search(ref cmd, agg.agg_forn, agg.agg_cli, agg.agg_dst, ref exist, false, true))
						throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);

					// controlla la data di ultima modifica
					if (exist.agg_last_update != agg.agg_last_update)
						throw new RSA(RSA.ModifiedMsg, RSA.ModifiedErr);
					break;
			}

			// controlli di integrità
			switch (msg)
			{
				// Every key must point to an existing supplier, customer and recipient; a zero key
				// fails here unless the related table holds a row with code zero.
				case DbMessage.DB_INSERT:
				case DbMessage.DB_UPDATE:

					// controlla l'esistenza del fornitore
					FornitoriDb for1 = null;
					if (!FornitoriDb.Search(ref cmd, agg.agg_forn, ref for1))
						throw new RSA(RSA.FornitoriMsg, RSA.FornitoriErr);

					// controlla l'esistenza del cliente
					ClientiDb cli1 = null;
					if (!ClientiDb.Search(ref cmd, agg.agg_cli, ref cli1))
						throw new RSA(RSA.ClientiMsg, RSA.ClientiErr);

					// controlla l'esistenza del destinatario
					DestinatariDb dst1 = null;
					if (!DestinatariDb.Search(ref cmd, agg.agg_dst, ref dst1))
						throw new RSA(RSA.DestinMsg, RSA.DestinErr);
					break;
			}

			// scrittura record
			switch (msg)
			{
				case DbMessage.DB_INSERT:

					try
					{
						// Key duplicates are reported as a domain error, and any other ODBC error
						// is rethrown unchanged.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref agg, "admin.agganci1", null, ExcludeFields);
						cmd.ExecuteNonQuery();
						// Reload overwrites agg with the stored row, so server-set fields such as
						// the timestamp come back to the caller.
						Reload(ref cmd, ref agg, joined);
					}
					catch (OdbcException exc)
					{
						// controlla se è un errore di chiave primaria duplicata
						if (DbUtils.IsDupKeyErr(exc))
							throw new RSA(RSA.DuplicateMsg, RSA.DuplicateErr);

						// passa l'eccezione
						throw;
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					// SqlCommand builds the SET parameters, so the three WHERE parameters are
					// appended after them in the same order as the placeholders.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref agg, "admin.agganci1", "WHERE agg_forn = ? AND agg_cli = ? AND agg_dst = ?", ExcludeFields);
					cmd.Parameters.Add("@for", OdbcType.Int).Value = agg.agg_forn;
					cmd.Parameters.Add("@cli", OdbcType.Int).Value = agg.agg_cli;
					cmd.Parameters.Add("@dst", OdbcType.Int).Value = agg.agg_dst;
					cmd.ExecuteNonQuery();
					// An update that hits no row surfaces here as a deleted error from Reload.
					Reload(ref cmd, ref agg, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					// Delete clears parameters first because the command may still hold those of
					// the earlier lock search.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.agganci1 WHERE agg_forn = ? AND agg_cli = ? AND agg_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@for", OdbcType.Int).Value = agg.agg_forn;
					cmd.Parameters.Add("@cli", OdbcType.Int).Value = agg.agg_cli;
					cmd.Parameters.Add("@dst", OdbcType.Int).Value = agg.agg_dst;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		/* ------------------------------------------------------------------------
		ricaricamento record

		- cmd:					connessione database tornata da chiamata insert
		- agg (ref):			istanza da aggiornare
		- joined:				se =true restituisce il join a tabelle collegate
		------------------------------------------------------------------------- */

		public static void Reload(ref OdbcCommand cmd, ref AgganciDb agg, bool joined)
		{
			// Search is called with agg as the target, so the instance is reset and refilled; if
			// the row is missing, a deleted error is thrown.
			if (!AgganciDb.Search(ref cmd, agg.agg_forn, agg.agg_cli, agg.agg_dst, ref agg, joined))
				throw new RSA(RSA.DeletedMsg, RSA.DeletedErr);
		}
	}
}
