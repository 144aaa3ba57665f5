using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Classe di accesso alla tabella (<see cref="TrasportiDb"/>) del tipo trasporto
	/// </summary>
    public class TrasportiDb
    {
		#region Campi del record

		/// <summary>
		/// Campo codice di <see cref="TrasportiDb"/>
		/// </summary>
		public int		tra_codice	 {get; set;}

		/// <summary>
		/// Campo descrizione di <see cref="TrasportiDb"/>
		/// </summary>
		public string	tra_desc	 {get; set;}

		/// <summary>
		/// Campo non fiscale di <see cref="TrasportiDb"/>
		/// </summary>
		public int		tra_nofat	 {get; set;}

		/// <summary>
		/// Campo utente di <see cref="TrasportiDb"/>
		/// </summary>
		public string	tra_user	 {get; set;}

		/// <summary>
		/// Campo ultimo aggiornamento di <see cref="TrasportiDb"/>
		/// </summary>
		public DateTime? tra_last_update {get; set;}

		#endregion

		#region Metodi

		/// <summary>
		/// Contructor
		/// </summary>
		public TrasportiDb()
        {
			// DbUtils.Initialize takes a ref argument, and "this" cannot be passed by ref, so a
			// local copy of the reference is used.
			TrasportiDb tra = this;
            DbUtils.Initialize(ref tra, false);
		}

		/// <summary>
		/// Ritorna la descrizione della tabella (<see cref="TrasportiDb"/>) causali
		/// </summary>
		/// <returns>La descrizione della tabella</returns>
		public static string GetTableDescription()
		{ 
			return "Causali Trasporto";
		}

		/// <summary>
		/// Ricerca dei causali di trasporto (<see cref="TrasportiDb"/>) per codice
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la ricerca; se null verrà utilizzata una nuova connessione ODBC</param>
		/// <param name="codice">Chiave di ricerca</param>
		/// <param name="tra"><see cref="TrasportiDb"/> dove copiare i dati trovati; se codice è 0 non verrà fatta alcuna ricerca e <paramref name="tra"/> non verrà inizializzata</param>				
		/// <param name="writeLock">Se abilitare le letture bloccanti (WITH (UPDLOCK))</param>
		/// <returns>True se la ricerca ha restituito almeno una riga</returns>
		public static bool	Search(ref OdbcCommand cmd, int codice, ref TrasportiDb tra, bool writeLock = false)
		{
			// The target is reset first, so on a miss the caller gets initialized defaults rather
			// than the previous row's values.
			if (tra != null) {
				DbUtils.Initialize(ref tra, false);
			}

			// Code 0 means "no search": this returns true without a query and leaves a non-null
			// target freshly initialized.
			if (codice == 0)
				return true;

			// A null command opens a private read-only connection that is closed before returning,
			// so any writeLock requested here locks nothing the caller can rely on.
			if (cmd == null)
			{
				using (OdbcConnection oCon = new OdbcConnection(DbUtils.GetConnectionString(0))) 
				{			
					oCon.Open();

					OdbcCommand locCmd = new OdbcCommand {
						Connection = oCon
					};

					bool result = Search(ref locCmd, codice, ref tra, writeLock);

					oCon.Close();
					return result;
				}
			}

			// Composizione della query di select
			string sqlCommand = "SELECT * FROM admin.trasport WHERE tra_codice = ?";

			if (writeLock) {
				sqlCommand += DbUtils.GetSearchLockString(); 
			}
			cmd.CommandText	 = DbUtils.QueryAdapt(sqlCommand, 1);			
			// Clearing the parameters matters because Write reuses one command for several
			// statements, so stale parameters from an earlier call would shift the positional "?"
			// bindings.
			cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            // Trovato reflects HasRows even when tra is null, so a caller can test existence
            // without copying data; with several matching rows the last one read wins.
            OdbcDataReader reader = cmd.ExecuteReader();
			bool trovato = reader.HasRows;
            while (tra != null && reader.Read())
			{
                DbUtils.SqlRead(ref reader, ref tra, null);
			}
			reader.Close();

			return trovato;
		}

		/// <summary>
		/// Scrittura dei dati della tabella (<see cref="TrasportiDb"/>) causali 
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la scrittura</param>
		/// <param name="msg"><see cref="DbMessage"/> per sapere la tipologia della scrittura</param>
		/// <param name="tra"><see cref="TrasportiDb"/> con i dati da scrivere nella tabella</param>
		/// <param name="joined">True se è una scrittura delle tabelle in join</param>
		public static void	Write(ref OdbcCommand cmd, DbMessage msg, ref TrasportiDb tra, ref dynamic obj, bool joined = false)
		{
			DbUtils.Trim		(ref tra);
			DbUtils.ToUpper		(ref tra);

			// Se la funzione deve eseguire una operazione in write verifico se il dato sia stato cancellato o modificato da altri prima di proseguire
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || 
				msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				// The current row is reread with the update lock through the caller's command, so
				// the check and the following write happen under the same lock.
				TrasportiDb newTra = new TrasportiDb();
				if (!Search(ref cmd, tra.tra_codice, ref newTra, true)) {
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				// Optimistic concurrency: the caller must send back the tra_last_update value it
				// read, and any difference, including null against a value, rejects the write.
				if (newTra.tra_last_update != tra.tra_last_update) {
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			// controlli degli input
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS) {
				if (string.IsNullOrWhiteSpace(tra.tra_desc)) {
					throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : desc", tra.tra_codice), RsaException.CampoObbligatorioErr);
				}
			}

			// Gestione delle diverse casistiche
			switch (msg) 
			{
				// Bulk insert is an upsert: a duplicate key turns the insert into an update of the
				// same code, and a duplicate from that update is reported as a duplicate error.
				case DbMessage.DB_BULK_INS:
					try 
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tra, "admin.trasport");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex) 
					{
						if (DbUtils.IsDupKeyErr(ex)) {
							try 
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tra, "admin.trasport", 
									"WHERE tra_codice = ?");
                                // The key parameter is added after SqlCommand has built the SET
                                // parameters, so it binds to the final "?" of the WHERE clause.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = tra.tra_codice;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException ex1) 
							{
								if (DbUtils.IsDupKeyErr(ex1)) 
								{
									throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", tra.tra_codice), RsaException.DuplicateErr);
								} 
								else 
								{throw;}
							}
						} 
						else 
						{throw;}
					}
					break;

				case DbMessage.DB_INSERT: // Se è una insert
					// On a duplicate key the code is incremented and the insert retried until it
					// succeeds; for example, with codes 5 and 6 taken, an insert of 5 ends as 7.
					// Other ODBC errors stop the loop.
					while (true) 
					{
						try 
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tra, "admin.trasport");
							cmd.ExecuteNonQuery();
							// Reload is inside the try block, so a duplicate-key error raised by
							// it would also trigger another retry.
							Reload(ref cmd, ref tra); // Ricarica i dati inseriti (per prendere il contatore)
						} 
						catch (OdbcException ex) 
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								tra.tra_codice++; // contatore chiave primaria per gestione in un solo passaggio degli errori di duplicazione
								continue;
							}
							else
								throw;
						}

						break;
					}
					break;

				case DbMessage.DB_UPDATE : // Se bisogna fare una update
				case DbMessage.DB_REWRITE:
					cmd.CommandText	= DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tra, "admin.trasport", "WHERE tra_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = tra.tra_codice;

					cmd.ExecuteNonQuery();
					// Reload overwrites tra with the stored row, returning the new tra_last_update
					// that the next write must present.
					Reload(ref cmd, ref tra); // Ricarica i dati inseriti (per prendere il contatore)

					break;

				case DbMessage.DB_DELETE : // Se bisogna fare una delete
				case DbMessage.DB_CLEAR:

					// Verifichiamo se il codice è già utilizzato nella tabella fatture
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_tra = ?",0);
					cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tra.tra_codice;
					// Deleting is refused while any invoice row in fatture2 still references this
					// code.
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// delete della tabella
					cmd.CommandText	 = DbUtils.QueryAdapt("DELETE FROM admin.trasport WHERE tra_codice = ?",0);
					cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tra.tra_codice;
					cmd.ExecuteNonQuery();

					break;

			}   // end Switch

		}

		/// <summary>
		/// Reload delle causali di trasporto - utilizzato per riassegnare 
		/// parametri relativi alla auto-progressione della chiave primaria;
		/// quando bisogna riassegnare i valori a <paramref name="tra"/> 
		/// si passa anche di qui per ricaricare la struttura
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la ricarica</param>
		/// <param name="tra">Dati del tipo (<see cref="TrasportiDb"/>) da ricaricare</param>
		public static void		Reload(ref OdbcCommand cmd, ref TrasportiDb tra)
		{
			// Reload searches without a lock, using the caller's command and current code, and
			// treats a missing row as deleted.
			if (!Search(ref cmd, tra.tra_codice, ref tra)) {
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}
		#endregion
	}
}
