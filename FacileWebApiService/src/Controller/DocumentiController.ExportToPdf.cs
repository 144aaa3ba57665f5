/*
 * Exports one stored document to PDF through the Crystal wrapper and returns it as Base64 text
 * inside a FacileJson response. The flow opens one ODBC connection, loads and totals the header
 * through FattureDb and FattureExtensions, and flags an unprinted type 7 document as printed. It
 * then picks a report branch from the document type and the company model numbers in
 * GetImpoOptions, which give the template name, paper layout and extra parameters. After CryEsegui
 * and CryClose, the PDF file is read into memory, optionally emailed through Chilkat, deleted, and
 * added to the response. Failures are mapped to HTTP error responses by exception type.
 */
using Serilog;
using System.Web.Http;
using System.Web.Http.Cors;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Diagnostics;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using FacileWebApiService.Helpers;
using System.Net.Http;
using System.Data.Odbc;
using System.IO;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// This endpoint exports one stored document as a PDF. It picks the template by document
        /// type and the company's model settings, and can send the PDF by email. prezzi selects the
        /// template variant with prices for delivery notes and orders. Any failure is turned into a
        /// 500 response.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/exporttopdf/{anno}/{tipo}/{numdoc}")]
        [Route("api/documenti/exporttopdf/{anno}/{tipo}/{numdoc}/{prezzi}")]
        [Route("api/documenti/exporttopdf/{anno}/{tipo}/{numdoc}/{prezzi}/{sendMail}")]
        public FacileJson<Reports> ExportToPdf(int anno, short tipo, int numdoc, bool prezzi = false, bool sendMail = false)
        {
            // Data stays null until a report is added. On success it holds exactly one item.
            var response = new FacileJson<Reports>();

            // The try block wraps the connection, the report and the email, so an exception at any
            // of these steps is handled by the catch clauses at the end. Each of those clauses
            // throws, so the method never returns a half-filled response.
            try
            {
                // This connection opens with the second argument false. The report connections
                // below request the string with true.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    // The using block disposes the connection even when a later step throws. The
                    // explicit Close near the end of the block is reached only on the success
                    // path.
                    conn.Open();

                    // One command object is reused for every query on this connection. Each use
                    // sets CommandText and clears Parameters first, so no parameters carry over.
                    var cmd = new OdbcCommand { Connection = conn };

                    // Load header
                    var testata = new FattureDb();

                    // A missing document becomes a RsaException. The catch below turns it
                    // into a 500 response carrying the not-found code. Totals are calculated only
                    // for a document that was found.
                    if (!FattureDb.Search(ref cmd, anno, tipo, numdoc, ref testata, joined: false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    else
                        FattureExtensions.FatCalcola(testata, cmd);

                        // Aggiorna flag stampato
                        if (testata.fat_tipo == 7 && testata.fat_printed == 0)
                        {
                            // The printed flag is written before any report is built. A type 7
                            // document therefore stays flagged even if the template cannot be
                            // opened or the export fails later. The fat_printed == 0 test means
                            // repeated exports write the flag only once, and each write also
                            // refreshes fat_last_update.
                            cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.fatture2 SET fat_printed = 1, fat_last_update = Now() WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?", 0, 0);
                            cmd.Parameters.Clear();
                            // ODBC parameters are positional, so the order anno, tipo, ndoc must
                            // match the three '?' markers.
                            cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                            // tipo is a short, so its ODBC type is SmallInt, while anno and numdoc
                            // are int and use OdbcType.Int.
                            cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                            cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;
                            // The affected-row count from ExecuteNonQuery is ignored. If no row
                            // matches the three keys, nothing changes and the export continues
                            // normally.
                            cmd.ExecuteNonQuery();
                        }

                        // Report callebat
                        short call = tipo;
                        // A plain invoice (fat_tipo 0) is switched to the transport-data layout
                        // (case 4) if any carriage, packing, carrier, date or time field is filled
                        // in. One such field is enough, and the order of the checks does not
                        // matter. For every other type, the requested tipo picks the branch
                        // unchanged.
                        if (testata.fat_tipo == 0)
                        {
                            // IsNullOrWhiteSpace treats a carriage description made only of blanks
                            // as empty, so it does not switch the layout.
                            if (!string.IsNullOrWhiteSpace(testata.fat_porto_desc))
                                call = 4;
                            // Each check can only set call to 4 and never resets it. The final
                            // value is therefore 4 when at least one field is filled, and it stays
                            // equal to tipo when none is.
                            if (testata.fat_imb != 0)
                                call = 4;
                            if (testata.fat_tra != 0)
                                call = 4;
                            if (testata.fat_vet_0 != 0)
                                call = 4;
                            if (testata.fat_vet_1 != 0)
                                call = 4;
                            // Dates are tested only against null, so any stored transport date
                            // counts, whatever its value.
                            if (testata.fat_data_tras != null)
                                call = 4;
                            // Times count only when they differ from TimeSpan.Zero, so a transport
                            // time of exactly midnight is treated the same as no time.
                            if (testata.fat_ora_tras != TimeSpan.Zero)
                                call = 4;
                            if (testata.fat_ora_vet_0 != TimeSpan.Zero)
                                call = 4;
                            if (testata.fat_ora_vet_1 != TimeSpan.Zero)
                                call = 4;
                            // The carrier dates follow the same null rule as the transport date
                            // above.
                            if (testata.fat_data_vet_0 != null)
                                call = 4;
                            if (testata.fat_data_vet_1 != null)
                                call = 4;
                        }

                        // Fattura
                        var crystal = new Crystal();
                        // Only call values 0, 4, 2, 12, 6, 7, 10 and 13 have a case. Any other
                        // value, such as 1 or 3, skips all template setup and goes straight to
                        // CryEsegui and the PDF read below.
                        switch (call)
                        {
                            case 0: // Fattura
                                // All switch sections share one scope in C#. That is why case 4
                                // names its copy of this flag ivaCassa_per_nota: a second ivaCassa
                                // declared at section level would not compile.
                                int ivaCassa = 0;
                                // Cash-basis VAT is set to 1 when the regime code is "MC" or "TC",
                                // and it is 0 otherwise. It reaches the template as the IvaCassa
                                // parameter.
                                if (String.Compare(DbUtils.GetImpoOptions().dit_cod_regime, "MC", StringComparison.CurrentCulture) == 0)
                                    ivaCassa = 1;

                                // The comparison uses CurrentCulture and is case-sensitive, so a
                                // lower-case regime code such as "mc" leaves the flag at 0.
                                // GetImpoOptions is called again for each check rather than cached
                                // in a local.
                                if (String.Compare(DbUtils.GetImpoOptions().dit_cod_regime, "TC", StringComparison.CurrentCulture) == 0)
                                    ivaCassa = 1;

                                // The model number is zero-padded to five digits in the template
                                // name. For example, 1234 gives fat01234.rpt.
                                var file = $"fat{DbUtils.GetImpoOptions().dit_fat_mod:00000}.rpt";

                                // CryOpen receives only the bare file name built above, without a
                                // folder. The second argument is the fixed text "Fattura".
                                crystal.CryOpen(file, "Fattura");
                                // In every branch this call comes right after CryOpen and before
                                // any paper, selection or parameter call. It passes the connection
                                // string requested with true, together with the database name and
                                // the user and password from the startup options.
                                crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                // Portrait is set first as the default. The range checks below
                                // then override it, and their ranges do not overlap, so at most
                                // one block applies.
                                crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Reimposta Portrait 

                                // Models 50000..59999 change only the orientation to landscape and
                                // set no explicit paper size.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 50000 && DbUtils.GetImpoOptions().dit_fat_mod < 60000)
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape); //Imposta Questo Modello Landscape

                                // The 60000..64999 block sets the orientation again, then the
                                // narrow 80-wide size. The orientation repeats the portrait
                                // default, so the block behaves the same whichever order the range
                                // checks run in.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 60000 && DbUtils.GetImpoOptions().dit_fat_mod < 65000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    // Every model in 60000..64999 uses 80 x 220 paper. Only model
                                    // 60000 goes on to stretch the length to fit the number of
                                    // rows.
                                    crystal.CrySetPaperSize(80, 220);

                                    // Only the exact value 60000 runs the row count. Other models
                                    // in the range, such as 61000, keep the fixed 80 x 220 size.
                                    if (DbUtils.GetImpoOptions().dit_fat_mod == 60000)
                                    {
                                        // The count uses the same year, type and number keys as
                                        // the header lookup, applied to the row table fatrow2.
                                        // Every document row is counted, whatever its content.
                                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) AS numrec FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?", 0, 0);
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                        cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;
                                        // The statement counts the document's rows. ExecuteScalar
                                        // returns a single value, which is converted to long for
                                        // the length calculation.
                                        long recordNum = Convert.ToInt64(cmd.ExecuteScalar());

                                        // A document with 16 rows or fewer keeps the 80 x 220 size
                                        // set just above. For example, 12 rows give no change at
                                        // all.
                                        if (recordNum > 16)
                                        {
                                            // Paper height grows with the row count. Up to 16 rows
                                            // fit on the base 220 length, and each extra row adds
                                            // 5. For example, 20 rows give (20 - 16) * 5 + 220 =
                                            // 240. The result is cast to short, so the row count
                                            // has to stay small enough for the value to fit.
                                            short l = (short)((recordNum - 16) * 5 + 220);
                                            // The width stays 80 and only the length grows. This
                                            // second call replaces the 80 x 220 size set earlier
                                            // in the same block.
                                            crystal.CrySetPaperSize(80, l);
                                        }
                                            
                                    }
                                }

                                // This range sets the paper size before the orientation, the
                                // reverse of the other ranges. The result is a 100 x 220 portrait
                                // page.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 65000 && DbUtils.GetImpoOptions().dit_fat_mod < 70000)
                                {
                                    crystal.CrySetPaperSize(100, 220);
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                }

                                // Models 70000..79999 get a fixed 220 x 279 size through
                                // CrySetPaperSize, with no row-based stretching.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 70000 && DbUtils.GetImpoOptions().dit_fat_mod < 80000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSize(220, 279);
                                }
                                    

                                // This range uses CrySetPaperSizeDm, a different sizing method
                                // whose values are about ten times those of the 70000 range: 2300
                                // x 2794 here against 220 x 279 there.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 80000 && DbUtils.GetImpoOptions().dit_fat_mod < 90000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    // The 80000..89999 range starts from the base 2300 x 2794
                                    // size. The narrower sub-ranges below replace only the height,
                                    // with larger model numbers giving longer paper.
                                    crystal.CrySetPaperSizeDm(2300, 2794);

                                    // For a model in 80000..81999, none of the sub-ranges match
                                    // and the height stays 2794. For example, 83500 falls in
                                    // 83000..83999 and gets 3302. At most one sub-range applies,
                                    // and it overwrites the base height.
                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 82000 && DbUtils.GetImpoOptions().dit_fat_mod < 82900)
                                        crystal.CrySetPaperSizeDm(2300, 3047);

                                    // The 82900..82999 slice is only one hundred models wide. It
                                    // sits between the 82000..82899 slice and the 83000 block.
                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 82900 && DbUtils.GetImpoOptions().dit_fat_mod < 83000)
                                        crystal.CrySetPaperSizeDm(2300, 3174);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 83000 && DbUtils.GetImpoOptions().dit_fat_mod < 84000)
                                        crystal.CrySetPaperSizeDm(2300, 3302);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 84000 && DbUtils.GetImpoOptions().dit_fat_mod < 85000)
                                        crystal.CrySetPaperSizeDm(2300, 3556);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 85000 && DbUtils.GetImpoOptions().dit_fat_mod < 86000)
                                        crystal.CrySetPaperSizeDm(2300, 3810);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 86000 && DbUtils.GetImpoOptions().dit_fat_mod < 87000)
                                        crystal.CrySetPaperSizeDm(2300, 4064);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 87000 && DbUtils.GetImpoOptions().dit_fat_mod < 88000)
                                        crystal.CrySetPaperSizeDm(2300, 4318);

                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 88000 && DbUtils.GetImpoOptions().dit_fat_mod < 89000)
                                        crystal.CrySetPaperSizeDm(2300, 4572);

                                    // The last sub-range ends at 89999, the same bound as the
                                    // enclosing block, so every model in the block is covered by
                                    // the base size or by one sub-range.
                                    if (DbUtils.GetImpoOptions().dit_fat_mod >= 89000 && DbUtils.GetImpoOptions().dit_fat_mod < 90000)
                                        crystal.CrySetPaperSizeDm(2300, 4826);
                                }

                                // Models 90000..90899 get 105 x 200 portrait, set with
                                // CrySetPaperSize rather than the Dm method.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 90000 && DbUtils.GetImpoOptions().dit_fat_mod < 90900)  //A5
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSize(105, 200);
                                }
                                    

                                // Model numbers below 50000, and 100000 or above, match none of
                                // the range checks. Such models, including 88, keep only the
                                // portrait default set before the checks.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 90900 && DbUtils.GetImpoOptions().dit_fat_mod < 100000)   //SPECIALE
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSizeDm(780, 1405);
                                    // The special-size range turns collation off as well as
                                    // setting its own paper size.
                                    crystal.CryCollated(false);
                                }

                                // The selection formula embeds the numbers directly. They are int
                                // and short values, so only digits and a sign can appear in it.
                                crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} ="
                                                     + $" {numdoc}", "");

                                // NumDoc carries the document number as formatted for display from
                                // type, number, register and date. It is not the raw stored value.
                                crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                // The logo path is built from TemplatePath and the company code
                                // padded to five digits.
                                crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");
                                // ivaCassa is an int but is passed through CryLongParam, so the
                                // template receives it as a long value of 0 or 1.
                                crystal.CryLongParam("IvaCassa", "", ivaCassa);

                                // The amount in words is built only for models 80000..89999.
                                // Templates outside that range receive no TotPagareDesc parameter
                                // at all.
                                if (DbUtils.GetImpoOptions().dit_fat_mod >= 80000 && DbUtils.GetImpoOptions().dit_fat_mod < 90000)
                                {
                                    // This is the fractional part of the amount to pay, in
                                    // hundredths. For example, 123.45 gives 45. The "00" format
                                    // below rounds a value such as 44.9999 to "45".
                                    double cent = 100.00 * (testata.fat_tot_pagare - Math.Floor(testata.fat_tot_pagare));
                                    // Only the whole part is written out in words. The cents are
                                    // appended in digits.
                                    string cifre = NumericExtensions.CifreToLettere(Math.Floor(testata.fat_tot_pagare)).ToUpper();
                                    // The "/cents" suffix is added only when dit_anno is 2002 or
                                    // later. For 123.45 the text becomes the words for 123 in
                                    // upper case, followed by "/45".
                                    if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                                    {
                                        // The verbatim interpolated string pads cent to at least
                                        // two digits. For example, 0.05 left over gives 5, which
                                        // is written as "/05".
                                        string cc = $@"/{cent:00}";
                                        cifre += cc;
                                    }
                                    // TotPagareDesc holds the upper-cased words, plus the "/cents"
                                    // suffix when the year condition is met.
                                    crystal.CryStringParam("TotPagareDesc", "", cifre);
                                }
                                    

                                // Only models 50201 and 26000 receive the customer's outstanding
                                // balance, read from the due-date schedule for fat_inte.
                                if (DbUtils.GetImpoOptions().dit_fat_mod == 50201 || DbUtils.GetImpoOptions().dit_fat_mod == 26000)
                                {
                                    // cmd is passed by reference and is shared with the queries
                                    // below. Each later query sets its own CommandText and clears
                                    // Parameters, so none of them depends on what this call leaves
                                    // in cmd.
                                    double saldo = ScadenzeDb.CalcolaSaldoScadenze(ref cmd, 0, testata.fat_inte);
                                    crystal.CryDoubleParam("saldo", "", saldo);
                                }

                                // Model 88 lies below 50000, so it matches no paper range and
                                // prints with the portrait default only.
                                if (DbUtils.GetImpoOptions().dit_fat_mod == 88)
                                {
                                    // The starting value 1 is the supplier key used for both
                                    // AgganciDb lookups when the document has no row with a usual
                                    // supplier.
                                    int primoarticolofornome = 1;
                                    // QueryAdapt is called with 1, 0 here, while the single-line
                                    // statements in this method pass 0, 0.
                                    cmd.CommandText = DbUtils.QueryAdapt(@"
									SELECT ana_for_abituale 
									FROM admin.fatrow2
									INNER JOIN admin.artanag ON (rig_art = ana_codice AND ana_for_abituale <> 0)
									WHERE rig_anno = ? and rig_tipo = ? AND rig_n_doc = ? 
									", 1, 0);
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                    cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;

                                    // The loop keeps the value from the last matching row, so the
                                    // result depends on the order the rows come back in. If no row
                                    // has a usual supplier, the value stays at 1.
                                    OdbcDataReader dataRead = cmd.ExecuteReader();
                                    while (dataRead.Read())
                                    {
                                        // The join keeps only articles whose ana_for_abituale is
                                        // not 0. That test also drops NULL values, so any value
                                        // read here is a nonzero integer.
                                        primoarticolofornome = dataRead.GetInt32(dataRead.GetOrdinal("ana_for_abituale"));
                                    }
                                    // The reader is closed before cmd runs the AgganciDb searches
                                    // below, so the command is free for the next statement.
                                    dataRead.Close();

                                    // The first search keys on fat_inte and the second on
                                    // fat_dest. Both use the same supplier key and 0 as the third
                                    // value.
                                    AgganciDb by = new AgganciDb();
                                    // The same AgganciDb instance is reused for both lookups. The
                                    // holder's code is therefore copied into strings before the
                                    // second search.
                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_inte, 0, ref by);
                                    string barcodefornitore = "C.F. " + by.agg_codice;
                                    // Both codes start from the document holder's link code. The
                                    // destination's code replaces the customer code only when it
                                    // is not blank.
                                    string barcodecliente = "C.F. " + by.agg_codice;

                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_dest, 0, ref by);
                                    if (!string.IsNullOrWhiteSpace(by.agg_codice))
                                    {
                                        barcodecliente = "C.F. " + by.agg_codice;
                                    }

                                    // Trim also removes any spaces that agg_codice carries at its
                                    // ends, not only the blank after the prefix.
                                    barcodefornitore = barcodefornitore.Trim();
                                    barcodecliente = barcodecliente.Trim();

                                    // A code that came back empty leaves only the trimmed prefix
                                    // "C.F.". It is then sent as an empty string, so the template
                                    // prints nothing instead of a bare label.
                                    if (String.Compare(barcodefornitore, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodefornitore = "";

                                    if (String.Compare(barcodecliente, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodecliente = "";

                                    // CodCli always receives the holder's code. CodDst receives
                                    // the destination's code, or the holder's when the destination
                                    // has none, and either one may be blank.
                                    crystal.CryStringParam("CodCli", "", barcodefornitore);
                                    crystal.CryStringParam("CodDst", "", barcodecliente);
                                }

                                // The rows are sorted by type, number, then insertion date and
                                // time, so they print in the order they were entered.
                                crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                // The four CrySort calls above come after every parameter call and
                                // just before this break. The same pattern ends every case.
                                break;
                            // Case 4 repeats case 0 step by step, but every model check reads
                            // dit_acc_mod instead of dit_fat_mod. This covers the template name,
                            // the paper ranges, the amount in words, the balance and the model 88
                            // codes. A change to either case normally needs the same change in the
                            // other.
                            case 4: // Fattura con dati di trasporto
                                // The separate name avoids a clash with ivaCassa from case 0,
                                // because both are declared directly in the one switch scope. The
                                // MC and TC rule is the same.
                                int ivaCassa_per_nota = 0;
                                if (String.Compare(DbUtils.GetImpoOptions().dit_cod_regime, "MC", StringComparison.CurrentCulture) == 0)
                                    ivaCassa_per_nota = 1;

                                if (String.Compare(DbUtils.GetImpoOptions().dit_cod_regime, "TC", StringComparison.CurrentCulture) == 0)
                                    ivaCassa_per_nota = 1;

                                // Both cases use the "fat" prefix, so invoices and
                                // transport-layout invoices differ only in which model number
                                // fills the five digits. For example, a dit_acc_mod of 1234 also
                                // gives fat01234.rpt.
                                var nota = $"fat{DbUtils.GetImpoOptions().dit_acc_mod:00000}.rpt";

                                // The text passed with CryOpen is the same "Fattura" as in case 0.
                                crystal.CryOpen(nota, "Fattura");
                                crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Reimposta Portrait 
                                // As in case 0, the portrait default above is overridden only for
                                // models 50000..59999.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 50000 && DbUtils.GetImpoOptions().dit_acc_mod < 60000)
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape); //Imposta Questo Modello Landscape

                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 60000 && DbUtils.GetImpoOptions().dit_acc_mod < 65000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSize(80, 220);

                                    // Only dit_acc_mod equal to 60000 stretches the paper by row
                                    // count, with the same formula as case 0: 16 rows or fewer
                                    // keep 220, and 20 rows give 240.
                                    if (DbUtils.GetImpoOptions().dit_acc_mod == 60000)
                                    {
                                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) AS numrec FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?", 0, 0);
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                        cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;
                                        long recordNum = Convert.ToInt64(cmd.ExecuteScalar());
                                        if (recordNum > 16)
                                        {
                                            short l = (short)((recordNum - 16) * 5 + 220);
                                            crystal.CrySetPaperSize(80, l);
                                        }

                                    }
                                }

                                // The 100 x 220 range again sets the size before the orientation.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 65000 && DbUtils.GetImpoOptions().dit_acc_mod < 70000)
                                {
                                    crystal.CrySetPaperSize(100, 220);
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                }

                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 70000 && DbUtils.GetImpoOptions().dit_acc_mod < 80000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSize(220, 279);
                                }

                                // The Dm sizes here use the same heights as case 0: a base of
                                // 2794, then one overwrite for each thousand-wide slice from 82000
                                // upward.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 80000 && DbUtils.GetImpoOptions().dit_acc_mod < 90000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSizeDm(2300, 2794);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 82000 && DbUtils.GetImpoOptions().dit_acc_mod < 82900)
                                        crystal.CrySetPaperSizeDm(2300, 3047);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 82900 && DbUtils.GetImpoOptions().dit_acc_mod < 83000)
                                        crystal.CrySetPaperSizeDm(2300, 3174);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 83000 && DbUtils.GetImpoOptions().dit_acc_mod < 84000)
                                        crystal.CrySetPaperSizeDm(2300, 3302);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 84000 && DbUtils.GetImpoOptions().dit_acc_mod < 85000)
                                        crystal.CrySetPaperSizeDm(2300, 3556);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 85000 && DbUtils.GetImpoOptions().dit_acc_mod < 86000)
                                        crystal.CrySetPaperSizeDm(2300, 3810);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 86000 && DbUtils.GetImpoOptions().dit_acc_mod < 87000)
                                        crystal.CrySetPaperSizeDm(2300, 4064);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 87000 && DbUtils.GetImpoOptions().dit_acc_mod < 88000)
                                        crystal.CrySetPaperSizeDm(2300, 4318);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 88000 && DbUtils.GetImpoOptions().dit_acc_mod < 89000)
                                        crystal.CrySetPaperSizeDm(2300, 4572);

                                    if (DbUtils.GetImpoOptions().dit_acc_mod >= 89000 && DbUtils.GetImpoOptions().dit_acc_mod < 90000)
                                        crystal.CrySetPaperSizeDm(2300, 4826);
                                }

                                // 105 x 200 portrait for models 90000..90899, matching the A5
                                // range of case 0.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 90000 && DbUtils.GetImpoOptions().dit_acc_mod < 90900)  //A5
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSize(105, 200);
                                }

                                // The special range again turns collation off along with the 780 x
                                // 1405 Dm size.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 90900 && DbUtils.GetImpoOptions().dit_acc_mod < 100000)   //SPECIALE
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSizeDm(780, 1405);
                                    crystal.CryCollated(false);
                                }

                                // This formula has two spaces before numdoc. The extra blank
                                // between tokens does not change the comparison.
                                crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} ="
                                                            + $"  {numdoc}", "");

                                crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                // IvaCassa is sent as a long value of 0 or 1, exactly as in case
                                // 0.
                                crystal.CryLongParam("IvaCassa", "", ivaCassa_per_nota);

                                // The amount in words follows the case 0 rule, gated by
                                // dit_acc_mod in 80000..89999 and by dit_anno for the cents
                                // suffix.
                                if (DbUtils.GetImpoOptions().dit_acc_mod >= 80000 && DbUtils.GetImpoOptions().dit_acc_mod < 90000)
                                {
                                    double cent = 100.00 * (testata.fat_tot_pagare - Math.Floor(testata.fat_tot_pagare));
                                    string cifre = NumericExtensions.CifreToLettere(Math.Floor(testata.fat_tot_pagare)).ToUpper();
                                    if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                                    {
                                        string cc = $@"/{cent:00}";
                                        cifre += cc;
                                    }
                                    crystal.CryStringParam("TotPagareDesc", "", cifre);
                                }

                                // The saldo parameter is sent only for dit_acc_mod 50201 or 26000,
                                // using the balance for the document holder fat_inte.
                                if (DbUtils.GetImpoOptions().dit_acc_mod == 50201 || DbUtils.GetImpoOptions().dit_acc_mod == 26000)
                                {
                                    double saldo = ScadenzeDb.CalcolaSaldoScadenze(ref cmd, 0, testata.fat_inte);
                                    crystal.CryDoubleParam("saldo", "", saldo);
                                }

                                // The barcode codes for dit_acc_mod 88 are built the same way as
                                // in case 0. Only the query text is first placed in the local
                                // string qwery.
                                if (DbUtils.GetImpoOptions().dit_acc_mod == 88)
                                {
                                    int primoarticolofornome = 1;
                                    string qwery = @"
									SELECT ana_for_abituale 
									FROM admin.fatrow2
									INNER JOIN admin.artanag ON (rig_art = ana_codice AND ana_for_abituale <> 0)
									WHERE rig_anno = ? and rig_tipo = ? AND rig_n_doc = ? 
									";
                                    cmd.CommandText = DbUtils.QueryAdapt(qwery, 1, 0);
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                    cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;

                                    OdbcDataReader dataRead = cmd.ExecuteReader();
                                    while (dataRead.Read())
                                    {
                                        primoarticolofornome = dataRead.GetInt32(dataRead.GetOrdinal("ana_for_abituale"));
                                    }
                                    // As in case 0, the reader is closed before the AgganciDb
                                    // searches reuse cmd.
                                    dataRead.Close();

                                    AgganciDb by = new AgganciDb();
                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_inte, 0, ref by);
                                    string barcodefornitore = "C.F. " + by.agg_codice;
                                    string barcodecliente = "C.F. " + by.agg_codice;

                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_dest, 0, ref by);
                                    if (!string.IsNullOrWhiteSpace(by.agg_codice))
                                    {
                                        barcodecliente = "C.F. " + by.agg_codice;
                                    }

                                    barcodefornitore = barcodefornitore.Trim();
                                    barcodecliente = barcodecliente.Trim();

                                    if (String.Compare(barcodefornitore, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodefornitore = "";

                                    if (String.Compare(barcodecliente, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodecliente = "";

                                    crystal.CryStringParam("CodCli", "", barcodefornitore);
                                    crystal.CryStringParam("CodDst", "", barcodecliente);
                                }

                                crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                break;
                            // Type 2 and type 12 documents share this branch. The row count and
                            // the selection formula below both use the requested tipo, so each
                            // type reads its own rows.
                            case 2: // Documento di trasporto
                            case 12:
                                //Richiamo Modelli
                                string reportpath = DbUtils.GetStartupOptions().ReportPath;
                                if (reportpath.EndsWith("/") || reportpath.EndsWith("\\"))
                                    reportpath = reportpath.Substring(0, reportpath.Length);

                                // reportpathcompiuto is the full path, used only for the
                                // File.Exists test. reportpathdafare is the bare file name that is
                                // finally passed to CryOpen.
                                string reportpathcompiuto = "";
                                string reportpathdafare = "";
                                // && binds tighter than ||. The "ddn" template is therefore chosen
                                // when fat_rel is 0 or when the model lies in 80000..89999.
                                // Otherwise "dfn" is used.
                                if (testata.fat_rel == 0 || DbUtils.GetImpoOptions().dit_ddt_mod >= 80000 && DbUtils.GetImpoOptions().dit_ddt_mod < 90000)
                                {
                                    // The full path is joined with '/'. Windows file APIs accept
                                    // this alongside '\\', so File.Exists can resolve it.
                                    reportpathcompiuto = $"{reportpath}/ddn{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                    reportpathdafare = $"ddn{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                }
                                else
                                {
                                    reportpathcompiuto = $"{reportpath}/dfn{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                    reportpathdafare = $"dfn{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                }

                                // The price-less "n" template is used only when no prices are
                                // requested and that file exists under ReportPath. In every other
                                // case the "ddt"/"dft" template with prices is opened. The choice
                                // between the two families stays the same as above.
                                if (prezzi == true || !File.Exists(reportpathcompiuto))
                                {
                                    // The condition is evaluated again with the same precedence,
                                    // so "ddt" replaces "ddn" and "dft" replaces "dfn". For
                                    // example, fat_rel 0 with model 1234 and prezzi true gives
                                    // ddt01234.rpt.
                                    if (testata.fat_rel == 0 || DbUtils.GetImpoOptions().dit_ddt_mod >= 80000 && DbUtils.GetImpoOptions().dit_ddt_mod < 90000)
                                    {
                                        reportpathdafare = $"ddt{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                    }
                                    else
                                    {
                                        reportpathdafare = $"dft{DbUtils.GetImpoOptions().dit_ddt_mod:00000}.rpt";
                                    }
                                }

                                // The delivery-note template is opened only after the file choice
                                // above has settled.
                                crystal.CryOpen(reportpathdafare, "Documento di Trasporto");
                                crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                // Predisponga per Landscape o Portrait
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 50000 && DbUtils.GetImpoOptions().dit_ddt_mod < 60000)
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape); //Imposta Questo Modello Landscape

                                // This branch sets no portrait default first and has no
                                // 70000..79999 range. Models outside the listed ranges therefore
                                // get no orientation or size call at all.
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 60000 && DbUtils.GetImpoOptions().dit_ddt_mod < 65000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSize(80, 220);

                                    // The row stretch for model 60000 uses the same 16-row
                                    // threshold and 5-per-row increment as the invoice cases,
                                    // counted with the requested tipo.
                                    if (DbUtils.GetImpoOptions().dit_ddt_mod == 60000)
                                    {
                                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) AS numrec FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?", 0, 0);
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                        cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;
                                        long recordNum = Convert.ToInt64(cmd.ExecuteScalar());
                                        if (recordNum > 16)
                                        {
                                            short l = (short)((recordNum - 16) * 5 + 220);
                                            crystal.CrySetPaperSize(80, l);
                                        }
                                            
                                    }
                                }

                                // Delivery notes in 65000..69999 also get 100 x 220, with the size
                                // set before the orientation.
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 65000 && DbUtils.GetImpoOptions().dit_ddt_mod < 70000)
                                {
                                    crystal.CrySetPaperSize(100, 220);
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                }

                                // The same Dm height slices as the invoice cases apply here, keyed
                                // on dit_ddt_mod.
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 80000 && DbUtils.GetImpoOptions().dit_ddt_mod < 90000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSizeDm(2300, 2794);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 82000 && DbUtils.GetImpoOptions().dit_ddt_mod < 82900)
                                        crystal.CrySetPaperSizeDm(2300, 3047);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 82900 && DbUtils.GetImpoOptions().dit_ddt_mod < 83000)
                                        crystal.CrySetPaperSizeDm(2300, 3174);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 83000 && DbUtils.GetImpoOptions().dit_ddt_mod < 84000)
                                        crystal.CrySetPaperSizeDm(2300, 3302);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 84000 && DbUtils.GetImpoOptions().dit_ddt_mod < 85000)
                                        crystal.CrySetPaperSizeDm(2300, 3556);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 85000 && DbUtils.GetImpoOptions().dit_ddt_mod < 86000)
                                        crystal.CrySetPaperSizeDm(2300, 3810);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 86000 && DbUtils.GetImpoOptions().dit_ddt_mod < 87000)
                                        crystal.CrySetPaperSizeDm(2300, 4064);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 87000 && DbUtils.GetImpoOptions().dit_ddt_mod < 88000)
                                        crystal.CrySetPaperSizeDm(2300, 4318);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 88000 && DbUtils.GetImpoOptions().dit_ddt_mod < 89000)
                                        crystal.CrySetPaperSizeDm(2300, 4572);

                                    if (DbUtils.GetImpoOptions().dit_ddt_mod >= 89000 && DbUtils.GetImpoOptions().dit_ddt_mod < 90000)
                                        crystal.CrySetPaperSizeDm(2300, 4826);
                                }

                                // The whole range 90000..99999 gets 105 x 200 here. There is no
                                // separate special range, and collation is left unchanged.
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 90000 && DbUtils.GetImpoOptions().dit_ddt_mod < 100000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSize(105, 200);
                                }
                                    

                                // The selection formula uses the requested tipo, so type 2 and
                                // type 12 each select their own header.
                                crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} = {numdoc}", "");

                                // NumDoc is built from the loaded header fields, not from the
                                // route values.
                                crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                // The amount in words follows the same rule as the invoices, gated
                                // by dit_ddt_mod in 80000..89999.
                                if (DbUtils.GetImpoOptions().dit_ddt_mod >= 80000 && DbUtils.GetImpoOptions().dit_ddt_mod < 90000)
                                {
                                    double cent = 100.00 * (testata.fat_tot_pagare - Math.Floor(testata.fat_tot_pagare));
                                    string cifre = NumericExtensions.CifreToLettere(Math.Floor(testata.fat_tot_pagare)).ToUpper();
                                    if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                                    {
                                        string cc = $@"/{cent:00}";
                                        cifre += cc;
                                    }
                                    crystal.CryStringParam("TotPagareDesc", "", cifre);
                                }

                                // This block tests dit_fat_mod, the invoice model number, rather
                                // than dit_ddt_mod. It also runs only when fat_rel is 0, so the
                                // "dfn"/"dft" family never receives these parameters.
                                if (DbUtils.GetImpoOptions().dit_fat_mod == 88 && testata.fat_rel == 0)
                                {
                                    // As in the invoice cases, the supplier key defaults to 1 and
                                    // is replaced by the last usual supplier that the query
                                    // returns.
                                    int primoarticolofornome = 1;
                                    cmd.CommandText = DbUtils.QueryAdapt(@"
									SELECT ana_for_abituale 
									FROM admin.fatrow2
									INNER JOIN admin.artanag ON (rig_art = ana_codice AND ana_for_abituale <> 0)
									WHERE rig_anno = ? and rig_tipo = ? AND rig_n_doc = ? 
									", 1, 0);
                                    cmd.Parameters.Clear();
                                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                                    cmd.Parameters.Add("ndoc", OdbcType.Int).Value = numdoc;

                                    OdbcDataReader dataRead = cmd.ExecuteReader();
                                    while (dataRead.Read())
                                    {
                                        primoarticolofornome = dataRead.GetInt32(dataRead.GetOrdinal("ana_for_abituale"));
                                    }
                                    // The reader is closed before the AgganciDb searches run on
                                    // the same command.
                                    dataRead.Close();

                                    AgganciDb by = new AgganciDb();
                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_inte, 0, ref by);
                                    string barcodefornitore = "C.F. " + by.agg_codice;
                                    string barcodecliente = "C.F. " + by.agg_codice;

                                    AgganciDb.Search(ref cmd, primoarticolofornome, testata.fat_dest, 0, ref by);
                                    if (!string.IsNullOrWhiteSpace(by.agg_codice))
                                    {
                                        barcodecliente = "C.F. " + by.agg_codice;
                                    }

                                    barcodefornitore = barcodefornitore.Trim();
                                    barcodecliente = barcodecliente.Trim();

                                    if (String.Compare(barcodefornitore, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodefornitore = "";

                                    if (String.Compare(barcodecliente, "C.F.", StringComparison.CurrentCulture) == 0)
                                        barcodecliente = "";

                                    crystal.CryStringParam("CodCli", "", barcodefornitore);
                                    // CodCli and CodDst follow the same holder and destination
                                    // rule as in the invoice cases.
                                    crystal.CryStringParam("CodDst", "", barcodecliente);
                                    // This fills exactly ten report parameters, CodOcr00 to
                                    // CodOcr09. When fat_tipo_ven is not 1, each one receives an
                                    // empty string, so the template still gets every parameter it
                                    // declares.
                                    for (int cc = 0; cc < 10; cc++)
                                    {
                                        // When fat_tipo_ven is not 1, this empty string is the
                                        // value sent for the parameter.
                                        string barcode = "";
                                        // cc is formatted as two digits, so 0 gives CodOcr00 and 9
                                        // gives CodOcr09. The sequence written inside the barcode
                                        // is cc + 1, running from 01 to 10.
                                        string param = $"CodOcr{cc:00}";

                                        if (testata.fat_tipo_ven == 1)
                                        {
                                            // somma is unsigned and restarts at zero for each of
                                            // the ten barcodes, so every barcode gets its own
                                            // check value.
                                            uint somma = 0;
                                            // The barcode body is '<', the shown document number,
                                            // the register and a two-digit sequence 01..10. The
                                            // check digits and '>' are appended below.
                                            barcode = $"<{DbUtils.GetShowedNumDoc(testata.fat_n_doc)}{testata.fat_registro}{(cc + 1):00}";

                                            // The loop starts at 1, so the opening '<' is left out
                                            // of the check value. Each character's weight is its
                                            // index in the string.
                                            for (int i = 1; i < barcode.Length; i++)
                                            {
                                                // Each character is wrapped in a one-element array
                                                // so that Encoding.ASCII can convert it. A character
                                                // outside ASCII becomes '?' (63) and is weighted as
                                                // that byte.
                                                char[] car = { barcode[i] };
                                                byte[] b = Encoding.ASCII.GetBytes(car);
                                                // The byte value is multiplied, not the digit, so
                                                // '0' at position 3 adds 48 * 3 = 144.
                                                somma = somma + (uint)(b[0] * i);
                                            }

                                            // This is a check value. Each character after the
                                            // leading '<' contributes its ASCII code multiplied by
                                            // its position, and the sum is taken modulo 93. For
                                            // example, characters with codes 49 and 50 at
                                            // positions 1 and 2 give 49*1 + 50*2 = 149, and 149 %
                                            // 93 = 56, so "56" is appended. The modulo keeps the
                                            // value in 0..92, so it always fits the two-digit
                                            // format.
                                            somma %= 93;

                                            // Formatting the uint with "00" pads single digits, so
                                            // a check value of 7 becomes "07".
                                            string staccata = $"{somma:00}";

                                            barcode = barcode + staccata;
                                            // The closing '>' goes after the check digits, so
                                            // every filled barcode has the form '<', body, two
                                            // check digits, '>'.
                                            barcode = barcode + ">";
                                        }

                                        // All ten parameters are set on every pass of the loop,
                                        // whether the barcode is filled or empty.
                                        crystal.CryStringParam(param, "", barcode);
                                    }
                                }

                                crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                break;
                            // Quotations use their own model number dit_pre_mod. This case has no
                            // price variant and no ReportPath existence check.
                            case 6: // Preventivo
                                {
                                    // The name is "pre" plus the padded model number. For example,
                                    // 2 gives pre00002.rpt.
                                    string templateFullPath = $"pre{DbUtils.GetImpoOptions().dit_pre_mod:00000}.rpt";

                                    crystal.CryOpen(templateFullPath, "Preventivo");
                                    crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                    // Only models 90000..99999 change the paper here. No
                                    // orientation or size is set for any other quotation model.
                                    if (DbUtils.GetImpoOptions().dit_pre_mod >= 90000 && DbUtils.GetImpoOptions().dit_pre_mod < 100000)
                                    {
                                        crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                        crystal.CrySetPaperSize(105, 200);
                                    }

                                    crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} = {numdoc}", "");

                                    crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                    // Citta, the company city from the settings, is sent only in
                                    // the quotation branch.
                                    crystal.CryStringParam("Citta", "", DbUtils.GetImpoOptions().dit_citta);
                                    crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                    crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                }
                                break;
                            // The order case builds two names, like the delivery note. The full
                            // path is used for the existence test, and the bare name goes to
                            // CryOpen.
                            case 7: // Ordine cliente
                                {
                                    string templateReportPath = DbUtils.GetStartupOptions().ReportPath;
                                    if (templateReportPath.EndsWith("/") || templateReportPath.EndsWith("\\"))
                                        templateReportPath = templateReportPath.Substring(0, templateReportPath.Length);

                                    string templateReportPath2 = $"{templateReportPath}/orn{DbUtils.GetImpoOptions().dit_ord_mod:00000}.rpt";
                                    // The price-less name "orn" plus dit_ord_mod is the starting
                                    // choice, and the test below may replace it with "ord".
                                    string templatefullpath = $"orn{DbUtils.GetImpoOptions().dit_ord_mod:00000}.rpt";

                                    // The order follows the same rule as the delivery note. The
                                    // "orn" template without prices is used only when prezzi is
                                    // false and the file exists. Otherwise the "ord" template is
                                    // used.
                                    if (prezzi == true || !File.Exists(templateReportPath2))
                                        templatefullpath = $"ord{DbUtils.GetImpoOptions().dit_ord_mod:00000}.rpt";


                                    // Orders are opened with the text "Ordine Cliente" after the
                                    // file choice is made.
                                    crystal.CryOpen(templatefullpath, "Ordine Cliente");
                                    crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);


                                    // Models 50000..59999 get landscape with no explicit paper
                                    // size.
                                    if (DbUtils.GetImpoOptions().dit_ord_mod >= 50000 && DbUtils.GetImpoOptions().dit_ord_mod < 60000)
                                        crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape); //Imposta Questo Modello Landscape


                                    if (DbUtils.GetImpoOptions().dit_ord_mod >= 60000 && DbUtils.GetImpoOptions().dit_ord_mod < 65000)
                                    {
                                        crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait

                                        if (DbUtils.GetImpoOptions().dit_ord_mod < 65000)
                                            crystal.CrySetPaperSize(80, 200);
                                        else
                                            crystal.CrySetPaperSize(80, 1500);
                                    }

                                    // Orders in 65000..69999 use 100 x 800, a longer page than the
                                    // 220 used by invoices in the same range.
                                    if (DbUtils.GetImpoOptions().dit_ord_mod >= 65000 && DbUtils.GetImpoOptions().dit_ord_mod < 70000)
                                    {
                                        crystal.CrySetPaperSize(100, 800);
                                        crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    }


                                    // Models 90000..99999 all get 105 x 200 portrait.
                                    if (DbUtils.GetImpoOptions().dit_ord_mod >= 90000 && DbUtils.GetImpoOptions().dit_ord_mod < 100000)
                                    {
                                        crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                        crystal.CrySetPaperSize(105, 200);
                                    }
                                        

                                    // The selection is limited to the one requested order, using
                                    // the route values.
                                    crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} = {numdoc}", "");

                                    crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                    crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                    crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                    crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                }
                                break;
                            // The self-invoice case sets no orientation and no paper size at all,
                            // so only the template's own settings apply.
                            case 10: // Autofattura - nota di variazione
                                // The template name is "auf" plus dit_auf_mod padded to five
                                // digits.
                                string cmReprotPath = $"auf{DbUtils.GetImpoOptions().dit_auf_mod:00000}.rpt";

                                crystal.CryOpen(cmReprotPath, "Autofattura - Nota di Variazione");
                                crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} = {numdoc}", "");

                                crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                break;
                            // The proforma case uses dit_fpf_mod. It follows the invoice paper
                            // ranges, with two differences: landscape models also receive paper
                            // code 11, and the 60000 range uses 80 x 200 with no row-count
                            // stretch.
                            case 13: // Fattura proforma
                                crystal.CryOpen($"fpf{DbUtils.GetImpoOptions().dit_fpf_mod:00000}.rpt", "Fattura ProForma");

                                crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(),
											    DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 50000 && DbUtils.GetImpoOptions().dit_fpf_mod < 60000)
                                {
                                    // For landscape models, this template also sets paper code 11
                                    // before the orientation.
                                    crystal.CrySetPaper(11);
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape); //Imposta Questo Modello Landscape
                                }
                                // The narrow range here is 80 x 200, shorter than the 80 x 220 of
                                // invoices, and its length never grows with the number of rows.
                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 60000 && DbUtils.GetImpoOptions().dit_fpf_mod < 65000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSize(80, 200);
                                }
                                // Models 65000..69999 get 100 x 220, with the size set before the
                                // orientation.
                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 65000 && DbUtils.GetImpoOptions().dit_fpf_mod < 70000)
                                {
                                    crystal.CrySetPaperSize(100, 220);
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                }
                                // The same Dm height slices as the invoice cases apply, keyed on
                                // dit_fpf_mod.
                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 80000 && DbUtils.GetImpoOptions().dit_fpf_mod < 90000)
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSizeDm(2300, 2794);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 82000 && DbUtils.GetImpoOptions().dit_fpf_mod < 82900)
                                        crystal.CrySetPaperSizeDm(2300, 3047);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 82900 && DbUtils.GetImpoOptions().dit_fpf_mod < 83000)
                                        crystal.CrySetPaperSizeDm(2300, 3174);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 83000 && DbUtils.GetImpoOptions().dit_fpf_mod < 84000)
                                        crystal.CrySetPaperSizeDm(2300, 3302);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 84000 && DbUtils.GetImpoOptions().dit_fpf_mod < 85000)
                                        crystal.CrySetPaperSizeDm(2300, 3556);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 85000 && DbUtils.GetImpoOptions().dit_fpf_mod < 86000)
                                        crystal.CrySetPaperSizeDm(2300, 3810);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 86000 && DbUtils.GetImpoOptions().dit_fpf_mod < 87000)
                                        crystal.CrySetPaperSizeDm(2300, 4064);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 87000 && DbUtils.GetImpoOptions().dit_fpf_mod < 88000)
                                        crystal.CrySetPaperSizeDm(2300, 4318);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 88000 && DbUtils.GetImpoOptions().dit_fpf_mod < 89000)
                                        crystal.CrySetPaperSizeDm(2300, 4572);

                                    if (DbUtils.GetImpoOptions().dit_fpf_mod >= 89000 && DbUtils.GetImpoOptions().dit_fpf_mod < 90000)
                                        crystal.CrySetPaperSizeDm(2300, 4826);
                                }
                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 90000 && DbUtils.GetImpoOptions().dit_fpf_mod < 90900)  //A5
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait); //Imposta Questo Modello Portrait
                                    crystal.CrySetPaperSize(105, 200);
                                }

                                // The special range here also turns collation off, as in cases 0
                                // and 4.
                                if (DbUtils.GetImpoOptions().dit_fpf_mod >= 90900 && DbUtils.GetImpoOptions().dit_fpf_mod < 100000)   //SPECIALE
                                {
                                    crystal.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);
                                    crystal.CrySetPaperSizeDm(780, 1405);
                                    crystal.CryCollated(false);
                                }

                                // The selection formula is built the same way as in every other
                                // case, from the route's anno, tipo and numdoc.
                                crystal.CrySelect($"{{fatture.fat_anno}} = {anno} AND {{fatture.fat_tipo}} = {tipo} AND {{fatture.fat_n_doc}} = {numdoc}", "");

                                crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(testata.fat_tipo, testata.fat_n_doc, testata.fat_registro, testata.fat_d_doc));
                                crystal.CryStringParam("Logo", "", $@"{DbUtils.GetStartupOptions().TemplatePath}\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");

                                crystal.CrySort("{fatrow.rig_tipo}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_d_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                crystal.CrySort("{fatrow.rig_t_ins}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
                                // This is the last case. Unmatched call values reach the export
                                // below without opening a template.
                                break;
                        }

                        // The report must be executed and then closed before its output is read.
                        // The PDF is read from pdf_path/pdf_file.
                        crystal.CryEsegui();
                        crystal.CryClose();

                        // The bytes are held in memory. The file can then be deleted after the
                        // optional email, and the attachment uses the same bytes.
                        var docFile = File.ReadAllBytes(crystal.pdf_path + "/" + crystal.pdf_file);

                        // The report record takes the generated file name as rep_name. This is the
                        // name the Crystal wrapper produced, not "fattura.pdf".
                        var report = new Reports();
                        report.rep_name = crystal.pdf_file;
                        // The PDF travels in the JSON response as Base64 text.
                        report.rep_data = Convert.ToBase64String(docFile);   // Contenuto File Base64

                        // Invio in Email (se previsto)
                        if (sendMail == true)
                        {
                            // Invio in Email 
                            Chilkat.Email emailv = new Chilkat.Email();

                            // The subject and body are fixed Italian text, used whatever type of
                            // document was exported.
                            emailv.Subject = "Fattura";

                            emailv.Body = "Gentile cliente il allegato la sua fattura";

                            // The sender and recipient are fixed strings rather than values from
                            // the document or the startup options, so every sent mail goes to the
                            // same mailbox.
                            emailv.From = "documenti@mittente.example";

                            bool success;
                            // AddTo returns false on failure. In that case no attachment is added,
                            // nothing is sent, and rep_email_sent keeps its default value.
                            success = emailv.AddTo("Chilkat Admin", "destinatario@mittente.example");
                            if (success == true)
                            {
                                // The attachment is always named "fattura.pdf" and carries the
                                // same bytes that were encoded into rep_data.
                                emailv.AddDataAttachment("fattura.pdf", docFile);
                                // The attachment result is read from LastMethodSuccess, because
                                // AddDataAttachment is not checked through a return value here.
                                if (emailv.LastMethodSuccess == true)
                                {
                                    // A new MailMan is created for each request, so no SMTP
                                    // session is kept between calls.
                                    Chilkat.MailMan mailman = new Chilkat.MailMan();

                                    // The SMTP settings are trimmed before use, so stray spaces in
                                    // the startup options do not break the connection.
                                    mailman.SmtpHost = DbUtils.GetStartupOptions().SmtpServer.Trim();
                                    // Trim throws if any of these settings is null. The general
                                    // handler then reports the error, and the temporary PDF is not
                                    // deleted.
                                    mailman.SmtpUsername = DbUtils.GetStartupOptions().SmtpUser.Trim();
                                    mailman.SmtpPassword = DbUtils.GetStartupOptions().SmtpPassword.Trim();

                                    // The SSL flag and the port are copied as they are, without
                                    // trimming or validation.
                                    mailman.SmtpSsl = DbUtils.GetStartupOptions().SmtpSsl;
                                    mailman.SmtpPort = DbUtils.GetStartupOptions().SmtpPort;

                                    // rep_email_sent records what SendEmail returned. If adding
                                    // the recipient or the attachment fails, it is left at its
                                    // default value.
                                    report.rep_email_sent = mailman.SendEmail(emailv);
                                }
                            }
                        }

                        // The temporary PDF is removed on the success path, after encoding and
                        // sending. An exception thrown earlier skips this line.
                        File.Delete(crystal.pdf_path + "/" + crystal.pdf_file);

                        // The list is created on first use, so the response can always accept the
                        // report.
                        if (response.Data == null)
                        {
                            // On the success path the list is still null here, so this branch
                            // always runs and then receives the single report.
                            response.Data = new List<Reports>();
                        }
                        response.Data.Add(report);
                        // RecordsTotal is raised once, so a successful call ends with a count of
                        // 1.
                        response.RecordsTotal++;
                    // Close runs only when every earlier step succeeded. The using block still
                    // disposes the connection in all cases.
                    conn.Close();
                }

            }
            catch (RsaException rsae)
            {
                // GetError supplies the application error code. For the missing document thrown
                // above, this is NotFoundErr, and CreateHttpResponseException raises it with
                // status 500.
                var evrerenResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsae.GetError(), rsae.Message, rsae.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResponse);
            }
            catch (OdbcException odbce)
            {
                // The native error stays 0 when the exception carries no error records.
                int nativeError = 0;
                // Only the native code of the first error record is reported, even when the
                // exception carries several.
                if (odbce.Errors.Count > 0)
                    nativeError = odbce.Errors[0].NativeError;
                // Se è un errore legato a SQL, specificarlo, altrimenti è generico di C#
                var evrerenResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbce.Message, odbce.StackTrace);
                // ODBC failures from any query in this method, including the printed-flag update,
                // the row counts and the supplier lookup, are reported as 500 with that native
                // code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResponse);
            }
            catch (HttpResponseException hre)
            {
                // This logs the exception and rethrows it unchanged, keeping its status and stack.
                // Without this catch, the general handler below would wrap it again.
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                // A bare throw keeps the original exception object and its stack trace. The
                // response it already carries, including its status code, is sent unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a generic error with code 0 and its own message and
                // stack.
                var evrerenResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                // This catches everything not handled above, including file errors from reading or
                // deleting the PDF and errors raised by the Crystal wrapper.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResponse);
            }

            // This line is reached only when the try block completes, because every catch clause
            // throws.
            return response;
        }
    }
}
