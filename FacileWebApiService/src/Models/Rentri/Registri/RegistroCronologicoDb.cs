/*
 * Maps rows of admin.regcronologico, keyed by the integer rcr_codice, and reads and writes them
 * over ODBC. Search loads a row, Write validates and applies a DbMessage, and Reload re-reads the
 * row after a write. Before an insert or update, Write looks up rcr_registro through
 * RegistriDb.Search on the same command and rejects registers flagged for local use. A plain
 * insert finds a free code by incrementing rcr_codice until no duplicate-key error occurs.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Anagrafiche;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class RegistroCronologicoDb 
	{
		public int rcr_codice { get; set; }
		public string? rcr_registro { get; set; }
		public DateTime? rcr_data { get; set; }
		public DateTime? rcr_d_start { get; set; }
		public DateTime? rcr_d_stop { get; set; }
		public int rcr_n_start { get; set; }
		public int rcr_n_stop { get; set; }
		public int rcr_n_totali { get; set; }
		public string? rcr_filename { get; set; }
		public short rcr_stato { get; set; }
		public string? rcr_digest { get; set; }
		public string? rcr_transaction_id { get; set; }
		public DateTime? rcr_d_conservazione { get; set; }
		public string? rcr_user { get; set; }
		public DateTime? rcr_created_at { get; set; }
		public DateTime? rcr_last_update { get; set; }


		public RegistroCronologicoDb()
		{
			// this cannot be passed by ref, so a local reference to the same object is handed to
			// DbUtils.Initialize.
			RegistroCronologicoDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// The list is empty and is passed both to unjoined reads and to every generated insert and
		/// update.
		/// </summary>
		private static readonly List<string> ExcludeFields = new();

		private static readonly string JoinQuery = @"SELECT * FROM admin.regcronologico";

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		/// <summary>
		/// A code of 0 means no key: rcr is reset and true is returned without a query. Otherwise
		/// the result tells whether the row exists.
		/// </summary>
		public static bool Search(ref OdbcCommand? cmd, int codice, ref RegistroCronologicoDb? rcr, bool joined = false, bool writeLock = false)
		{
			if (rcr != null)
				DbUtils.Initialize(ref rcr, false);
			
			if (codice == 0)
				return true;

			string qry;
			OdbcDataReader dbrd;
			bool rc;

            // Without a command, a connection is opened just for this call and Search recurses
            // with a temporary command bound to it.
            if (cmd == null)
            {
                using OdbcConnection conn = new(DbUtils.GetConnectionString());

                conn.Open();
                OdbcCommand tmp = new()
                {
                    Connection = conn,
                };

                rc = Search(ref tmp, codice, ref rcr, joined, writeLock);

                conn.Close();

                return rc;

            }

            
            if (!joined)
				qry = @"SELECT * FROM admin.regcronologico WHERE rcr_codice = ?";
			else
				qry = GetJoinQuery() + @" WHERE rcr_codice = ?";
			
			// The lock suffix applies only to the plain query.
			if (writeLock && (!joined))
				qry	+= DbUtils.GetSearchLockString();


			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(qry, 1L, 0L);
			cmd.Parameters.Add("codice", OdbcType.Int).Value = codice; 
			dbrd = cmd.ExecuteReader();
			// HasRows gives the result even when rcr is null and no row is read into it.
			rc = dbrd.HasRows;
			while ((rcr != null) && (dbrd.Read()))
			{
				if (joined)
				{
					DbUtils.SqlRead(ref dbrd, ref rcr);
				}
				else
				{
					DbUtils.SqlRead(ref dbrd, ref rcr, ExcludeFields);
				}
			} 

			dbrd.Close();
			return rc;
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref RegistroCronologicoDb rcr, ref object? obj, bool joined = false)
		{
			DbUtils.Trim(ref rcr);

			if (
				(msg == DbMessage.DB_UPDATE) ||
				(msg == DbMessage.DB_DELETE) ||
				(msg == DbMessage.DB_CLEAR) ||
				(msg == DbMessage.DB_REWRITE)
			   )
			{
				RegistroCronologicoDb run = new();
				// The pre-check uses the plain query with writeLock set, so the lock suffix is
				// part of the read used for the rcr_last_update comparison.
				if (!Search(ref cmd, rcr.rcr_codice, ref run, joined: false, writeLock: true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 106);

				if (run.rcr_last_update != rcr.rcr_last_update) // != DB FRAME...
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 107);
			}

			if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE))
			{
				// Insert and update require the referenced register to be found (113) and not to
				// have rre_uso_locale set (114). Bulk insert, rewrite and delete skip this check.
				RegistriDb reg = new();
				if (!RegistriDb.Search(ref cmd, rcr.rcr_registro, ref reg))
					throw new RsaException(RsaException.RegistroCarScaMsg, RsaException.RegistroCarScaErr, 113);

				if (reg.rre_uso_locale) 
					throw new RsaException(RsaException.RegistroLocaleMsg, RsaException.RegistroLocaleErr, 114);
			}
			switch (msg)
			{
				// Upsert: a duplicate key on the insert turns into an update by rcr_codice, and a
				// duplicate raised by that update becomes error 136.
				case DbMessage.DB_BULK_INS:
					try
					{

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rcr, "admin.regcronologico", null, ExcludeFields);
						cmd.ExecuteNonQuery();  

					}
					catch (OdbcException odbcEx)
					{
						if (DbUtils.IsDupKeyErr(odbcEx))
						{
							try
							{

								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcr, "admin.regcronologico", "WHERE rcr_codice = ?", ExcludeFields);
								// Positional ODBC parameter for the WHERE ? that follows the
								// generated update's own parameters.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcr.rcr_codice;
								cmd.ExecuteNonQuery();

							}
							catch (OdbcException exup)
							{
								if (DbUtils.IsDupKeyErr(exup))
									throw new RsaException(RsaException.DuplicateMsg + $@" ({rcr.rcr_codice})", RsaException.DuplicateErr, 136);
								else
									throw;
							}

						}
						else
							throw;

					}
					break;

				case DbMessage.DB_INSERT:
					// Each duplicate-key error retries with the next code. For example, if codes 5
					// and 6 exist and rcr_codice is 5, the inserts of 5 and 6 fail, 7 is stored,
					// and that row is reloaded into rcr. Any other error is rethrown and ends the
					// loop.
					while (true)
					{
						try
						{

							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rcr, "admin.regcronologico", null, ExcludeFields);
							cmd.ExecuteNonQuery();

							Reload(ref cmd, ref rcr, joined);
							break;
						}
						catch (OdbcException odbcEx)
						{
							if (DbUtils.IsDupKeyErr(odbcEx))
							{
								rcr.rcr_codice++;
								continue;
							}
							throw;
						}
					}
					break;

				case DbMessage.DB_UPDATE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcr, "admin.regcronologico", "WHERE rcr_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcr.rcr_codice;
					cmd.ExecuteNonQuery();

					Reload(ref cmd, ref rcr, joined);
					break;

				// Rewrite runs the same keyed update and reload as update, but without the
				// register check.
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcr, "admin.regcronologico", "WHERE rcr_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcr.rcr_codice;
					cmd.ExecuteNonQuery();

					Reload(ref cmd, ref rcr, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Delete and clear remove the row by rcr_codice, with no reload.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.regcronologico WHERE rcr_codice = ?", 0L, 0L);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcr.rcr_codice;
					cmd.ExecuteNonQuery();
					break;

				default:
					break;
			}
		}
		
		/// <summary>
		/// Refreshes rcr in place from its code, and throws code 194 when the row is no longer
		/// found.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref RegistroCronologicoDb rcr, bool joined)
		{
			if (!Search(ref cmd, rcr.rcr_codice, ref rcr, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 194);
		}		

	}



}
