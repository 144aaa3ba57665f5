/*
 * Maps a row of admin.registri_rentri, keyed by rre_identificativo, to a mutable object and reads
 * and writes it over ODBC. Search loads one row into the caller's instance, opening a private
 * connection when no command is given. Write validates the object, checks for concurrent changes,
 * then runs the insert, update, upsert or delete that the message asks for. After an insert or
 * update, Write calls Reload, which re-reads the row through Search. When callers pass a command,
 * they own its connection; these methods only replace its text and parameters.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models.Rentri.Anagrafiche
{
	public class RegistriDb
	{
		public string? rre_identificativo { get; set; }
		public string? rre_descrizione { get; set; }
		public DateTime? rre_data_creazione { get; set; }
		public DateTime? rre_data_chiusura { get; set; }
		public DateTime? rre_data_modifica { get; set; }
		public string? rre_num_iscr_associazione { get; set; }
		public string? rre_identificativo_associazione { get; set; }
		public string? rre_num_iscr_sito { get; set; }
		public string? rre_identificativo_operatore_sito { get; set; }
		public string? rre_operatore_sito { get; set; }
		public string? rre_ipa_operatore_sito { get; set; }
		public string? rre_cu_aoo_sito { get; set; }
		public string? rre_cuu_sito { get; set; }
		public bool rre_centro_raccolta { get; set; }
		public bool rre_produzione { get; set; }
		public bool rre_recupero { get; set; }
		public bool rre_smaltimento { get; set; }
		public bool rre_trasporto { get; set; }
		public bool rre_intermediazione { get; set; }
		public string? rre_attivita_rec_smalt { get; set; }
		public string? rre_stato { get; set; }
		public bool rre_uso_locale { get; set; }
		public int rre_progressivo_inziale_locale { get; set; }
		public int rre_ult_mov_cartaceo { get; set; }
		public string? rre_user { get; set; }
		public DateTime? rre_created_at { get; set; }
		public DateTime? rre_last_update { get; set; }

		public RegistriDb()
		{
			// A class instance's this cannot be passed by ref, so a local copy of the reference
			// goes to DbUtils.Initialize; both point to the same object.
			RegistriDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// Columns left out when unjoined rows are read. The list is empty, so every column is read
		/// either way.
		/// </summary>
		private static readonly List<string> ExcludeFields = [];
		private static readonly string JoinQuery = @"
		SELECT registri_rentri.*
		FROM admin.registri_rentri
		";

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}
		
		/// <summary>
		/// Returns whether a row with the trimmed code exists. When rre is given, it is reset first
		/// and then filled from that row. A blank code skips the query and returns true, leaving
		/// rre only reset.
		/// </summary>
		public static bool Search(ref OdbcCommand? cmd, string codice, ref RegistriDb? rre, bool joined = false, bool writeLock = false)
		{
			if (rre != null)
				DbUtils.Initialize(ref rre, false);
			
			if (string.IsNullOrWhiteSpace(codice))
				return true;

			string qry;
			OdbcDataReader dbrd;
			bool rc;

            // Without a command, a connection is opened for this one call and Search recurses with
            // a temporary command; the using disposes the connection on return.
            if (cmd == null)
            {

                using OdbcConnection conn = new(DbUtils.GetConnectionString());

                conn.Open();
                OdbcCommand tmp = new()
                {
                    Connection = conn,
                };

                rc = Search(ref tmp, codice, ref rre, joined, writeLock);
                conn.Close();
                return rc;

            }



            if (!joined)
				qry = @"SELECT * FROM admin.registri_rentri WHERE rre_identificativo = ?";
			else
				qry = GetJoinQuery() + @" WHERE rre_identificativo = ?";
			
			// The lock suffix is appended only to the plain query, never to the join query.
			if (writeLock && (!joined))
				qry += DbUtils.GetSearchLockString();
			
			
			// The command may be reused, so parameters left from an earlier call are cleared
			// before the single key is bound.
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(qry, 1L, 0L);
			cmd.Parameters.Add("codice", OdbcType.VarChar).Value = codice.Trim();

			dbrd = cmd.ExecuteReader();
			// The result comes from HasRows, so existence is reported even when rre is null and no
			// row is read.
			rc = dbrd.HasRows;
			while ((rre != null) && (dbrd.Read()))
			{
				DbUtils.SqlRead(ref dbrd, ref rre, joined ? null : ExcludeFields);
			}
			dbrd.Close();
			return rc;
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref RegistriDb rre, ref object? obj, bool joined = false)
		{
			// The object is trimmed before anything else, so the trimmed values are the ones
			// validated and stored; obj is not used by this method.
			DbUtils.Trim(ref rre);

			if (
				(msg == DbMessage.DB_UPDATE) ||
				(msg == DbMessage.DB_DELETE) ||
				(msg == DbMessage.DB_CLEAR) ||
				(msg == DbMessage.DB_REWRITE)
			   )
			{
				// For update, delete, clear and rewrite, the stored row must still exist and carry
				// the same rre_last_update as the caller's copy. Otherwise 106 or 107 is thrown
				// before anything is written.
				RegistriDb run = new();
				if (!Search(ref cmd, rre.rre_identificativo, ref run, joined: true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 106);

				if (run.rre_last_update != rre.rre_last_update) // != DB FRAME...
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 107);
			}
			// Insert, update and bulk insert need both the key and the description. For example,
			// key R1 with a blank description fails with code 113, and the key appears in the
			// message.
			if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_BULK_INS))
			{
				if (string.IsNullOrWhiteSpace(rre.rre_identificativo))
					throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr, 112);

				if (string.IsNullOrWhiteSpace(rre.rre_descrizione))
					throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({rre.rre_identificativo}) : desc", RsaException.CampoObbligatorioErr, 113);
			}


			switch (msg)
			{
				// Bulk insert acts as an upsert: a duplicate-key failure on the insert is retried
				// as an update of the same key. Only a duplicate raised by that update becomes
				// error 135, and no reload follows.
				case DbMessage.DB_BULK_INS:
					try
					{

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rre, "admin.registri_rentri");
						cmd.ExecuteNonQuery();

					}
					catch (OdbcException odbcEx)
					{
                        if (DbUtils.IsDupKeyErr(odbcEx))
                        {
                            try
                            {

								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rre, "admin.registri_rentri", "WHERE rre_identificativo = ?");
                                // ODBC placeholders are positional, so the key for the trailing
                                // WHERE ? is added after the parameters of the generated update.
                                cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = rre.rre_identificativo;
                                cmd.ExecuteNonQuery();


							}
                            catch (OdbcException exup)
                            {
                                if (DbUtils.IsDupKeyErr(exup))
                                    throw new RsaException(RsaException.DuplicateMsg + $@" ({rre.rre_identificativo})", RsaException.DuplicateErr, 135);
                                else
                                    throw;
                            }
                            
                        } else
                            throw;

                    }
					break;

				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rre, "admin.registri_rentri");
						cmd.ExecuteNonQuery();

						// Reload reads the new row back into rre, so the caller holds the stored
						// values, including rre_last_update for the next concurrency check.
						Reload(ref cmd, ref rre, joined);
					}
					catch (OdbcException odbcEx)
					{
						if (DbUtils.IsDupKeyErr(odbcEx))
							throw new RsaException(RsaException.DuplicateMsg + $@" ({rre.rre_identificativo})", RsaException.DuplicateErr, 153);
						throw;
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rre, "admin.registri_rentri", "WHERE rre_identificativo = ?");
					cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = rre.rre_identificativo;
					cmd.ExecuteNonQuery();

					Reload(ref cmd, ref rre, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Delete and clear both remove the row by key, without a reload afterwards.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.registri_rentri WHERE rre_identificativo = ?", 0L, 0L);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = rre.rre_identificativo;
					cmd.ExecuteNonQuery();
					break;

				default:
					break;
			}
		}
		
		/// <summary>
		/// Refreshes stf in place from its key, and throws code 179 when no row is found.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref RegistriDb stf, bool joined)
		{
			if (!Search(ref cmd, stf.rre_identificativo, ref stf, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 179);
		}		

	}



}
