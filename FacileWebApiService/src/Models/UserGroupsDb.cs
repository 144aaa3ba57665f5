using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Classe di accesso alla tabella (<see cref="UserGroupsDb"/>) dei gruppi degli utenti
	/// </summary>
    public class UserGroupsDb
    {
		#region Campi del record

		/// <summary>
		/// Elenco delle autorizzazioni di <see cref="UserGroupsDb"/>
		/// </summary>
		public IList<AuthorizationsDb>		items;
		
		/// <summary>
		/// Campo codice di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int32		usg_codice {get; set;}
		
		/// <summary>
		/// Campo descrizione di <see cref="UserGroupsDb"/>
		/// </summary>
		public string		usg_desc {get; set;}
		
		/// <summary>
		/// Campo tipo di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_tipo {get; set;}
		
		/// <summary>
		/// Campo widgethalf04_0 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_half_04_0 {get; set;}
		
		/// <summary>
		/// Campo widgethalf04_1 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_half_04_1 {get; set;}
		
		/// <summary>
		/// Campo widgethalf04_2 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_half_04_2 {get; set;}
		
		/// <summary>
		/// Campo widgethalf04_3 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_half_04_3 {get; set;}
		
		/// <summary>
		/// Campo widgethalf04_4 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_half_04_4 {get; set;}
		
		/// <summary>
		/// Campo widgetfull04_0 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_04_0 {get; set;}
		
		/// <summary>
		/// Campo widgetfull04_1 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_04_1 {get; set;}
		
		/// <summary>
		/// Campo widgetfull04_2 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_04_2 {get; set;}
		
		/// <summary>
		/// Campo widgetfull04_3 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_04_3 {get; set;}
		
		/// <summary>
		/// Campo widgetfull04_4 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_04_4 {get; set;}
		
		/// <summary>
		/// Campo widgetfull08_0 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_08_0 {get; set;}
		
		/// <summary>
		/// Campo widgetfull08_1 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_08_1 {get; set;}
		
		/// <summary>
		/// Campo widgetfull08_2 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_08_2 {get; set;}
		
		/// <summary>
		/// Campo widgetfull08_3 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_08_3 {get; set;}
		
		/// <summary>
		/// Campo widgetfull08_4 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_08_4 {get; set;}
		
		/// <summary>
		/// Campo widgetfull12_0 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_12_0 {get; set;}
		
		/// <summary>
		/// Campo widgetfull12_1 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_12_1 {get; set;}
		
		/// <summary>
		/// Campo widgetfull12_2 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_12_2 {get; set;}
		
		/// <summary>
		/// Campo widgetfull12_3 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_12_3 {get; set;}
		
		/// <summary>
		/// Campo widgetfull12_4 di <see cref="UserGroupsDb"/>
		/// </summary>
		public Int16		usg_widget_full_12_4 {get; set;}

		/// <summary>
		/// Campo utente di <see cref="UserGroupsDb"/>
		/// </summary>
		public string	usg_user	 {get; set;}

		/// <summary>
		/// Campo creazione di <see cref="UserGroupsDb"/>
		/// </summary>
		public DateTime? usg_created_at {get; set;}

		/// <summary>
		/// Campo ultimo aggiornamento di <see cref="UserGroupsDb"/>
		/// </summary>
		public DateTime? usg_last_update {get; set;}

		#endregion

		#region Metodi

		/// <summary>
		/// Contructor
		/// </summary>
		public UserGroupsDb()
        {
			// The local is needed because "this" cannot be passed by ref to DbUtils.Initialize.
			UserGroupsDb usg = this;
			// Items stays null rather than empty, so writes skip authorizations and a joined
			// search creates the list only when a row is found.
			this.items = null;

			DbUtils.Initialize(ref usg, false);
		}

		/// <summary>
		/// Utilizzato per costruire gli oggetti contententi le joins 
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// Utilizzato per aggiungere campi nella tabella (<see cref="UserGroupsDb"/>) da escludere nelle varie sqlCommands 
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		/// <summary>
		/// Ritorna la descrizione della tabella (<see cref="UserGroupsDb"/>) per la gestione gruop users
		/// </summary>
		/// <returns>La descrizione della tabella</returns>
		public static string GetTableDescription()
		{ 
			return "Usergroup";
		}

		/// <summary>
		/// Ricerca del gruppo utente (<see cref="UserGroupsDb"/>) per codice
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la ricerca; se null verrà utilizzata una nuova connessione ODBC</param>
		/// <param name="codice">Codice del gruppo utente </param>
		/// <param name="joined">True se è abilitato a fare le ricerche delle joins sulla struttura</param>
		/// <param name="writeLock">Se abilitare le letture bloccanti (WITH (UPDLOCK))</param>
		/// <returns>True se la ricerca ha restituito almeno una riga</returns>
		public static bool	Search(ref OdbcCommand cmd, int codice, ref UserGroupsDb usg, bool joined = false, bool writeLock = false)
		{
			if (usg != null) {
				usg.items = null;
				DbUtils.Initialize(ref usg, false);
			}

			if (codice == 0)
				return true;

			if (cmd == null)
			{
				using (OdbcConnection oCon = new OdbcConnection(DbUtils.GetConnectionString(0))) 
				{			
					oCon.Open();

					OdbcCommand locCmd = new OdbcCommand {
						Connection = oCon
					};

					bool result = Search(ref locCmd, codice, ref usg, joined, writeLock);

					oCon.Close();
					return result;
				}
			}

			// Composizione della query di select
			string sqlCommand = "SELECT * FROM admin.usergroups WHERE usg_codice = ?";

			// The lock hint is added only when joined is false, so a joined search never locks
			// even if writeLock is true.
			if (writeLock && !joined) {
				sqlCommand += DbUtils.GetSearchLockString(); 
			}
			cmd.CommandText	 = DbUtils.QueryAdapt(sqlCommand, 1);			
			cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader reader = cmd.ExecuteReader();
			bool trovato = reader.HasRows;
            while (usg!=null && reader.Read())
			{
                // Items is excluded because it has no column in usergroups.
                if(usg!=null)
                    DbUtils.SqlRead(ref reader, ref usg, ExcludeFields);
			}
			reader.Close();

			// Authorizations load only for a found group, a non-null target and a joined search,
			// and are filtered by the group's code and its usg_tipo.
			if (trovato && usg != null && joined)
			{
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.autorizza " +
											  "WHERE aut_cod_usg = ? AND aut_tipo_end = ?",0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@gruppo", OdbcType.Int).Value = usg.usg_codice;
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = usg.usg_tipo;

				reader = cmd.ExecuteReader();
				while (reader.Read()) 
				{
					AuthorizationsDb aut = new AuthorizationsDb ( );
					DbUtils.SqlRead(ref reader, ref aut, null);

					// Items remains null when the group has no authorizations.
					if (usg.items == null) {
						usg.items = new List<AuthorizationsDb>( );
					}
					usg.items.Add(aut);
				}

				reader.Close( );
			}

			return trovato;
		}

		/// <summary>
		/// Scrittura dei dati della tabella (<see cref="UserGroupsDb"/>) gruppo utente 
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la scrittura</param>
		/// <param name="msg"><see cref="DbMessage"/> per sapere la tipologia della scrittura</param>
		/// <param name="usg"><see cref="UserGroupsDb"/> con i dati da scrivere nella tabella</param>
		/// <param name="joined">True se è una scrittura delle tabelle in join</param>
		public static void	Write(ref OdbcCommand cmd, DbMessage msg, ref UserGroupsDb usg, ref dynamic obj, bool joined = false)
		{
			DbUtils.Trim		(ref usg);

			// Se la funzione deve eseguire una operazione in write verifico se il dato sia stato cancellato o modificato da altri prima di proseguire
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || 
				msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				UserGroupsDb newUsg = new UserGroupsDb();
				// The group is reread with a lock but without joins, and only usg_last_update is
				// compared for concurrent changes.
				if (!Search(ref cmd, usg.usg_codice, ref newUsg, false, true)) {
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				if (newUsg.usg_last_update != usg.usg_last_update) {
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			// controlli degli input
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ) {
				if (string.IsNullOrWhiteSpace(usg.usg_desc)) {
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr);
				}
			}

			// Prima di ogni operazione, devo cancellare tutte le autorizzazioni legate al tipo e codice utente
			if (msg != DbMessage.DB_INSERT)
			{
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.autorizza " +
											  "WHERE aut_cod_usg = ? AND aut_tipo_end = ?",0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@gruppo", OdbcType.Int).Value = usg.usg_codice;
				cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = usg.usg_tipo;
				cmd.ExecuteNonQuery();
			}


			// Gestione delle diverse casistiche
			switch (msg) 
			{
				case DbMessage.DB_INSERT: // Se è una insert
					bool grpInserted = false;
					while (true) 
					{
						try 
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref usg, "admin.usergroups", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							grpInserted = true;

							if (usg.items != null) 
							{
								foreach (AuthorizationsDb aut in usg.items)
								{
									// TmpAut refers to the same object as aut, so the list entries
									// themselves are changed.
									AuthorizationsDb tmpAut = aut;
									tmpAut.aut_cod_usg		= usg.usg_codice;
									// The rows are stored with aut_tipo_end equal to usg_tipo,
									// the same value Search filters on.
									tmpAut.aut_tipo_end		= usg.usg_tipo;

									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tmpAut, "admin.autorizza", null, null);
									cmd.ExecuteNonQuery();
								}
							}
	
							Reload(ref cmd, ref usg, joined); // Ricarica i dati inseriti (per prendere il contatore)
						} 
						catch (OdbcException ex) 
						{
							// A duplicate key on the group insert raises usg_codice and repeats
							// the group insert; other errors are rethrown.
							if (!grpInserted && DbUtils.IsDupKeyErr(ex))
							{
								usg.usg_codice++; // contatore chiave primaria per gestione in un solo passaggio degli errori di duplicazione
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
					// ExcludeFields keeps items out of the generated column list.
					cmd.CommandText	= DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref usg, "admin.usergroups", "WHERE usg_codice = ?", ExcludeFields);

					// Added after SqlCommand has built the SET parameters so it binds to the WHERE
					// "?".
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = usg.usg_codice;

					cmd.ExecuteNonQuery();

					if (usg.items != null) 
					{
						foreach (AuthorizationsDb aut in usg.items)
						{
							AuthorizationsDb tmpAut = aut;
							tmpAut.aut_cod_usg		= usg.usg_codice;
							tmpAut.aut_tipo_end		= usg.usg_tipo;

							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tmpAut, "admin.autorizza", null, null);
							cmd.ExecuteNonQuery();
						}
					}

					Reload(ref cmd, ref usg, joined); // Ricarica i dati inseriti (per prendere il contatore)

					break;

				// Delete order is users, then authorizations of every tipo, then the group, so no
				// child rows are left pointing at a removed group.
				case DbMessage.DB_DELETE : // Se bisogna fare una delete
				case DbMessage.DB_CLEAR: 

					// Prima di cancellare il gruppo utente, cancello tutti gli utenti
					cmd.CommandText	 = DbUtils.QueryAdapt("DELETE FROM admin.utentigr WHERE utg_cod_usg = ?",0);
					cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = usg.usg_codice;
					cmd.ExecuteNonQuery();

					// Prima di cancellare il gruppo utente, cancello le autorizzazioni
					cmd.CommandText	 = DbUtils.QueryAdapt("DELETE FROM admin.autorizza WHERE aut_cod_usg = ?",0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = usg.usg_codice;
					cmd.ExecuteNonQuery();

					// delete della tabella
					cmd.CommandText	 = DbUtils.QueryAdapt("DELETE FROM admin.usergroups WHERE usg_codice = ?",0);
					cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = usg.usg_codice;
					cmd.ExecuteNonQuery();
					
					break;

			}   // end Switch

		}

		/// <summary>
		/// Reload dei gruppi utente - utilizzato per riassegnare 
		/// parametri relativi alla auto-progressione della chiave primaria;
		/// quando bisogna riassegnare i valori a <paramref name="usg"/> 
		/// si passa anche di qui per ricaricare la struttura
		/// </summary>
		/// <param name="cmd"><see cref="OdbcCommand"/> da utilizzare per la ricarica</param>
		/// <param name="usg">Dati del tipo (<see cref="UserGroupsDb"/>) da ricaricare</param>
		/// <param name="joined">True se è abilitato a fare le ricerche delle joins sulla tabella (<see cref="UserGroupsDb"/>)</param>
		public static void		Reload(ref OdbcCommand cmd, ref UserGroupsDb usg, bool joined)
		{
			// Reload without a lock; joined decides whether items is reloaded too.
			if (!Search(ref cmd, usg.usg_codice, ref usg, joined)) {
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}
		#endregion

		/// <summary>
		/// Campi da escludere nelle varie sqlCommands
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() { "items" };

		/// <summary>
		/// Query per costruire gli oggetti contenenti le joins
		/// </summary>
		private static readonly string JoinQuery = "\r\n\t\t\tSELECT usergroups.*\r\n\t\t\tFROM admin.usergroups\r\n\t\t";
	}
}
