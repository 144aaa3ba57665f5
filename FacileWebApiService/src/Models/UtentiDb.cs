/*
 * Reads and writes users, together with each user's links to groups and deposits, over ODBC.
 * Searching by code loads the main row and then, on the same command, the group rows into items
 * and the deposit rows into dep_items. Searching by credentials matches either the user id or the
 * email against the stored hash. Write derives the password encodings and, for every change except
 * an insert, checks for concurrent edits against a locked re-read. It then replaces the child
 * rows, writes or deletes the main row and reloads the object. Both Search methods open their own
 * connection when given a null command.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Chilkat;
using FacileWebApiService.Helpers;
using Mustachio;
using Serilog;

namespace FacileWebApiService.Models
{
	public class UtentiDb
	{

		/// <summary>
		/// Columns skipped when the non-joined search reads a row and whenever Write builds SQL for
		/// utenti1. Because it holds the three byte-array fields, these are never written here.
		/// </summary>
		private static readonly List<string> AllExcludeFields = new List<string>
		{
			"ute_facile",
			"ute_risto",
			"ute_hotel",
			"items",
			"dep_items",
			"des_ope",
			"des_age",
			"img_data"
		};

		/// <summary>
		/// Same list without the three byte-array fields. GetJoinExcludeFields(false) returns it,
		/// so a caller using it still reads or writes those fields.
		/// </summary>
		private static readonly List<string> PartialExcludeFields = new List<string>
		{
			"items",
			"dep_items",
			"des_ope",
			"des_age",
			"img_data"
		};

		/// <summary>
		/// Brings in the operator description from type-21 rows of tabelle, plus the agent
		/// description. img_data only resolves once GetJoinQuery appends the artimag2 join, so this
		/// string is used only through that method.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT utenti1.*, tab_desc AS des_ope, age_desc AS des_age, img_data
		FROM admin.utenti1
		LEFT JOIN admin.tabelle ON (ute_ope = tab_codice AND tab_tipo = 21)
		LEFT JOIN admin.agenti1 ON ute_age = age_codice
		";


		public int ute_codice { get; set; }
		public string ute_desc { get; set; }
		public string ute_userid { get; set; }
		public string ute_pwd { get; set; }
		public byte[] ute_facile { get; set; }
		public byte[] ute_risto { get; set; }
		public byte[] ute_hotel { get; set; }
		public int ute_canoff { get; set; }
		public bool ute_modif { get; set; }
		public int ute_dep { get; set; }
		public int ute_consult { get; set; }
		public int ute_ope { get; set; }
		public int ute_sez { get; set; }
		public int ute_reg { get; set; }
		public int ute_logo { get; set; }
		public bool ute_disable_pos_print { get; set; }
		public bool ute_disable_pos_cash { get; set; }
		public string ute_user { get; set; }
		public DateTime? ute_last_update { get; set; }
		public bool ute_cash_move { get; set; }
		public bool ute_web_enabled { get; set; }
		public string ute_token { get; set; }
		public DateTime? ute_token_expire { get; set; }
		public string ute_pwdhash { get; set; }
		public bool ute_web_admin { get; set; }
		public bool ute_is_admin { get; set; }
		public bool ute_preconto_disable { get; set; }
		public Int16 ute_show_records { get; set; }
		public bool ute_download_fat_attive { get; set; }
		public bool ute_download_fat_passive { get; set; }
		public bool ute_doc_unlock { get; set; }
		public bool ute_canc_lock { get; set; }
		public bool ute_wdg_fat_ricorrenti { get; set; }
		public bool ute_wdg_scad_attive { get; set; }
		public bool ute_wdg_scad_passive { get; set; }
		public bool ute_wdg_noleggi { get; set; }
		/// <summary>
		/// When false, Write ignores ute_pwd and first recovers it by decrypting ute_pwdpbes. When
		/// true, ute_pwd is taken as the plain password to encode.
		/// </summary>
		public bool ute_pwd_decoded { get; set; }
		public string ute_pwdpbes { get; set; }
		public int ute_age { get; set; }
		public string ute_email { get; set; }

		/// <summary>
		/// These three are filled only by joined reads. Every exclude list in this class keeps them
		/// out of writes.
		/// </summary>
		public string img_data { get; set; }
		public string des_ope { get; set; }
		public string des_age { get; set; }

		/// <summary>
		/// Plain fields rather than properties. The search by code refills them, with groups
		/// ordered by group code and deposits by position.
		/// </summary>
		public IList<UtentiGrDb> items;
		public IList<UtentiDepDb> dep_items;

		public UtentiDb()
		{
			// A ref argument cannot be this inside a class, so the instance is passed through a
			// local.
			UtentiDb self = this;
			DbUtils.Initialize(ref self, false);
			items = new List<UtentiGrDb>();
			dep_items = new List<UtentiDepDb>();
		}

		public static List<string> GetJoinExcludeFields(bool all = true)
		{
			if (!all)
				return PartialExcludeFields;
			return AllExcludeFields;
		}

		/// <summary>
		/// Appends the image join keyed by "_ute", the code left-padded with zeros to 10 digits,
		/// and "_". For code 42 the key is _ute0000000042_, the same form Write builds when
		/// deleting. The two branches differ only in cast syntax for the database type.
		/// </summary>
		public static string GetJoinQuery()
		{
			string ImgFilter;

			if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
				ImgFilter = "LEFT JOIN admin.artimag2 ON '_ute' || LPAD(CONVERT(VARCHAR(10), ute_codice), 10, '0') || '_' = img_codice AND img_formato = 1";
			else
				ImgFilter = "LEFT JOIN admin.artimag2 ON '_ute'  || LPAD(CAST(ute_codice AS VARCHAR), 10, '0') || '_' = img_codice AND img_formato = 1";
			return JoinQuery + ImgFilter;
		}

		/// <summary>
		/// In PBES mode it encrypts or decrypts text to or from hex using fixed parameters.
		/// Otherwise it produces a hex SHA-256 hash, but only when cripta is true. With cripta
		/// false outside PBES, output is left as it came in. It throws when the library unlock
		/// fails.
		/// </summary>
		public static void CryptUser(string text, bool cripta, CryptMethod method, ref string output)
		{
			if (!new Chilkat.Global().UnlockBundle(DbUtils.GetChilkatUnlock()))
				throw new RsaException("Chilkat Unlock Code Invalid");

			if (method == CryptMethod.PBES)
			{
				Chilkat.Crypt2 crypt = new Crypt2();
				crypt.CryptAlgorithm = "pbes1";
				crypt.PbesPassword = "PBES_PASSWORD_PLACEHOLDER";
				crypt.PbesAlgorithm = "rc2";
				crypt.KeyLength = 64;
				crypt.SetEncodedSalt(@"0102030405060708", "hex");
				crypt.IterationCount = 1024;
				crypt.HashAlgorithm = "sha1";
				crypt.EncodingMode = "hex";
				output = cripta ? crypt.EncryptStringENC(text) : crypt.DecryptStringENC(text);
			}
			else
			{
				if (cripta)
				{
					Chilkat.Crypt2 crypt = new Crypt2();
					crypt.EncodingMode = "hex";
					crypt.HashAlgorithm = "sha256";
					output = crypt.HashStringENC(text);
				}
			}

		}




		/// <summary>
		/// Resets ute before anything else, so a miss leaves it initialized and with empty lists.
		/// It returns true only when a utenti1 row with that code exists, or when codice is 0.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref UtentiDb ute, bool joined = false, bool writeLock = false)
		{
			if (ute != null)
			{
				DbUtils.Initialize(ref ute);
				ute.items?.Clear();
				ute.dep_items?.Clear();
			}

			// Code 0 reports success without touching the database, leaving ute freshly
			// initialized.
			if (codice == 0)
				return true;

			if (cmd == null)
			{
				// Runs the same search on a temporary connection that is closed before returning.
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = cn };
					bool Ret = Search(ref cmd1, codice, ref ute, joined, writeLock);
					cn.Close();
					return Ret;
				}
			}

			bool Modeup = false;
			string sql;

			if (joined)
				sql = $@"{GetJoinQuery()} WHERE ute_codice = ?";
			else
				sql = $@"SELECT * FROM admin.utenti1 WHERE ute_codice = ?";
			// The lock suffix is added only to the plain select, never to the joined one.
			if (writeLock && !joined) sql += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			OdbcDataReader dr = cmd.ExecuteReader();

			while (dr.Read())
			{
				if (ute != null)
					DbUtils.SqlRead(ref dr, ref ute, joined ? null : AllExcludeFields);
				Modeup = true;
			}
			dr.Close();

			// Child rows are read only after the first reader is closed, because the command and
			// its connection are reused.
			if (Modeup && ute != null)
			{
				sql = @"
				SELECT utentigr.*, usg_desc
				FROM admin.utentigr
				LEFT JOIN admin.usergroups ON utg_cod_usg = usg_codice
				WHERE utg_cod_ute = ?
				ORDER BY utg_cod_usg
				";


				cmd.CommandText = DbUtils.QueryAdapt(sql, 0);
				cmd.Parameters.Clear();
				// The code is taken from the loaded row, not from the codice argument.
				cmd.Parameters.Add("@ute", OdbcType.Int).Value = ute.ute_codice;
				dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					UtentiGrDb gr = new UtentiGrDb();

					DbUtils.SqlRead(ref dr, ref gr);
					if (ute.items == null)
						ute.items = new List<UtentiGrDb>();
					ute.items.Add(gr);
				}
				dr.Close();

				sql = @"
				SELECT utentidp.*, dep_desc AS udp_desc
				FROM admin.utentidp
				LEFT JOIN admin.depositi ON udp_cod_dep = dep_codice
				WHERE udp_cod_ute = ?
				ORDER BY udp_cod_ute, udp_position
				";

				cmd.CommandText = DbUtils.QueryAdapt(sql, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@ute", OdbcType.Int).Value = ute.ute_codice;
				dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					UtentiDepDb udp = new UtentiDepDb();
					DbUtils.SqlRead(ref dr, ref udp);
					if (ute.dep_items == null)
						ute.dep_items = new List<UtentiDepDb>();
					ute.dep_items.Add(udp);
				}
				dr.Close();
			}


			return Modeup;
		}

		/// <summary>
		/// password is compared as-is with ute_pwdhash. The caller must therefore pass the hex
		/// SHA-256 form that CryptUser produces, not the plain text. The same user value is bound
		/// twice so that it matches either the user id or the email. Child lists are not loaded.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, string user, string password, ref UtentiDb ute, bool joined = false)
		{

			string sql;

			if (cmd == null)
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = cn };
					bool Ret = Search(ref cmd1, user, password, ref ute, joined);
					cn.Close();
					return Ret;
				}
			}

			if (ute != null)
			{
				DbUtils.Initialize(ref ute);
				ute.items?.Clear();
				ute.dep_items?.Clear();
			}

			if (joined)
				sql = $@"{GetJoinQuery()} WHERE (ute_userid = ? OR ute_email = ?) AND ute_pwdhash = ?";
			else
				sql = $@"SELECT * FROM admin.utenti1 WHERE (ute_userid = ? OR ute_email = ?) AND ute_pwdhash = ?";
			cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@user", OdbcType.VarChar).Value = user;
			cmd.Parameters.Add("@email", OdbcType.VarChar).Value = user;
			cmd.Parameters.Add("@password", OdbcType.VarChar).Value = password;

			bool mode = false;

			OdbcDataReader dr = cmd.ExecuteReader();
			// The result reflects whether any row matched, even when ute is null.
			mode = dr.HasRows;

			// If several rows match, each read overwrites ute and the last one wins.
			while (ute != null && dr.Read())
			{
				DbUtils.SqlRead(ref dr, ref ute, joined ? null : AllExcludeFields);
			}

			dr.Close();

			return mode;
		}

		/// <summary>
		/// Writes ute according to msg on the caller's command. For every message except a delete,
		/// the password is re-encoded first. Trace with ute_pwd_decoded false: ute_pwd becomes the
		/// decryption of ute_pwdpbes, ute_pwdpbes is encrypted again, and ute_pwdhash becomes the
		/// SHA-256 of it. ute_pwd is then blanked, so that column is written empty.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref UtentiDb ute, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref ute);
			if (msg != DbMessage.DB_DELETE)
			{
				string output = "";
				if (!ute.ute_pwd_decoded)
				{
					CryptUser(ute.ute_pwdpbes, false, CryptMethod.PBES, ref output);
					ute.ute_pwd = output;
				}
				CryptUser(ute.ute_pwd, true, CryptMethod.PBES, ref output);
				ute.ute_pwdpbes = output;
				CryptUser(ute.ute_pwd, true, CryptMethod.SHA256, ref output);
				ute.ute_pwdhash = output;
				ute.ute_pwd = "";
				ute.ute_pwd_decoded = false;
			}

			// Optimistic check. The stored row is re-read with a write lock, a missing row raises
			// the deleted error, and a different ute_last_update raises the modified error.
			// Inserts skip it.
			if (msg == DbMessage.DB_UPDATE ||
				msg == DbMessage.DB_DELETE ||
				msg == DbMessage.DB_CLEAR ||
				msg == DbMessage.DB_REWRITE)
			{
				UtentiDb U = new UtentiDb();
				if (!Search(ref cmd, ute.ute_codice, ref U, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				if (U.ute_last_update != ute.ute_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);

			}



			// Per le modifiche prima le cancello tutte e poi les riscrivo, serve per rendere idempotente

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_REWRITE)
			{
				// The loops in the switch then re-insert these rows from items and dep_items. An
				// empty list leaves the user with no links.
				cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.utentigr WHERE utg_cod_ute = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = ute.ute_codice;
				cmd.ExecuteNonQuery();

				cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.utentidp WHERE udp_cod_ute = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = ute.ute_codice;
				cmd.ExecuteNonQuery();
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// Retries the whole insert after each duplicate-key error, raising ute_codice
					// by one each time. For example, if code 5 exists, the next attempt uses 6.
					// Any other database error is rethrown.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ute, "admin.utenti1", null, AllExcludeFields);
							cmd.ExecuteNonQuery();

							if (ute.items != null)
							{
								foreach (UtentiGrDb gr in ute.items)
								{
									// A foreach variable cannot be passed by ref, so it is copied
									// to a local first.
									UtentiGrDb ins = gr;
									ins.utg_cod_ute = ute.ute_codice;
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ins, "admin.utentigr",
										null, UtentiGrDb.GetJoinExcludeFields());
									cmd.ExecuteNonQuery();
								}
							}

							if (ute.dep_items != null)
							{
								// Deposits are numbered 0, 1, 2… in list order. The search by code
								// reads them back in that order through ORDER BY udp_position.
								Int16 position = 0;
								foreach (UtentiDepDb dep in ute.dep_items)
								{
									UtentiDepDb ins = dep;
									ins.udp_cod_ute = ute.ute_codice;
									ins.udp_position = position;
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ins, "admin.utentidp",
										null, UtentiDepDb.GetJoinExcludeFields());
									cmd.ExecuteNonQuery();
									position++;
								}
							}
							// Refreshes ute and its child lists from the stored rows. It throws if
							// the row is not found.
							Reload(ref cmd, ref ute, joined);

						}
						// Non ho trovato la sintassi corretta per l'autoincrement solo sulla posgreSql
						// Lo gestisco quindi a livello di applicazione.
						catch (OdbcException cx)
						{
							if (DbUtils.IsDupKeyErr(cx))
							{
								ute.ute_codice++;
								continue;
							}
							throw;
						}
						break;
					}

					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:

					// The WHERE parameter is added after the SET parameters because ODBC binds "?"
					// placeholders by position.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ute, "admin.utenti1", "WHERE ute_codice = ?",
						AllExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = ute.ute_codice;
					cmd.ExecuteNonQuery();

					if (ute.items != null)
					{
						foreach (UtentiGrDb gr in ute.items)
						{
							UtentiGrDb ins = gr;
							ins.utg_cod_ute = ute.ute_codice;
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ins, "admin.utentigr", null,
								UtentiGrDb.GetJoinExcludeFields());
							cmd.ExecuteNonQuery();
						}
					}

					if (ute.dep_items != null)
					{
						Int16 position = 0;
						foreach (UtentiDepDb dep in ute.dep_items)
						{
							UtentiDepDb ins = dep;
							ins.udp_cod_ute = ute.ute_codice;
							ins.udp_position = position;
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ins, "admin.utentidp", null,
								UtentiDepDb.GetJoinExcludeFields());
							cmd.ExecuteNonQuery();
							position++;
						}
					}

					Reload(ref cmd, ref ute, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:

					// The user with code 1 cannot be deleted or cleared.
					if (ute.ute_codice == 1)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.utentigr WHERE utg_cod_ute = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = ute.ute_codice;
					cmd.ExecuteNonQuery();

					// D10 pads the code to ten digits, for example 42 becomes _ute0000000042_,
					// matching the key built in GetJoinQuery.
					string IdString = $@"_ute{ute.ute_codice:D10}_";
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.artimag2 WHERE img_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = IdString;
					cmd.ExecuteNonQuery();

					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.utentidp WHERE udp_cod_ute = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = ute.ute_codice;
					cmd.ExecuteNonQuery();

					// The main row is deleted last, after its group links, image and deposit
					// links.
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.utenti1 WHERE ute_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = ute.ute_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}


		/// <summary>
		/// Re-reads ute by its own code. The deleted error is thrown only when the row is gone.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref UtentiDb ute, bool joined)
		{
			if (!Search(ref cmd, ute.ute_codice, ref ute, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}


	public class UtentiDepDb
	{

		/// <summary>
		/// udp_desc exists only through the deposit join. It is therefore kept out of writes and
		/// out of plain reads.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>
		{
			"udp_desc",
			"items",
		};

		private static readonly string JoinQuery = @"
			SELECT utentidp.*, dep_desc AS udp_desc
			FROM admin.utentidp
			LEFT JOIN admin.depositi ON udp_cod_dep = dep_codice
		";


		public int udp_cod_ute { get; set; }
		public int udp_cod_dep { get; set; }
		public string udp_user { get; set; }
		public DateTime? udp_created_at { get; set; }
		public DateTime? udp_last_update { get; set; }
		public Int16 udp_position { get; set; }

		public string udp_desc { get; set; }

		public UtentiDepDb()
		{
			UtentiDepDb self = this;
			DbUtils.Initialize(ref self, false);
		}



		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static string GetTableName()
		{
			return "admin.utentidp";
		}


		/// <summary>
		/// Looks up a single user–deposit link by both codes and returns whether any row matched,
		/// even when udp is null. The write lock applies only to the plain select, and a joined
		/// read fills udp_desc too.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codUte, int codDep, ref UtentiDepDb udp, bool joined = false, bool writeLock = false)
		{

			if (udp != null)
				DbUtils.Initialize(ref udp);

			if (cmd == null)
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = cn };
					bool Ret = Search(ref cmd1, codUte, codDep, ref udp, joined, writeLock);
					cn.Close();
					return Ret;
				}
			}


			string sql;
			if (!joined)
				sql = @"SELECT * FROM admin.utentidp WHERE udp_cod_ute = ? AND udp_cod_dep = ?";
			else
				sql = JoinQuery + " WHERE udp_cod_ute = ? AND udp_cod_dep = ?";
			if (writeLock && !joined) sql += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codute", OdbcType.Int).Value = codUte;
			cmd.Parameters.Add("@codusg", OdbcType.Int).Value = codDep;

			bool mode = false;

			OdbcDataReader dr = cmd.ExecuteReader();
			mode = dr.HasRows;

			while (udp != null && dr.Read())
			{
				if (udp != null)
				{
					if (!joined)
						DbUtils.SqlRead(ref dr, ref udp, ExcludeFields);
					else
						DbUtils.SqlRead(ref dr, ref udp);
				}
			}

			dr.Close();

			return mode;
		}
	}
}
