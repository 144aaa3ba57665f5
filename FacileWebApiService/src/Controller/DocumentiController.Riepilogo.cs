/*
 * Builds a summary report for a range of documents and returns it as a Base64-encoded PDF inside a
 * JSON envelope. The POST action takes one filter record and checks it. It then picks a Crystal
 * Reports template and title parameters from the route's document type and from the record's
 * format and relation values. Filter clauses are appended to a Crystal record-selection formula,
 * the report is run through the Crystal helper, and the PDF file it leaves behind is read back and
 * deleted. Failures inside the main block are turned into HTTP 500 responses carrying an
 * RsaResponse that records the kind of exception.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;

namespace FacileWebApiService.Controller
{
  public partial class DocumentiController : RsaApiController
  {
    /// <summary>
    /// Handles POST api/documenti/riepilogo/{tipo}. The route value tipo both selects the template
    /// branch and is written into the fat_tipo clause, so one number decides the layout and filters
    /// the rows. If no case lists a tipo, no template is opened, yet the code still goes on to the
    /// shared filter, select and run steps.
    /// </summary>
    [HttpPost]
    [Route("api/documenti/riepilogo/{tipo}")]
    public FacileJson<Reports> Riepilogo(short tipo, [FromBody]FacileJson<DocumentiRiepilogo> value)
    {
      // RecordsTotal is taken as the record count. A total of 1 with Data holding several items
      // still passes, and only the first item is used.
      if (1 != value.RecordsTotal)  //mi aspetto un solo record
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      // This runs after the count check, so a null Data with RecordsTotal 1 gets this message. An
      // empty non-null list passes, and indexing it on the next line throws outside the try block,
      // where no RsaResponse mapping applies.
      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      // Only this first record drives the report. The normalized gruppo is written back into it
      // below.
      var temp = value.Data[0];

      // Both dates are required because the formula embeds their year, month and day. Any
      // time-of-day part is dropped.
      if (!temp.data_start.HasValue)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data iniziale non impostata");

      if (!temp.data_stop.HasValue)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data finale non impostata");

      // gruppo is trimmed and uppercased before the blank check. A null gruppo throws here, before
      // the try block.
      temp.gruppo = temp.gruppo.Trim().ToUpper();
      // A blank value becomes the TUTTI sentinel, which later skips the group clause. A client
      // sending "tutti" in any case gets the same unfiltered result.
      if (string.IsNullOrWhiteSpace(temp.gruppo))
        temp.gruppo = "TUTTI";

      try
      {
        // One Crystal instance carries the whole sequence: open a template, set the connection,
        // set parameters, select, sort, run and close. The PDF location is read from it after
        // closing.
        Crystal cry = new Crystal();
        // Base selection formula in Crystal syntax. Doubled braces in the format string give
        // literal braces. With tipo 0 and rel 0 the tail reads AND {fatture.fat_tipo} = 0 AND
        // {fatture.fat_rel} = 0, and each date is written as Date(year,month,day) with unpadded
        // numbers.
        string cri = string.Format("{{fatture.fat_d_doc}} >= Date({0},{1},{2}) " +
                                   "AND {{fatture.fat_d_doc}} <= Date({3},{4},{5}) " +
                                   "AND {{fatture.fat_tipo}} = {6} " +
                                   "AND {{fatture.fat_rel}} = {7}",
                                   temp.data_start.Value.Year, temp.data_start.Value.Month, temp.data_start.Value.Day,
                                   temp.data_stop.Value.Year, temp.data_stop.Value.Month, temp.data_stop.Value.Day,
                                   tipo, temp.rel);

        // tipo chooses the template file, the window title and the Titolo text. Every listed case
        // except 9 also fills the five code-and-description parameters Cli, Age, Dst, Ope and Eco.
        switch (tipo)
        {
          case 13:
            // formato picks one of five layouts, 0 to 4, for the same data. Any other formato
            // opens no template, but the parameters below are still set.
            switch (temp.formato)
            {
              case 0:
                cry.CryOpen("riepilog.rpt", "Riepilogo Fatture Pro Forma", false, false);
                // The connection is set right after opening and before orientation and parameters,
                // the same order the other branches follow.
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 1:
                cry.CryOpen("riepilog_lis.rpt", "Riepilogo Fatture Pro Forma - Raggruppate per Listino", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 2:
                cry.CryOpen("riepilog_cli.rpt", "Riepilogo Fatture Pro Forma - Raggruppate per Cliente", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 3:
                cry.CryOpen("riepilog_day.rpt", "Riepilogo Fatture Pro Forma - Raggruppate per Giorno", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 4:
                cry.CryOpen("riepilog_day_sint.rpt", "Riepilogo Fatture Pro Forma - Raggruppate per Giorno Sintetica", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
            }
            cry.CryStringParam("Titolo", "", "Riepilogo Fatture Pro Forma");
            // Each code is zero-padded to five digits and followed by its description. For
            // example, code 42 with description Alfa gives "00042 Alfa".
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          // Plain invoices reuse the same five templates as the pro forma branch. Only the window
          // titles and the Titolo text differ.
          case 0:
            switch (temp.formato)
            {
              case 0:
                cry.CryOpen("riepilog.rpt", "Riepilogo Fatture", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 1:
                cry.CryOpen("riepilog_lis.rpt", "Riepilogo Fatture - Raggruppato per Listino", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 2:
                cry.CryOpen("riepilog_cli.rpt", "Riepilogo Fatture - Raggruppato per Cliente", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 3:
                cry.CryOpen("riepilog_day.rpt", "Riepilogo Fatture - Raggruppate per Giorno", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
              case 4:
                cry.CryOpen("riepilog_day_sint.rpt", "Riepilogo Fatture - Raggruppate per Giorno Sintetica", false, false);
                cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
                cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
                break;
            }
            cry.CryStringParam("Titolo", "", "Riepilogo  Fatture");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          // Customer returns always use the base layout. formato is not consulted here.
          case 19:
            cry.CryOpen("riepilog.rpt", "Riepilogo Resi da Cliente", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
            cry.CryStringParam("Titolo", "\0", "Riepilogo Resi da Cliente");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          // tipo 14 and 15 are the only types where tipo_ven filters fat_stato_anomalia instead of
          // fat_tipo_ven.
          case 14:
            cry.CryOpen("riepilog_ano.rpt", "Riepilogo Anomalie", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
            cry.CryStringParam("Titolo", "\0", "Riepilogo  Anomalie");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 15:
            cry.CryOpen("riepilog_ain.rpt", "Riepilogo Anomalie Interne", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
            cry.CryStringParam("Titolo", "\0", "Riepilogo  Anomalie Interne");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 2:
            // rel 0 opens riepilogk.rpt and any other rel opens riepilogfk.rpt. The connection
            // call after the if/else covers both templates.
            if (temp.rel == 0)
            {
              cry.CryOpen("riepilogk.rpt", "Riepilogo Doc. di Trasporto", false, false);
              cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            }
            else
            {
              cry.CryOpen("riepilogfk.rpt", "Riepilogo Doc. di Trasporto", false, false);
            }
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2

            cry.CryStringParam("Titolo", "", "Riepilogo  Doc. di Trasporto ");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 10:
            // rel 1 selects riepilogf.rpt with the Autofatture titles, and any other rel selects
            // the integrations layout. The same test drives the file name, the window title and
            // Titolo.
            cry.CryOpen(temp.rel == 1 ? "riepilogf.rpt" : "riepilogitg.rpt", temp.rel == 1 ? "Riepilogo Autofatture" : "Riepilogo Integrazioni", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", temp.rel == 1 ? "Riepilogo Autofatture" : "Riepilogo Integrazioni");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;
          case 12:
            // tipo 12 is the one type where cod_age filters fat_cnc instead of fat_age.
            cry.CryOpen("riepidri.rpt", "Riepilogo Doc. di Trasporto Consegnati da Terzi", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
            cry.CryStringParam("Titolo", "", "Riepilogo  Doc. di Trasporto");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 1:
            // Types 1, 3, 5, 6 and 7 share riepilogk.rpt and differ here only in titles. Later,
            // tipo 3 gains a fat_rag clause and tipo 6 maps stato to fat_spese.
            cry.CryOpen("riepilogk.rpt", "Riepilogo Bolle di Accompagnamento", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Bolle");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 3:
            // This branch sets the DSN-less connection before the parameters, like the others
            // that use riepilogk.rpt.
            cry.CryOpen("riepilogk.rpt", "Riepilogo Buoni di Consegna", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Buoni");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 5:
            cry.CryOpen("riepilogk.rpt", "Riepilogo Ricevute Fiscali", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Ricevute Fiscali");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 7:
            cry.CryOpen("riepilogk.rpt", "Riepilogo Ordini Clienti", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Ordini  Clienti");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 6:
            cry.CryOpen("riepilogk.rpt", "Riepilogo Preventivi", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Preventivi");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;

          case 9:
            // formato 0 gives the summary layout and any other value the layout with article and
            // job detail. Unlike the other cases, no Cli, Age, Dst, Ope or Eco parameters are set
            // for this type.
            if (temp.formato == 0)
            {
              cry.CryOpen("riepilof.rpt", "Riepilogo Ordini Fornitori", false, false);
              cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
              cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
              cry.CryStringParam("Titolo", "", "Riepilogo  Ordini  Fornitori");
            }
            else
            {
              cry.CryOpen("riepilogfor.rpt", "Riepilogo Ordini Fornitori con Dettaglio Articoli e Commesse", false, false);
              cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
              cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);
              cry.CryStringParam("Titolo", "", "Riepilogo Ordini Fornitori con Dettaglio Articoli e Commesse");
            }


            // The base formula is rebuilt here with an extra fat_status clause. This must happen
            // before the shared clauses below, because those append to cri and rebuilding after
            // them would discard them.
            cri = string.Format("{{fatture.fat_d_doc}} >= Date({0},{1},{2}) " +
                                "AND {{fatture.fat_d_doc}} <= Date({3},{4},{5}) " +
                                "AND {{fatture.fat_tipo}} = {6} " +
                                "AND {{fatture.fat_rel}} = {7} " +
                                "AND {{fatture.fat_status}} <> 2",   //escludo i consegnati
                                temp.data_start.Value.Year, temp.data_start.Value.Month, temp.data_start.Value.Day,
                                temp.data_stop.Value.Year, temp.data_stop.Value.Month, temp.data_stop.Value.Day,
                                tipo, temp.rel);
            break;

          // Uses the same riepilogf.rpt template that tipo 10 uses when rel is 1.
          case 11:
            cry.CryOpen("riepilogf.rpt", "Riepilogo Richieste Offerta a Fornitori", false, false);
            cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);	//FACILE2
            cry.CryStringParam("Titolo", "", "Riepilogo  Richieste Offerta a Fornitori");
            cry.CryStringParam("Cli", "", string.Format("{0:00000} {1}", temp.cod_cli, temp.des_cli));
            cry.CryStringParam("Age", "", string.Format("{0:00000} {1}", temp.cod_age, temp.des_age));
            cry.CryStringParam("Dst", "", string.Format("{0:00000} {1}", temp.cod_dst, temp.des_dst));
            cry.CryStringParam("Ope", "", string.Format("{0:00000} {1}", temp.cod_ope, temp.des_ope));
            cry.CryStringParam("Eco", "", string.Format("{0:00000} {1}", temp.cod_eco, temp.des_eco));
            break;
        }

        // registro 0 means no register filter. Otherwise DbUtils receives registro - 1 and the
        // bounds become a Crystal "in a to b" range. For example, registro 2 asks for the first
        // and last numbers of index 1.
        if (temp.registro != 0)
          cri += string.Format(" AND {{fatture.fat_n_doc}} in {0} to {1}",
                               DbUtils.GetFirstRegNumber(temp.registro - 1), DbUtils.GetLastRegNumber(temp.registro - 1));

        // The comparison is case-sensitive under the current culture. The uppercasing above makes
        // any casing of "tutti" match.
        if (string.Compare(temp.gruppo, "TUTTI", StringComparison.CurrentCulture) != 0)
        {
          // A * or ? switches to Crystal's like operator, where those characters act as wildcards.
          // Embedded double quotes are doubled so the value stays a single Crystal string literal.
          // Trim on the field ignores padding in stored groups. For example, gruppo a*b becomes
          // Trim({fatture.fat_gruppo}) like "A*B".
          if (temp.gruppo.Contains('*') || temp.gruppo.Contains('?'))
            cri += " AND Trim({fatture.fat_gruppo}) like \"" + temp.gruppo.Replace("\"", "\"\"") + "\"";
          else
            cri += " AND Trim({fatture.fat_gruppo}) = \"" + temp.gruppo.Replace("\"", "\"\"") + "\"";
        }

        // For every code field, zero means no filter. Codes are written into the formula unquoted,
        // as numbers.
        if (temp.cod_cli != 0)
          cri += string.Format(" AND {{fatture.fat_inte}} = {0}", temp.cod_cli);

        if (temp.cod_dst != 0)
          cri += string.Format(" AND {{fatture.fat_dest}} = {0}", temp.cod_dst);

        if (temp.cod_age != 0)
        {
          // The agent code goes to fat_age for every type except 12, which uses fat_cnc.
          if (tipo != 12)
            cri += string.Format(" AND {{fatture.fat_age}} = {0}", temp.cod_age);
          else
            cri += string.Format(" AND {{fatture.fat_cnc}} = {0}", temp.cod_age);
        }

        if (temp.cod_eco != 0)
        {
          // rel 0 reads the economic code from clienti.cli_eco, and any other rel reads it from
          // fornitor.for_eco.
          if (temp.rel == 0)
            cri += string.Format(" AND {{clienti.cli_eco}} = {0}", temp.cod_eco);
          else
            cri += string.Format(" AND {{fornitor.for_eco}} = {0}", temp.cod_eco);
        }

        if (temp.cod_ope != 0)
          cri += string.Format(" AND {{fatture.fat_cod_ope}} = {0}", temp.cod_ope);

        // tipo_ven and stato are off by one. 0 means no filter and n means value n - 1, so
        // tipo_ven 1 filters on 0.
        if (temp.tipo_ven != 0)
          if (tipo == 14 || tipo == 15)
            cri += string.Format(" AND {{fatture.fat_stato_anomalia}} = {0}", temp.tipo_ven - 1);
          else
            cri += string.Format(" AND {{fatture.fat_tipo_ven}} = {0}", temp.tipo_ven - 1);

        // For tipo 6, stato filters fat_spese; for other types it filters fat_status. With tipo 9,
        // stato 3 adds fat_status = 2 next to the earlier fat_status <> 2, so no rows match.
        if (tipo == 6 && temp.stato != 0)
          cri += string.Format(" AND {{fatture.fat_spese}} = {0}", temp.stato - 1);
        else if (temp.stato != 0)
          cri += string.Format(" AND {{fatture.fat_status}} = {0}", temp.stato - 1);

        // Only tipo 3 reads formato here. 1 keeps rows with a nonzero fat_rag, any other nonzero
        // value keeps rows where fat_rag is 0, and 0 adds no clause.
        if (tipo == 3 && temp.formato != 0)
          if (temp.formato == 1)
            cri += " AND {fatture.fat_rag} <> 0";
          else
            cri += " AND {fatture.fat_rag} = 0";

        // The finished formula is applied once, after every clause has been appended.
        cry.CrySelect(cri, "");
        // Rows are ordered by document number ascending, whatever grouping the chosen template
        // adds.
        cry.CrySort("{fatture.fat_n_doc}", CrystalDecisions.Shared.SortDirection.AscendingOrder);

        // The report runs and is closed before the file is read. The output folder and file name
        // come from cry only after these calls.
        cry.CryEsegui();
        cry.CryClose();

        // The whole PDF is loaded into memory and Base64-encoded, which grows it by about a third.
        // If reading fails, the exception skips the delete below and the file stays on disk.
        byte[] abData = File.ReadAllBytes(cry.pdf_path + "/" + cry.pdf_file);
        Reports rdMod = new Reports();
        rdMod.rep_name = cry.pdf_file;
        rdMod.rep_data = Convert.ToBase64String(abData);

        // The file is removed once its bytes are held in rdMod, so each call leaves no PDF behind
        // on success.
        File.Delete(cry.pdf_path + "/" + cry.pdf_file);

        // A new envelope holding a single report. Data is created if it starts null, and
        // RecordsTotal is raised by one for the added entry.
        FacileJson<Reports> mr = new FacileJson<Reports>();
        if (mr.Data == null)
          mr.Data = new List<Reports>();
        mr.Data.Add(rdMod);
        mr.RecordsTotal++;

        return mr;
      }
      catch (RsaException e)
      {
        // Errors from the helper layer keep their own error code and stack trace in the response
        // body.
        RsaResponse mrResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, mrResp);
      }
      catch (OdbcException odbcException)
      {
        // The native code of the first ODBC error is reported. It stays 0 when the driver supplied
        // no error records.
        int iError = 0;
        if (odbcException.Errors.Count > 0)
          iError = odbcException.Errors[0].NativeError;

        RsaResponse mrResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, iError, odbcException.Message, odbcException.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, mrResp);
      }
      catch (HttpResponseException e)
      {
        // HttpResponseExceptions raised inside the try block are logged and rethrown unchanged.
        // This clause must stay before the Exception catch, which would otherwise wrap them into a
        // generic 500.
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
        throw;
      }
      catch (Exception e)
      {
        // Any other failure becomes a 500 with error code 0, carrying its message and stack trace.
        RsaResponse mrResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, mrResp);
      }
    }
  }
}
