/*
 * Reads and writes rows of admin.invelett keyed by inv_serial, with each row held in an InvelettDb
 * whose properties DbUtils fills and turns into SQL. Search loads one row and opens its own
 * connection when no command is given. Write trims the row and checks updates and deletes against
 * the locked stored copy. For inserts and updates it requires inv_dep, inv_sez and inv_codice to
 * be set and found by DepositiDb, SezioniDb and ArtAnagDb. It then runs the statement on the
 * caller's command.
 */
using System;
using System.Data.Odbc;
using System.Runtime.Serialization.Json;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
public class InvelettDb
{
	public short	inv_flag { get; set; }
	public int		inv_serial { get; set; }
	public int		inv_dep { get; set; }
	public string	inv_codice { get; set; }
	public double	inv_qta { get; set; }
	public DateTime? inv_date { get; set; }
	public TimeSpan? inv_time { get; set; }
	public double	inv_ret { get; set; }
	public double	inv_val { get; set; }
	public int		inv_idxtag { get; set; }
	public short	inv_tab_col { get; set; }
	public int		inv_cod_col { get; set; }
	public string	inv_user { get; set; }
	public DateTime? inv_last_update { get; set; }
	public int		inv_sez { get; set; }
	public string	inv_unused { get; set; }

	public InvelettDb()
	{
		// Initialize is reached through a local because this cannot be passed by ref.
		InvelettDb self = this; DbUtils.Initialize(ref self);
	}
	//
	public static string GetTableName() { return "admin.invelett"; }
	public static string GetTableDescription() { return "Letture Inventario"; }
	//
	public static bool Search(ref OdbcCommand cmd, int codice, ref InvelettDb inv, bool writeLock = false)
	{
		if (inv != null) { DbUtils.Initialize(ref inv); }
		// Serial 0 counts as found without a query, leaving inv just initialized.
		if (codice == 0) { return true; }
		//
		if (cmd == null)
		{
			using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
			{
				conn.Open();
				OdbcCommand c = new OdbcCommand() { Connection = conn };
				bool result = Search(ref c, codice, ref inv, writeLock);
				conn.Close();
				return result;
			}
		}
		//
		bool found = false;
		string q = "SELECT * FROM admin.invelett WHERE inv_serial = ?";
		if (writeLock) { q += DbUtils.GetSearchLockString(); }
		cmd.CommandText = DbUtils.QueryAdapt(q, 1);
		cmd.Parameters.Clear();
		cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
		var reader = cmd.ExecuteReader();
		// found is set only when a row is actually read, so it works whether or not inv is null;
		// with several rows, the last one read fills inv.
		while (reader.Read())
		{
			if (inv != null) { DbUtils.SqlRead(ref reader, ref inv); }
			found = true;
		}
		reader.Close();
		return found;
	}
	//
	public static void Write(ref OdbcCommand cmd, DbMessage msg, ref InvelettDb inv, ref object obj, bool joined = false)
	{
		// common fields
		DbUtils.Trim(ref inv);
		//
		if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
		{
			// check delete
			var temp = new InvelettDb();
			// The stored row is re-read with the lock clause on the caller's command; no row
			// raises the deleted error, and a different inv_last_update (two nulls compare equal)
			// raises the modified error.
			if (!Search(ref cmd, inv.inv_serial, ref temp, true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
			//
			// check concurrency
			if (temp.inv_last_update != inv.inv_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }
		}
		//Mandatory fields
		if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
		{
			// Each reference must be nonzero here before its existence is checked below.
			if (inv.inv_dep == 0) { throw new RsaException(RsaException.DepositoMsg, RsaException.DepositoErr); }
			if (inv.inv_sez == 0) { throw new RsaException(RsaException.SezioneMsg, RsaException.SezioneErr); }
			if (string.IsNullOrWhiteSpace(inv.inv_codice)) { throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr); }
			//
			DepositiDb dep = null;
			// The lookups pass null targets, so they test existence only; they reuse cmd, whose
			// command text the write statement below sets again.
			if (!DepositiDb.Search(ref cmd, inv.inv_dep, ref dep)) { throw new RsaException(RsaException.DepositoMsg, RsaException.DepositoErr); }
			SezioniDb sez = null;
			if (!SezioniDb.Search(ref cmd, inv.inv_sez, ref sez)) { throw new RsaException(RsaException.SezioneMsg, RsaException.SezioneErr); }
			ArtAnagDb art = null;
			if (!ArtAnagDb.Search(ref cmd, inv.inv_codice, ref art)) { throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr); }
		}
		// DB_BULK_INS matches no case here and skips the validation above, so it only trims inv
		// and writes nothing.
		switch (msg)
		{		
		case DbMessage.DB_INSERT:
			//
			if (inv.inv_date == null)
			{
				// A missing date and time default to the current local clock; the time keeps whole
				// seconds only, so 14:05:09.730 is stored as 14:05:09.
				inv.inv_date = DateTime.Now;
			}
			if (inv.inv_time == null)
			{
				inv.inv_time = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
			}
			// Retries increment inv_serial in place, so after the loop inv holds the serial that
			// was stored; no reread follows, unlike the insert path that reloads.
			while (true)
			{
				try
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref inv, InvelettDb.GetTableName());
					cmd.ExecuteNonQuery();
				}
				catch (OdbcException ex)
				{
					// On a duplicate key SQLSTATE the serial is bumped by one and the insert
					// retried; any other state escapes.
					if (DbUtils.IsDupKeyErr(ex))
					{
						++inv.inv_serial;
						continue;
					}
					else
					{
						throw;
					}
				}
				break;
			}
			break;
		case DbMessage.DB_UPDATE:
		case DbMessage.DB_REWRITE:
			//
			cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref inv, InvelettDb.GetTableName(), "WHERE inv_serial = ?");
			// The serial is added after whatever parameters SqlCommand leaves on cmd, filling the
			// trailing WHERE placeholder.
			cmd.Parameters.Add("@numero", OdbcType.Int).Value = inv.inv_serial;
			cmd.ExecuteNonQuery();
			break;
		case DbMessage.DB_DELETE:
		case DbMessage.DB_CLEAR:            
			// delete
			cmd.CommandText = "DELETE FROM " + InvelettDb.GetTableName() + " WHERE inv_serial = ?";
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = inv.inv_serial;
			cmd.ExecuteNonQuery();
			break;
		}
	}
}
}
