using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net.Http;
using System.Web.Http.Results;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Un record del database relativo ad un record della distinta base. I record della distinta servono a definire la distinta di un articolo semplice e nonVariabile (cioè un articolo che non rientra in un gruppo di varianti).
	/// Un record della distinta definisce un collegamento tra l'articolo di una riga d'ordine (o codice padre, dis_master) e un componente (dis_slave), che eventualmente dovrà essere inserito in un'altra riga d'ordine. \
	/// ATTENZIONE la quantità nella distinta definisce quanti pezzi dell'articolo padre sono contenuti in un singolo articolo componente, non il contrario.\n
	/// Es: se chiedo la distinta di "CONFEZIONE PASTA KG.2" trovo un record così composto
	/// dis_master = "CONFEZIONE PASTA KG2", dis_slave = "SALSA KG2", dis_qta = 1 e dis_idx = 1.
	/// Questo record significa che nella confezione da 2 kg di pasta è già contenuta una confezione da 2 kg di salsa, che dovrà quindi essere tolta dall'ordine.
	/// </summary>
	public class DistintaDb
	{
		public string dis_master { get; set; } // Codice articolo master (testata)
		public string dis_slave { get; set; } // Codice articolo slave (dettaglio)
		public double dis_qta { get; set; } // Quanti pezzi di articolo dis_master contiene dis_slave
		public double dis_sfrido { get; set; } // Sfrido
		public double dis_prezzo { get; set; } // Prezzo dello slave
		public int dis_idx { get; set; } // Indice distinta
		public double dis_qta_prod { get; set; }
		public string dis_user { get; set; } // Ultimo utente che ha modificato il record
		public DateTime? dis_last_update { get; set; } // Data di ultima modifica

		public string mas_desc { get; set; } // Descrizion master (read only)
		public string sla_desc { get; set; } // Descrizione slave (read only)
		public string cod_fornitore { get; set; } // Codice fornitore slave
		public int mis_cod { get; set; } // Misura slave
		public string mis_desc { get; set; } // Misura desc slave
		public string mis_abbr { get; set; } // Misura abbreviazioni slave

		public string img_data_mas { get; set; } // Immagine del master
		public string img_data_sla { get; set; } // Immagine dello slave

		/// <summary>
		/// Costruttore vuoto, chiama DbUtils.Initialize(). Serve per la deserializzazione JSON.
		/// </summary>
		public DistintaDb()
		{
			DistintaDb self = this;
			DbUtils.Initialize(ref self);
		}

		/// <summary>
		/// Campi ignorati in fase di join
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() { "mas_desc", "sla_desc", "cod_fornitore", "mis_cod", "mis_desc", "mis_abbr", "img_data_mas", "img_data_sla" };

		/// <summary>
		/// Query per effettuare il join (usato in Search)
		/// </summary>
		private static readonly string JoinQuery = @"
			SELECT distinta.*, m.ana_desc1 AS mas_desc, s.ana_desc1 AS sla_desc, s.ana_cod_fornitore AS cod_fornitore, s.ana_mis AS mis_cod, mis_desc, mis_abbr, img_mas.img_data AS img_data_mas, img_sla.img_data AS img_data_sla 
			FROM admin.distinta
			LEFT JOIN admin.artanag AS m ON dis_master = m.ana_codice
			LEFT JOIN admin.artanag AS s ON dis_slave = s.ana_codice
			LEFT JOIN admin.misure ON s.ana_mis = mis_codice
			LEFT JOIN admin.artimag2 AS img_mas ON (dis_master = img_mas.img_codice AND img_mas.img_formato = 1)
			LEFT JOIN admin.artimag2 AS img_sla ON (dis_slave = img_sla.img_codice AND img_sla.img_formato = 1)
		";

		public static string GetTableDescription() => "Distinta";
		public static string GetJoinQuery() => JoinQuery;
		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		/// <summary>
		/// Ottiene il record richiesto dalla base dati
		/// </summary>
		/// <param name="cmd">Comando yet formed con connessione aperta, se null viene aperta una nuova connessione.</param>
		/// <param name="master"> Codice del master</param>
		/// <param name="slave"> Codice dello slave</param>
		/// <param name="idx"> Indice distinta</param>
		/// <param name="dis"> Reference to distinta</param>
		/// <param name="joined"> If true merge mas_desc, sla_desc, cod_fornitore, mis_cod, mis_desc, mis_abbr, img_data_mas, img_data_sla in dis</param> 
		/// <param name="writeLock">If true the database record is locked (FIFO lock). Only works if !joined</param>
		/// <returns> true on success, false if no record match the query.</returns>
		public static bool Search(ref OdbcCommand cmd, string master, string slave, int idx, ref DistintaDb dis, bool joined, bool writeLock = false)
		{
			if (dis != null) DbUtils.Initialize(ref dis);
			// A blank master or slave returns true with no query, so callers cannot tell it from a
			// found record; dis stays only initialized.
			if (String.IsNullOrWhiteSpace(master)) return true;
			if (String.IsNullOrWhiteSpace(slave)) return true;

			string sql;
			// Caso di Create new query
			if (cmd == null)
			{
				// With no command a private connection is opened, the search recurses once with
				// it, and the connection is closed before returning, so no lock taken here
				// outlives the call.
				using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand cmd2 = new OdbcCommand()
					{
						Connection = connection
					};

					bool result = Search(ref cmd2, master, slave, idx, ref dis, joined, writeLock);

					connection.Close();
					return result;
				}
			}
			else
			{
				// Build SQL query string
				if (!joined)
				{
					// The codes go into the SQL text through SqlQuote while idx goes as a
					// positional parameter; the parameter list is cleared and refilled below so
					// only this one value binds.
					sql = $"SELECT * FROM admin.distinta WHERE dis_master = {master.SqlQuote()} AND dis_slave = {slave.SqlQuote()} AND dis_idx = ?";
				}
				else
				{
					// Build a complete join :)
					sql = JoinQuery + $" WHERE dis_master = {master.SqlQuote()} AND dis_slave = {slave.SqlQuote()} AND dis_idx = ?";
				}
				// Per evitare i deadlock facciamo una query in più di selezione con necessità di lock, sia prima di scrivere
				// sia prima di confrontare per vedere se il record è stato modificato prima di scrivere, prima di fare un update o un delete
				if (writeLock && !joined) sql += DbUtils.GetSearchLockString();

				// Formatto la query in modo da renderla compatibile con le query impostate manualmente in CrystalReport
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);

				// Crystal parameters parsing
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@idx", OdbcType.Int).Value = idx;

				// Execute reader
				var reader = cmd.ExecuteReader();

				// HasRows is read before the loop because the loop also stops when dis is null,
				// and the caller still needs to know whether a row exists.
				bool retval = reader.HasRows;
				// uso il ciclo while perché reader.Read() restituisce falso solo quando non ci sono più righe da leggere, altrimenti non indica quando la query non restituisce righe, ed è quello che mi interessa
				while (dis != null && reader.Read()) // se passo un riferimento null a dis significa che non mi serve la deserializzazione
				{
					// The plain query skips the join-only fields, which keep the values set by
					// Initialize; the joined query fills every property.
					if (!joined)
						DbUtils.SqlRead(ref reader, ref dis, ExcludeFields);
					else
						DbUtils.SqlRead(ref reader, ref dis); // Nel caso di join non escludo colonne
				}
				// The reader is closed before returning so the same command can run the next
				// statement.
				reader.Close();

				return retval;
			}
		}

	}
}
