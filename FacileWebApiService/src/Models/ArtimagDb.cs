using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using System.Net.Http;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using Serilog;

namespace FacileWebApiService.Models
{
    public class ArtimagDb
    {
        private const int SmallSize = 240;
        private const short SwapGap = 20000;
        public string img_codice { get; set; }
        public short img_tipo { get; set; }
        public short img_formato { get; set; }
        public DateTime? img_file_data { get; set; }
        public int img_web_id { get; set; }
        public short img_tab_col { get; set; }
        public int img_cod_col { get; set; }
        public int img_bytes_size { get; set; }
        public DateTime? img_last_web_update { get; set; }
        public string img_user { get; set; }
        public DateTime? img_last_update { get; set; }
        public string img_data { get; set; }

        public ArtimagDb()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Converts a byte array into an Image 
        /// </summary>
        /// <param name="byteArrayIn">The byte array to convert into an Image</param>
        /// <returns>A Bitmap Image from the byte array</returns>
        public static System.Drawing.Image ByteArrayToImage(byte[] byteArrayIn)
        {
            if (byteArrayIn == null)
            {
                return (null);
            }
            System.IO.MemoryStream ms = new System.IO.MemoryStream(byteArrayIn, 0, byteArrayIn.Length);
            // Writing the bytes again overwrites the same buffer with identical content, and the
            // stream stays open because Image.FromStream needs it for the lifetime of the image.
            ms.Write(byteArrayIn, 0, byteArrayIn.Length);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms, true);
            return (returnImage);
        }

        /// <summary>
        /// Converts an Image into a byte array
        /// </summary>
        /// <param name="imageIn">An Image to convert in a byte array</param>
        /// <returns>A byte array converted from the Image</returns>
        public static byte[] ImageToByteArray(System.Drawing.Bitmap imageIn, System.Drawing.Imaging.ImageFormat format)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            imageIn.Save(ms, format);
            byte[] result = ms.ToArray();
            return (result);
        }

        /// <summary>
        /// Resize Images
        /// </summary>
        public static Bitmap ResizeImage(System.Drawing.Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            Bitmap destImage;

            // PNG sources get a 32-bit ARGB canvas so that the alpha channel survives the resize.
            if(Object.Equals(image.RawFormat, ImageFormat.Png) ) 
            {
                destImage = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            }
            else 
            {
                destImage = new Bitmap(width, height);
            }
            // Copying the source DPI keeps the printed size of the copy consistent with the
            // original.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = System.Drawing.Graphics.FromImage(destImage))
            {
                // SourceCopy writes the source pixels as they are, alpha included, instead of
                // blending them with the empty canvas.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors the source at its edges, which stops a dark or
                    // transparent fringe forming along the border when bicubic sampling reads
                    // outside the image.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return (destImage);
        }

        /// <summary>
        /// Summary description for the table
        /// </summary>
        /// <returns>A string summary of the artimag used as log messages</returns>
        public static string GetTableDescription()
        {
            return("Immagini Articoli");
        }

        /// <summary>
        /// Searches for an artimag using the given code and size check
        /// </summary>
        /// <param name="cmd">An SQL command ready to be issued</param>
        /// <param name="formato">The size of thge image to search for</param>
        /// <param name="codice">The code to be used in the search</param>
        /// <param name="img">An object to bind the search</param>
        /// <param name="partial">True if the object is being bound only to a portion</param>
        /// <param name="writeLock">True if the search should be lock for write</param>
        /// <returns>False if not found, else True (a field will be filled)</returns>
        public static bool Search(ref OdbcCommand cmd, int formato, string codice, ref ArtimagDb img, bool partial = false, bool writeLock = false)
        {
            // The object is reset before the read, so a search that finds nothing leaves the
            // fields at their initial values.
            if (img != null) {
                DbUtils.Initialize(ref img);
            }

            // A null command makes the search open its own connection and run once; otherwise the
            // caller's connection and transaction are used.
            if (cmd == null) {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
                    conn.Open();
                    OdbcCommand xcmd = new OdbcCommand();
                    xcmd.Connection = conn;
                    var rtn = Search(ref xcmd, formato, codice, ref img, partial, writeLock);
                    conn.Close();
                    return (rtn);
                }
            }

            String stmt;
            if(partial) 
            {
                stmt = "SELECT img_codice, img_tipo, img_formato, img_file_data, img_web_id, img_tab_col, img_cod_col, img_bytes_size, img_last_web_update, img_user, img_last_update" +
                    " FROM admin.artimag2 WHERE img_formato = ? AND " + "img_codice = " + codice.SqlQuote();
            }
            else 
            {
                stmt = "SELECT * FROM admin.artimag2 WHERE img_formato = ? AND " + "img_codice = " + codice.SqlQuote();
            }
            if (writeLock) {
                stmt += DbUtils.GetSearchLockString();
            }

            cmd.CommandText = DbUtils.QueryAdapt(stmt);
            cmd.Parameters.Clear();
            // Only the slot goes in as a parameter; the code is quoted into the SQL text.
            cmd.Parameters.Add("@formato", OdbcType.SmallInt).Value = formato;

            List<string> exceptList = null;
            // A partial read leaves img_data unbound, so large image payloads are not loaded.
            if (partial) {
                exceptList = new List<string>() {"img_data"};
            }

            var reader = cmd.ExecuteReader();
            // The result comes from HasRows, so it is true even when img is null and no fields are
            // filled.
            bool hasRows = reader.HasRows;
            while (img != null && reader.Read()) {
                DbUtils.SqlRead(ref reader, ref img, exceptList);
            }
            reader.Close();

            return (hasRows);
        }

        /// <summary>
        /// Writes an artimag to the database
        /// </summary>
        /// <param name="cmd">The SQL command to be issued to write the artimag to the database.</param>
        /// <param name="msg">DB_INSERT, DB_UPDATE, or DB_DELETE</param>
        /// <param name="img">A pointer to the object for the DB operation</param>
        /// <param name="obj">Nothing, Existing, or Other object used for consistency checking.</param>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtimagDb img, ref object obj, bool partial = true)
        {
            DbUtils.Trim(ref img);

            /* prepare for exceptions */
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || 
                msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) 
            {
                var img2 = new ArtimagDb();
                // The row is searched with a write lock, so it stays locked until the transaction
                // ends; a missing row means it was deleted.
                if (!ArtimagDb.Search(ref cmd, img.img_formato, img.img_codice, ref img2, true, true)) { //lock in write
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                // The stored timestamp must match the one the caller read, otherwise another
                // writer changed the row in between and the operation is refused.
                if (img2.img_last_update != img.img_last_update) {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            if(msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE) 
            {
                /* 
                 * If code is NOT like: "_cli%%_", "_for%%_", "_ope%%_", "_age%%_", "_ute%%_"
                 * they check that the article exists (i.e. we are not uploading the customer, or the supplier, of agent or user)
                 * and the color too.
                 */
                bool checkArt = !(img.img_codice.StartsWith("_cli") && img.img_codice.EndsWith("_") && img.img_codice.Length == 15);
                if(img.img_codice.StartsWith("_for") && img.img_codice.Length == 15 && img.img_codice.EndsWith("_")) {
                    checkArt = false;
                }
                if(img.img_codice.StartsWith("_ute") && img.img_codice.Length == 15 && img.img_codice.EndsWith("_")) {
                    checkArt = false;
                }
                if(img.img_codice.StartsWith("_age") && img.img_codice.Length == 15 && img.img_codice.EndsWith("_")) {
                    checkArt = false;
                }
                if(img.img_codice.StartsWith("_ope") && img.img_codice.Length == 15 && img.img_codice.EndsWith("_")) {
                    checkArt = false;
                }
                if(img.img_codice.StartsWith("_cli") && img.img_codice.Length == 15 && img.img_codice.EndsWith("_")) {
                    checkArt = false;
                }
                // Insert and update both need the article and colour to exist before any row is
                // written.
                if(checkArt) {
                    ArtAnagDb art = null;
                    if (!ArtAnagDb.Search(ref cmd, img.img_codice, ref art)) {
                        throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                    }
                    TabelleDb tabcol = null;
                    if(!TabelleDb.Search(ref cmd, img.img_tab_col, img.img_cod_col, ref tabcol)) {
                        throw new RsaException(RsaException.ColoreMsg, RsaException.ColoreErr);
                    }
                }
            }

            switch(msg) 
            {
                case DbMessage.DB_INSERT:
                    for(;;) 
                    {
                        try 
                        {
                            /* insert is missing bytes_size and we are adding the artimag */

                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref img, "admin.artimag2");
                            cmd.ExecuteNonQuery();

                            /* delete secondary format */
                            cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_codice = " + img.img_codice.SqlQuote() + " AND img_formato = ?", 0); 
                            cmd.Parameters.Clear();
                            // The slot above the new primary holds its reduced copy; a stale row
                            // there is removed first so that the copy insert below does not hit a
                            // duplicate key.
                            cmd.Parameters.Add("formato", OdbcType.Int).Value = img.img_formato + 1;
                            cmd.ExecuteNonQuery();

                            /* now we need to compute and write the SmallSize image */
                            Bitmap originalImage = (Bitmap)ByteArrayToImage(Convert.FromBase64String(img.img_data));
                            // Only images wider or taller than SmallSize are reduced; smaller ones
                            // are stored again unchanged as the copy.
                            if(originalImage.Width > ArtimagDb.SmallSize || originalImage.Height > ArtimagDb.SmallSize) 
                            {
                                double scale;
                                // The scale comes from the longer side, so the aspect ratio is
                                // kept and the longer side lands on 240. For example 1200x800
                                // gives scale 0.2 and 240x160.
                                if(originalImage.Width > originalImage.Height)
                                { 
                                    scale = (double)ArtimagDb.SmallSize / (double)originalImage.Width;
                                }
                                else 
                                {
                                    scale = (double)ArtimagDb.SmallSize / (double)originalImage.Height;
                                }
                                // The cast to int truncates, so a very thin image can give a zero
                                // side, which Bitmap rejects.
                                originalImage = ResizeImage(originalImage, (int)(scale * originalImage.Width), (int)(scale * originalImage.Height));
                            }

                            /* write the image to the database as a second format image */
                            var imgBytesTwo = ArtimagDb.ImageToByteArray(originalImage, img.img_tipo == 15 ? ImageFormat.Png : ImageFormat.Jpeg);
                            var imgTwo = new ArtimagDb();
                            imgTwo.img_codice = img.img_codice;
                            imgTwo.img_tipo = img.img_tipo;
                            imgTwo.img_formato = (short)(img.img_formato + 1);
                            imgTwo.img_file_data = img.img_file_data;
                            imgTwo.img_web_id = img.img_web_id;
                            imgTwo.img_tab_col = img.img_tab_col;
                            imgTwo.img_cod_col = img.img_cod_col;
                            imgTwo.img_bytes_size = imgBytesTwo.Length;
                            imgTwo.img_last_web_update = img.img_last_web_update;
                            imgTwo.img_user = img.img_user;
                            imgTwo.img_last_update = img.img_last_update;
                            imgTwo.img_data = Convert.ToBase64String(imgBytesTwo);
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref imgTwo, "admin.artimag2");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException odbcex)
                        {
                            // A duplicate key means the primary slot is already taken, so the pair
                            // moves up by two to keep the primary even, and the whole insert runs
                            // again. Nothing bounds the number of retries.
                            if (DbUtils.IsDupKeyErr(odbcex)) 
                            {
                                /*
                                 * There was collision. Recompute the format and try again.
                                 * Yes, we may loop forever...
                                 */
                                img.img_formato = (short)(img.img_formato + 2);
                                continue;
                            }
                            throw;
                        }
                        return;
                    }

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR: /* first format only and renumbering */
                    /* also delete the secondary format */
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_codice = " + img.img_codice.SqlQuote() + " AND img_formato IN (?, ?)", 0); 
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@form1", OdbcType.SmallInt).Value = img.img_formato;
                    // Each primary slot is even and its reduced copy is the next odd slot, so the
                    // partner of 4 is 5 and the partner of 5 is 4; both rows go together.
                    cmd.Parameters.Add("@form2", OdbcType.SmallInt).Value = img.img_formato % 2 == 0 ? (img.img_formato+1) : (img.img_formato-1);
                    cmd.ExecuteNonQuery();

                    /* 
                     * now we need to re-number the remaining articles
                     * e.g [0] [1] [2] [4] [6] [7] [9]
                     * becomes [0] [1] [2] [3] [4] [5] [6] 
                     * we just use the nternal ID as stargin point [0] -> [0]
                     * next is greater by two to [2]... 
                     *
                     */
                    var fmtList = new List<short>();
                    // The remaining slots are read in ascending order under a write lock, so
                    // renumbering sees a stable list and fills the gaps from 0 upward.
                    string clause = "SELECT img_formato FROM admin.artimag2 WHERE img_codice = " + 
                        img.img_codice.SqlQuote() + " ORDER BY img_formato " +
                        DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim();
                    cmd.CommandText = DbUtils.QueryAdapt(clause, 0);
                    cmd.Parameters.Clear();
                    var reader = cmd.ExecuteReader();
                    while(reader.Read()) {
                        fmtList.Add(reader.GetInt16(reader.GetOrdinal("img_formato")));
                    }
                    reader.Close();

                    short next = 0;
                    clause = DbUtils.QueryAdapt("UPDATE admin.artimag2 SET img_formato = ?, img_last_update = Now()" +
                        " WHERE img_codice = " + img.img_codice.SqlQuote() + " AND img_formato = ?", 0); 
                    foreach(var d in fmtList) {
                        // After ordering, each slot must have the same parity as its target; a
                        // primary sitting at an odd slot or an orphan copy means the pairs are out
                        // of step, and renumbering stops with an error.
                        if(d % 2 != next % 2) {
                            throw new RsaException(RsaException.ImgDisallineateMsg, RsaException.ImgDisallineateErr);
                        }
                        // Moving each row down to the lowest free number never collides, because
                        // next is never greater than d and the slot at next was freed earlier in
                        // the same pass. For example 0 1 4 5 becomes 0 1 2 3.
                        if(d != next) {
                            cmd.CommandText = clause;
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@form1", OdbcType.SmallInt).Value = next;
                            cmd.Parameters.Add("@form2", OdbcType.SmallInt).Value = d;
                            cmd.ExecuteNonQuery();
                        }
                        next = (short)(next + 1);
                    }

                    return;
                    
                /* do nothing */
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    return;
            }
        }

        /// <summary>
        /// Swaps the ordering of the images for a given article.
        /// 
        /// Example of use for an article with 3 images and you want to put the third one to the
        /// the vector [0,0] [0,2] [0,4] becomes [0,4][0,0][0,2]
        ///     
        /// Swap path for BOTH primary and secondary format according with the table:
        /// 1 => 0     0 => 1      3 (primary)
        /// 3 => 2     2 => 3      3 (secondary)
        /// 3 => 0     0 => -3     +3 (primary)      +20000 ( +20000 )
        /// 3 => 0     0 => -3     +3 (secondary)    +20000 ( +20000 )
        /// 1 => 3     3 => -1     -2 (primary)      +20000
        /// 2 => 3     3 => -1     -2 (secondary)    +20000
        /// -1 => 1    1 => 2      +2 (primary)
        /// -1 => 1    1 => 2      +2 (secondary)
        /// 
        /// </summary>
        /// <param name="cmd">An SQL command object to issue the set of SQL</param>
        /// <param name="msg">The operation to be issued</param>
        /// <param name="codice">The code to use for the operation</param>
        /// <param name="arr">A list of ints used as ordering for the articles</param>
        /// <param name="parial">True if the operation should be conducted on all images or just 1 image</param>
        public static void Swap(ref OdbcCommand cmd, DbMessage msg, ref string codice, ref IList<SwapList> arr, bool parial = false)
        {
            if(arr == null) 
            {
                return;
            }
            if(String.IsNullOrWhiteSpace(codice)) 
            {
                return;
            }

            /* Prepare the stmt to check the records to be new ordered exists */
            bool first = true;
            var stmt = "SELECT * FROM admin.artimag2";
            // Each requested slot is listed along with its partner, so both rows of every pair are
            // covered.
            var check = " WHERE img_codice = " + codice.SqlQuote() + " AND img_formato IN (";
            foreach(var d in arr) 
            {
                if(!first) {
                    check += ", ";
                }
                check += String.Format("{0}", d.img_formato);
                if(d.img_formato % 2 == 0) {
                    check += String.Format(", {0}", d.img_formato+1);
                } 
                else {
                    check += String.Format(", {0}", d.img_formato-1);
                }
                first = false;
            }
            check += ")";

            cmd.CommandText = DbUtils.QueryAdapt(stmt + check, 0);
            cmd.Parameters.Clear();
            cmd.ExecuteNonQuery();

            /* Procedure the replacements */
            var update = DbUtils.QueryAdapt("UPDATE admin.artimag2 SET img_formato = ? WHERE img_codice = " + 
                codice.SqlQuote() + " AND img_formato = ?", 0);
            foreach(var v in arr) 
            {
                // temp is the even primary slot of the pair and partner is the odd copy slot,
                // whichever of the two was passed in.
                int temp = v.img_formato % 2 == 0 ? v.img_formato : v.img_formato-1; 
                int partner = v.img_formato % 2 != 0 ? v.img_formato : v.img_formato+1;

                /* This update avoid collision */
                cmd.CommandText = update;
                cmd.Parameters.Clear();
                // First every listed pair is parked at -(slot + 20000), which lies outside the
                // range of real slots; for example slot 4 goes to -20004 and 5 to -20005. This
                // keeps the renumbering below from hitting slots that are still occupied.
                cmd.Parameters.Add("new_fmt", OdbcType.SmallInt).Value = -(temp + ArtimagDb.SwapGap);
                cmd.Parameters.Add("old_fmt", OdbcType.SmallInt).Value = temp;
                cmd.ExecuteNonQuery();

                cmd.CommandText = update;
                cmd.Parameters.Clear();
                cmd.Parameters.Add("new_fmt", OdbcType.SmallInt).Value = -(partner + ArtimagDb.SwapGap);
                cmd.Parameters.Add("old_fmt", OdbcType.SmallInt).Value = partner;
                cmd.ExecuteNonQuery();
            }

            /* Now the updates are fine */
            short next = 0;
            update = DbUtils.QueryAdapt("UPDATE admin.artimag2 SET img_formato = ?, img_last_update = Now()" +
                " WHERE img_codice = " + codice.SqlQuote() + " AND img_formato = ?", 0);
            foreach(var v in arr) 
            {
                int temp = v.img_formato % 2 == 0 ? v.img_formato : v.img_formato-1; 
                int partner = v.img_formato % 2 != 0 ? v.img_formato : v.img_formato+1;

                for(;;) 
                {
                    try 
                    {
                        cmd.CommandText = update;
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("new_fmt", OdbcType.SmallInt).Value = next;
                        cmd.Parameters.Add("ild_fmt", OdbcType.SmallInt).Value = -(temp + ArtimagDb.SwapGap);
                        cmd.ExecuteNonQuery();
                        break;
                    }
                    catch (OdbcException odbcex)
                    {
                        // When a slot is still held by a pair that is not in the list, the target
                        // moves up by two and the update is tried again, which keeps the primary
                        // on an even number.
                        if (DbUtils.IsDupKeyErr(odbcex)) 
                        {
                            next = (short)(next + 2);
                            continue;
                        }
                        throw;
                    }
                }

                next = (short)(next + 1);
                // The partner goes to the slot right after its primary, so the pair stays
                // adjacent.
                cmd.CommandText = DbUtils.QueryAdapt(update, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("new_fmt", OdbcType.SmallInt).Value = next;
                cmd.Parameters.Add("old_fmt", OdbcType.SmallInt).Value = -(partner + ArtimagDb.SwapGap);
                cmd.ExecuteNonQuery();
                next = (short)(next + 1);
            }
        }
        
        /// <summary>
        /// Reloads the image. Useful after a failed upload/download
        /// </summary>
        /// <param name="cmd">The command</param>
        /// <param name="img">The item to loaded</param>
        /// <param name="partial">True if the siamg isn't to be loaded fully</param>
        public static void Reload(ref OdbcCommand cmd, ref ArtimagDb img, bool partial)
        {
            // This reads into the same object that supplies the slot and code; a row that is gone
            // is reported as deleted.
            if(!ArtimagDb.Search(ref cmd, img.img_formato, img.img_codice, ref img, partial)) {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
