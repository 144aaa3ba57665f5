/*
 * Maps one row of admin.autorizza to an object and reads and writes it over ODBC. Each row is
 * keyed by user group, endpoint type and endpoint code, and carries insert, update, delete, view
 * and three special permission flags. Search loads a row by the three-part key, opening its own
 * connection when no command is given. Write validates and runs an insert, update or delete on the
 * caller's command, then calls Reload, which goes back through Search to refresh the object. Every
 * step reuses the same OdbcCommand, so its text and parameters are overwritten each time.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
    public class AuthorizationsDb
    {
        // Prosizioni dei campi della tabella
        public int aut_cod_usg { get; set; }
        public Int16 aut_tipo_end { get; set; }
        public int aut_cod_end { get; set; }
        public Boolean aut_insert { get; set; }
        public Boolean aut_update { get; set; }
        public Boolean aut_delete { get; set; }
        public Boolean aut_view { get; set; }
        public Boolean aut_special1 { get; set; }
        public Boolean aut_special2 { get; set; }
        public Boolean aut_special3 { get; set; }
        public string aut_user { get; set; }
        public DateTime? aut_created_at { get; set; }
        public DateTime? aut_last_update { get; set; }

        public AuthorizationsDb()
        {
            // A class cannot pass this by ref, so a local copy of the reference is handed to
            // Initialize; both point to the same object.
            AuthorizationsDb aut = this;

            Initialize(ref aut);
        }

        /// <summary>
        /// Returns true when at least one row matches the key. When aut is not null it is filled
        /// from each row read, so the last row wins; when aut is null the call only tests
        /// existence. writeLock appends the clause from GetSearchLockString.
        /// </summary>
        public static Boolean Search(ref OdbcCommand cmd, int codUsg, Int16 tipoEnd, int codEnd, ref AuthorizationsDb aut, Boolean writeLock = false)
        {
            if (aut != null)
                Initialize(ref aut);

            // Without a command, a connection is opened just for this call and the method recurses
            // with a fresh command. The using block disposes the connection once the recursive
            // result is returned.
            if (cmd == null)
            {
                using (OdbcConnection cnn = new OdbcConnection(GetConnectionString()))
                {
                    cnn.Open();
                    OdbcCommand cmdd = new OdbcCommand { Connection = cnn };
                    return Search(ref cmdd, codUsg, tipoEnd, codEnd, ref aut, writeLock);
                }
            }

            Boolean isFound = false;
            String qry = QueryAdapt("SELECT * FROM admin.autorizza WHERE aut_cod_usg = ? AND aut_tipo_end = ? AND aut_cod_end = ?", 1);
            if (writeLock)
                qry += GetSearchLockString();
            cmd.CommandText = qry;


            // Parameters left by an earlier statement on the shared command are removed. ODBC
            // binds ? placeholders by position, so the three keys must be added in the same order
            // as the WHERE clause.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("codusg", OdbcType.Int).Value = codUsg;
            cmd.Parameters.Add("tipusg", OdbcType.SmallInt).Value = tipoEnd;
            cmd.Parameters.Add("codend", OdbcType.Int).Value = codEnd;

            OdbcDataReader dbResp = cmd.ExecuteReader();

            while (dbResp.Read())
            {
                if (aut != null)
                    SqlRead(ref dbResp, ref aut);
                isFound = true;
            }
            dbResp.Close();
            return isFound;
        }

        /// <summary>
        /// Rows are identified only by the three key fields. aut is trimmed first and, after an
        /// insert or update, reloaded in place so the caller sees the stored row.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AuthorizationsDb aut, ref object obj, Boolean joined = false)
        {
            Trim(ref aut);

            // Optimistic concurrency check: the stored row is re-read with a write lock. A missing
            // row raises the deleted error, and an aut_last_update different from the caller's
            // raises the modified error, so no write happens on stale data.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                AuthorizationsDb auth2 = new AuthorizationsDb();
                if (!Search(ref cmd, aut.aut_cod_usg, aut.aut_tipo_end,aut.aut_cod_end, ref auth2, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (auth2.aut_last_update != aut.aut_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // An insert or update is refused unless the referenced endpoint and user group both
            // exist.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                EndPointsDb end = null;
                if (!EndPointsDb.Search(ref cmd, aut.aut_tipo_end,aut.aut_cod_end,ref end))
                    throw new RsaException(RsaException.EndpointMsg, RsaException.EndpointErr);

                UserGroupsDb usg = null;                    
                if (!UserGroupsDb.Search(ref cmd, aut.aut_cod_usg, ref usg))
                    throw new RsaException(RsaException.UserGroupsMsg, RsaException.UserGroupsErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aut, "admin.autorizza");
                        cmd.ExecuteNonQuery();
                        Reload(ref cmd, ref aut, joined);
                    }
                    catch (OdbcException ex)
                    {
                        // A duplicate key means the row already exists, so the insert becomes an
                        // update of that row. The key parameters are added after those prepared by
                        // SqlCommand because the WHERE placeholders come last and binding is
                        // positional.
                        if (IsDupKeyErr(ex))
                        {
                            cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref aut, "admin.autorizza", "WHERE aut_cod_usg = ? AND aut_tipo_end = ? AND aut_cod_end = ?");
                            cmd.Parameters.Add("codusg", OdbcType.Int).Value = aut.aut_cod_usg;
                            cmd.Parameters.Add("tipusg", OdbcType.SmallInt).Value = aut.aut_tipo_end;
                            cmd.Parameters.Add("codend", OdbcType.Int).Value = aut.aut_cod_end;
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref aut, joined);
                        }
                        else
                            throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:                            
                    // Same update as the insert fallback: the key parameters follow the SET
                    // parameters in placeholder order.
                    cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref aut, "admin.autorizza", "WHERE aut_cod_usg = ? AND aut_tipo_end = ? AND aut_cod_end = ?");
                    cmd.Parameters.Add("codusg", OdbcType.Int).Value = aut.aut_cod_usg;
                    cmd.Parameters.Add("tipusg", OdbcType.SmallInt).Value = aut.aut_tipo_end;
                    cmd.Parameters.Add("codend", OdbcType.Int).Value = aut.aut_cod_end;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref aut, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // The delete builds its own parameter list, so the parameters left by the
                    // concurrency Search are cleared first.
                    cmd.CommandText = QueryAdapt("DELETE FROM admin.autorizza WHERE aut_cod_usg = ? AND aut_tipo_end = ? AND aut_cod_end = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codusg", OdbcType.Int).Value = aut.aut_cod_usg;
                    cmd.Parameters.Add("tipusg", OdbcType.SmallInt).Value = aut.aut_tipo_end;
                    cmd.Parameters.Add("codend", OdbcType.Int).Value = aut.aut_cod_end;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads the row by its key into aut, passing joined as the lock flag. It throws the
        /// deleted-row error if the row is gone.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref AuthorizationsDb aut, Boolean joined)
        {
            if (!Search(ref cmd, aut.aut_cod_usg, aut.aut_tipo_end, aut.aut_cod_end, ref aut, joined))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
