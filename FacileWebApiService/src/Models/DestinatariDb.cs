/*
 * Maps rows of admin.destina1 to a record object and reads, checks and writes them over ODBC.
 * Search and Check open a connection of their own when handed a null command, run a parameterized
 * query on dst_codice and report whether any row matched; Search also copies the row into the
 * supplied record. Write normalizes the record and derives dst_desc and the client or supplier
 * link from dst_rel. It then guards against concurrent changes by re-reading the stored row with a
 * lock and comparing dst_last_update, validates, and runs the insert, update or delete chosen by
 * the message. After a plain insert, update or rewrite, Reload copies the stored row back into the
 * caller's record.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	public class DestinatariDb
	{
		public int dst_codice { get; set; }
		public short dst_rel { get; set; }
		public int dst_cli_for { get; set; }
		public string dst_rag_soc1 { get; set; }
		public string dst_rag_soc2 { get; set; }
		public string dst_desc { get; set; }
		public string dst_tel { get; set; }
		public string dst_fax { get; set; }
		public string dst_citta { get; set; }
		public string dst_cap { get; set; }
		public string dst_prov { get; set; }
		public string dst_naz { get; set; }
		public string dst_luogo_nas { get; set; }
		public string dst_prov_nas { get; set; }
		public int dst_esc_fat { get; set; }
		public string dst_cap_nas { get; set; }
		public short dst_sesso { get; set; }
		public string dst_cfpiva { get; set; }
		public short dst_ass_age { get; set; }
		public short dst_ass_pag { get; set; }
		public DateTime? dst_data_nas { get; set; }
		public int dst_listra { get; set; }
		public DateTime? dst_last_update { get; set; }
		public string dst_user  { get; set; }
		public string dst_indirizzo { get; set; }
		public int dst_cod_age_prov { get; set; }
		public int dst_cod_dst_prov { get; set; }
		public string dst_email_com { get; set; }
		public string dst_email_log { get; set; }
		public double dst_latitudine { get; set; }
		public double dst_longitudine { get; set; }
		public string dst_cod_ipa { get; set; }
		public int dst_web_id { get; set; }
		public string dst_cod_istat { get; set; }
		public int dst_cli { get; set; }
		public int dst_forn { get; set; }

		/// <summary>
		/// Runs DbUtils.Initialize on the new instance; the local copy is needed because this
		/// cannot be passed by ref inside a class.
		/// </summary>
		public DestinatariDb()
		{
			DestinatariDb self = this;
			DbUtils.Initialize<DestinatariDb>(ref self);
		}

		public static string GetTableDescription()
		{
			return "Destinatari";
		}

		/// <summary>
		/// Returns whether a row with this code exists. A null dst still gets the existence check,
		/// but nothing is read into it. A zero code counts as found without touching the database,
		/// and dst is left freshly initialized.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref DestinatariDb dst, bool writeLock = false)
		{
			/* Initialize Record if Needed */
			if (dst != null)
				DbUtils.Initialize<DestinatariDb>(ref dst);

			/* Check Parms */
			if (codice == 0)
				return true;

			/* Create Separate Connection if Needed */
			if (cmd == null)
			{
				// With no command supplied, the lookup runs on a short-lived connection and
				// recurses once with a command bound to it; the using block disposes the
				// connection even if the query throws.
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = cn };
					bool fnd2 = DestinatariDb.Search(ref cmd2, codice, ref dst, writeLock);
					cn.Close();
					return fnd2;
				}
			}

			/* Build Query */
			string query = "SELECT * FROM admin.destina1 WHERE dst_codice = ?";
			// The lock suffix is added only on request, as Write does when it reads the previous
			// row before changing it.
			if (writeLock) query += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);

			/* Build Command */
			cmd.Parameters.Clear();
			// Clearing first matters because Write reuses the same command object across many
			// statements.
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			/* Execute Command */
			var dr = cmd.ExecuteReader();
			// HasRows is taken before any read, so the result stays right even when dst is null
			// and the loop never runs.
			var fnd = dr.HasRows;

			/* Read Record */
			while (dst != null && dr.Read())
				DbUtils.SqlRead<DestinatariDb>(ref dr, ref dst);
			dr.Close();

			return fnd;
		}

		/// <summary>
		/// Tests existence by reading only the key column, with the lock clause chosen by type. As
		/// in Search, a zero code returns true and a null command gets its own connection.
		/// </summary>
		public static bool Check(ref OdbcCommand cmd, int codice, LockType type)
		{
			/* Check Parms */
			if (codice == 0)
				return true;

			/* Create Separate Connection if Needed */
			if (cmd == null)
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = cn };
					bool fnd2 = DestinatariDb.Check(ref cmd2, codice, type);
					cn.Close();

					return fnd2;
				}
			}

			/* Build Query */
			string query = "SELECT dst_codice FROM admin.destina1 WHERE dst_codice = ?" + DbUtils.GetLockString(type);
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);

			/* Build Command */
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			/* Execute Command */
			OdbcDataReader dr = cmd.ExecuteReader();
			bool fnd = dr.HasRows;
			dr.Close();

			return fnd;
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref DestinatariDb dst, ref object obj, bool joined = false)
		{
			/* Build Record */
			dst.dst_desc = dst.dst_rag_soc1.Trim() + " " + dst.dst_rag_soc2.Trim();

			/* Manipulate Fields as Needed */
			DbUtils.Trim<DestinatariDb>(ref dst);
			// dst_desc is built from the two name parts before these passes, so the trimming and
			// upper-casing helpers also see it.
			DbUtils.ToUpper<DestinatariDb>(ref dst);

			/* Adjust Specialized Fields */
			dst.dst_cli = 0;
			// Both link fields are reset first, so a record whose relation changed keeps no stale
			// value in the other one.
			dst.dst_forn = 0;
			// dst_rel decides which link receives dst_cli_for. Codes 0, 3, 4, 5, 7, 10 and 11 fill
			// dst_cli; 1 and 6 fill dst_forn; any other code leaves both at 0. For example,
			// dst_rel 6 with dst_cli_for 120 gives dst_forn 120 and dst_cli 0.
			switch (dst.dst_rel)
			{
				case 0:   /* Cliente-Fornitore */
				case 3:   /* Cliente */
				case 4:   /* Cliente Diretto */
				case 5:   /* Cliente Potenziale */
				case 7:   /* Cliente Indiretto */
				case 10:  /* Cliente-Fornitore Diretto */
				case 11:  /* Cliente-Fornitore Indiretto */
					dst.dst_cli = dst.dst_cli_for;
					break;

				case 1:   /* Fornitore */
				case 6:   /* Fornitore Diretto */
					dst.dst_forn = dst.dst_cli_for;
					break;

				default:  /* Altro */
					break;
			}

			/* Check Last Update if Needed */
			if ((msg == DbMessage.DB_UPDATE) || 
				(msg == DbMessage.DB_DELETE) || 
				(msg == DbMessage.DB_CLEAR) ||
				(msg == DbMessage.DB_REWRITE))
			{
				/* Read Previous Record With Lock */
				DestinatariDb lastdst = new DestinatariDb();
                // For update, delete, clear and rewrite, the stored row is read with a write lock.
                // A missing row raises the deleted error. A dst_last_update that differs from the
                // caller's copy raises the modified error, so a record changed since it was loaded
                // is not overwritten.
                if (!DestinatariDb.Search(ref cmd, dst.dst_codice, ref lastdst, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				/* Compare Last Update */
				if (lastdst.dst_last_update != dst.dst_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			/* Check Fields */
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// Only insert and update are validated, and rewrite skips these checks. Both need
				// a non-blank description and an existing parent keyed by dst_cli_for: relations 1
				// and 6 are looked up among suppliers, every other relation among clients.
				if (String.IsNullOrWhiteSpace(dst.dst_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({dst.dst_codice}) : desc", RsaException.CampoObbligatorioErr);

				if (dst.dst_rel == 1 || dst.dst_rel == 6)
				{
					FornitoriDb fnt = null;
					if (!FornitoriDb.Search(ref cmd, dst.dst_cli_for, ref fnt))
                        throw new RsaException(RsaException.FornitoriMsg + $" ({dst.dst_codice})", RsaException.FornitoriErr);
				}
				else
				{
					ClientiDb cli = null;
					if (!ClientiDb.Search(ref cmd, dst.dst_cli_for, ref cli))
                        throw new RsaException(RsaException.ClientiMsg + $" ({dst.dst_codice})", RsaException.ClientiErr);
				}
			}
			else if (msg == DbMessage.DB_DELETE)
			{
				/* Delete Proc */
				cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.agganci1 WHERE agg_dst = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim());
				// For delete, the linked agganci1 and associaz rows are first selected with the
				// write-lock clause through ExecuteNonQuery. Their rows are never read, and this
				// happens before the reference checks and deletes further down.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
				cmd.ExecuteNonQuery();

				cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.associaz WHERE asg_dst = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim());
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
				cmd.ExecuteNonQuery();
			}

			/* Build Command */
			switch (msg)
			{
				// Bulk insert behaves as an upsert. A duplicate key on insert turns into an update
				// of the same code, and only a duplicate key on that update is reported as a
				// duplicate error. Other ODBC errors propagate, and no Reload follows.
				case DbMessage.DB_BULK_INS:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand<DestinatariDb>(ref cmd, DbMessage.DB_INSERT, ref dst, "admin.destina1");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exc)
					{
						if (DbUtils.IsDupKeyErr(exc))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand<DestinatariDb>(ref cmd, DbMessage.DB_UPDATE, ref dst, "admin.destina1", "WHERE dst_codice = ?");
								// ODBC parameters are positional and the WHERE placeholder comes
								// last, so this value must be added after whatever the builder put
								// on the command.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = dst.dst_codice;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException exc2)
							{
								if (DbUtils.IsDupKeyErr(exc2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({dst.dst_codice})", RsaException.DuplicateErr);

								throw;
							}
						}
						else
							throw;
					}
					break;

				case DbMessage.DB_INSERT:
					// On a duplicate key, the code is incremented and the insert retried until one
					// succeeds, so the caller's dst_codice is only a starting point. For example,
					// with 500 and 501 taken, the row lands on 502, and Reload brings the chosen
					// code back into dst.
					for ( ; ; )
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand<DestinatariDb>(ref cmd, DbMessage.DB_INSERT, ref dst, "admin.destina1");
							cmd.ExecuteNonQuery();

							Reload(ref cmd, ref dst);
							break;
						}
						catch (OdbcException exc)
						{
							if (DbUtils.IsDupKeyErr(exc))
							{
								dst.dst_codice += 1;
								continue;
							}
							else
								throw;
						}
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					{
						// Update and rewrite share one statement keyed on dst_codice, then reload
						// dst from the row as stored.
						cmd.CommandText = DbUtils.SqlCommand<DestinatariDb>(ref cmd, DbMessage.DB_UPDATE, ref dst, "admin.destina1", "WHERE dst_codice = ?");
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = dst.dst_codice;
						cmd.ExecuteNonQuery();

						Reload(ref cmd, ref dst);
						break;
					}

				case DbMessage.DB_CLEAR:
					// Clear deletes the row directly, without the reference checks or link deletes
					// that delete runs.
					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.destina1 WHERE dst_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
					cmd.ExecuteNonQuery();
					break;

				case DbMessage.DB_DELETE:
					/* Verifica Banchi */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.banchi1 WHERE bci_dst = ?");
					// Delete is refused with the cancel error while any row refers to this code.
					// The tables checked are banchi1, banchim1, fatricor, fatture2, movimen2,
					// scadenze, scapaghe, firdigitale (two columns) and storico1. Each count comes
					// back through ExecuteScalar and is converted to a 64-bit integer.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Movimenti Banchi */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.banchim1 WHERE bmo_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Fatture Ricorrenti */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.fatricor WHERE fri_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Fatture */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.fatture2 WHERE fat_dest = ? OR fat_cod_lca = ?");
					cmd.Parameters.Clear();
					// The code is bound twice because the query has two positional placeholders.
					cmd.Parameters.Add("@cod1", OdbcType.Int).Value = dst.dst_codice;
					cmd.Parameters.Add("@cod2", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Movimento */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.movimen2 WHERE mov_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Scadenze */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.scadenze WHERE sca_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Distinte */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.scapaghe WHERE dsp_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Firme Digitali Clienti obbligatori */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.firdigitale WHERE frd_cli_ulo = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Firme Digitali Clienti aggiuntivi */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.firdigitale WHERE frd_cli_prd = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Verifica Storico */
					cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.storico1 WHERE mov_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;

					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					/* Delete Associaz */
					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.agganci1 WHERE agg_dst = ?");
					// The linked agganci1 and associaz rows are removed, then the row itself, only
					// after every check has passed; a failed check leaves everything in place.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
					cmd.ExecuteNonQuery();

					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.associaz WHERE asg_dst = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
					cmd.ExecuteNonQuery();

					/* Delete Destina1 */
					cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.destina1 WHERE dst_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = dst.dst_codice;
					cmd.ExecuteNonQuery();
					break;

				// Any other message has already been normalized and checked at this point, but
				// writes nothing.
				default:
					break;
			}
		}

		public static void Reload(ref OdbcCommand cmd, ref DestinatariDb dst)
		{
            // Re-reads the record by its own code into the same object; a row that has vanished
            // raises the deleted error.
            if (!Search(ref cmd, dst.dst_codice, ref dst))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
	}
}
