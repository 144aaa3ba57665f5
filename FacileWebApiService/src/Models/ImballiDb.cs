/*
 * Reads and writes rows of admin.imballi through ODBC, with each row held in an ImballiDb whose
 * properties DbUtils fills and turns into SQL. Search fetches one row by imb_codice and opens its
 * own connection when no command is supplied. Write runs on the caller's command. Before an update
 * or delete it uses Search to lock and re-check the stored row. After an insert or update it uses
 * Search again, through Reload, to read the written row back.
 */
using System;
using System.Data.Odbc;
using System.Runtime.Serialization.Json;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
public class ImballiDb
{
	public int		imb_codice { get; set; }
	public string	imb_desc { get; set; }
	public string	imb_user { get; set; }
	public DateTime? imb_last_update { get; set; }

	public ImballiDb()
	{
		// A local copy is passed to Initialize because this cannot be passed by ref inside a
		// class.
		ImballiDb self = this; DbUtils.Initialize(ref self);
	}
	//
	public static string GetTableDescription() { return "Imballi"; }
	//
	public static bool Search(ref OdbcCommand cmd, int codice, ref ImballiDb imb, bool writeLock = false)
	{
		// The target is reset before any lookup, so a miss or code 0 leaves it initialized rather
		// than holding old values.
		if (imb != null) { DbUtils.Initialize(ref imb); }
		if (codice == 0) { return true; }
		//
		if (cmd == null)
		{
			// With no command, a connection is opened just for this lookup and the method recurses
			// on a fresh command; the using block disposes it even if the query throws.
			using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
			{
				conn.Open();
				OdbcCommand c = new OdbcCommand() { Connection = conn };
				bool result = Search(ref c, codice, ref imb, writeLock);
				conn.Close();
				return result;
			}
		}
		//
		string q = "SELECT * FROM admin.imballi WHERE imb_codice = ?";
		// With writeLock, the DbUtils lock clause is appended so the row is locked on the
		// connection that performs the write.
		if (writeLock) { q += DbUtils.GetSearchLockString(); }
		cmd.CommandText = DbUtils.QueryAdapt(q, 1);
		cmd.Parameters.Clear();
		cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
		var reader = cmd.ExecuteReader();
		// found comes from HasRows, so it reports a match even when imb is null and nothing is
		// read into an object.
		var found = reader.HasRows;
		while (imb != null && reader.Read()) { DbUtils.SqlRead(ref reader, ref imb); }
		reader.Close();
		return found;
	}
	//
	public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ImballiDb imb, ref object obj, bool joined = false)
	{
		// common fields
		DbUtils.Trim(ref imb);
		DbUtils.ToUpper(ref imb);
		//
		if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
		{
			// check delete
			var temp = new ImballiDb();
			// The stored row is re-read under lock; no row raises the deleted error, and a
			// different imb_last_update (two nulls compare equal) means the row changed since imb
			// was loaded.
			if (!Search(ref cmd, imb.imb_codice, ref temp, true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
			//
			// check concurrency
			if (temp.imb_last_update != imb.imb_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }
		}
		//Mandatory fields
		if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
		{
			if (string.IsNullOrWhiteSpace(imb.imb_desc)) { throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : {1}", imb.imb_codice, "desc"), RsaException.CampoObbligatorioErr); }
		}
		switch (msg)
		{		
		case DbMessage.DB_INSERT:
			// Each duplicate-key failure bumps the code and retries: starting at 5 with 5 and 6
			// taken, it tries 5, 6, then stores 7, and Reload reads row 7 back into imb.
			while (true)
			{
				try
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref imb, "admin.imballi");
					cmd.ExecuteNonQuery();
					// reload for confirmation
					Reload(ref cmd, ref imb);
				}
				catch (OdbcException ex)
				{
					if (DbUtils.IsDupKeyErr(ex))
					{
						++imb.imb_codice;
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
		case DbMessage.DB_BULK_INS:
			try
			{
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref imb, "admin.imballi");
				cmd.ExecuteNonQuery();
			}
			catch (OdbcException ex)
			{
				// In a bulk insert, a duplicate key turns the insert into an update of the
				// existing row without the lock and timestamp checks; a second duplicate-key error
				// becomes an RsaException naming the code.
				if (DbUtils.IsDupKeyErr(ex))
				{
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref imb, "admin.imballi", "WHERE imb_codice = ?");
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = imb.imb_codice;
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exex)
					{
						if (DbUtils.IsDupKeyErr(exex)) { throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", imb.imb_codice), RsaException.DuplicateErr); }
						else { throw; }
					}
				}
				else { throw; }
			}
			break;
		case DbMessage.DB_UPDATE:
		case DbMessage.DB_REWRITE:
			//
			cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref imb, "admin.imballi", "WHERE imb_codice = ?");
			cmd.Parameters.Add("@numero", OdbcType.Int).Value = imb.imb_codice;
			cmd.ExecuteNonQuery();
			// reload for confirmation
			Reload(ref cmd, ref imb);
			break;
		//
		case DbMessage.DB_DELETE:
		case DbMessage.DB_CLEAR:            
			// check fat
			cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_imb = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = imb.imb_codice;
			// Deletion is refused while any admin.fatture2 row refers to this code through
			// fat_imb.
			if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) { throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr); }
			// delete
			cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.imballi WHERE imb_codice = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = imb.imb_codice;
			cmd.ExecuteNonQuery();
			break;
		}
	}
	//
	public static void Reload(ref OdbcCommand cmd, ref ImballiDb imb)
	{
		// Search resets imb before reading, so after Reload every field comes from the stored row.
		if (!Search(ref cmd, imb.imb_codice, ref imb)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
	}
}
}
