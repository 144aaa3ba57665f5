/*
 * Synchronizes data from a read-side web API to a write-side web API, and keeps each run's
 * progress in an operation record held by the API at log_write_path. SyncTabella drives one table.
 * It loads the stored record through ReadOperation, pages through rows changed since that record's
 * start time minus an overlap, and posts each page to the write side. It stores checkpoints and
 * the final result through WriteOperation. For SCONTRINISYNC and DOCUMENTISYNC the read side is
 * asked to push records to the write side itself. Counters go at once to a per-run record, the
 * instance-wide dsy record and a matching monitor entry, and repeated communication failures
 * restart FacileWebApiService.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Dynamic;
using System.Globalization;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileServiceManager.Sincro
{
  public class DataSync
  {
    /// <summary>
    /// Static, so it is shared by every DataSync instance: a message equal to the last one logged
    /// by any instance is dropped, even when it comes from another sync type.
    /// </summary>
    private static string _oldtext = "";
    /// <summary>
    /// Selects the Serilog "Operation" context in WriteLog and is sent as the numeric operation
    /// code in the getbyid URL and in ope_codice.
    /// </summary>
    private readonly DataSyncType _type;

    /// <summary>
    /// Accumulates read, write and error counts across every call on this instance; nothing shown
    /// resets it, unlike the ope_cur record each SyncTabella call creates.
    /// </summary>
    public OperationDb dsy { get; set; }
    /// <summary>
    /// Fraction of read records that may go unwritten while a run of an ordinary table still counts
    /// as finished; WriteOperation applies it.
    /// </summary>
    public double fails_limit { get; set; }

    /// <summary>
    /// The default 0.01 tolerates one unwritten record per hundred read.
    /// </summary>
    public DataSync(DataSyncType tipo,double fails = 0.01)
    {
        _type = tipo;
        fails_limit = fails;

        dsy = new OperationDb();
    }

    /// <summary>
    /// Stops the service if needed, waits up to the timeout for Stopped, then starts it and waits
    /// for Running. ServiceController.WaitForStatus throws when the wait expires, so every caller
    /// here wraps this in try/catch and only logs the failure. The callers pass 100000 ms, allowing
    /// 100 seconds for each wait.
    /// </summary>
    public static void RestartService(string serviceName, int timeoutMilliseconds = 30000)
    {
      ServiceController service = new ServiceController(serviceName);
      TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

      if (service.Status != ServiceControllerStatus.Stopped)
      {
        // A service already stopping is not sent a second Stop; the method only waits for it.
        if (service.Status != ServiceControllerStatus.StopPending)
          service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
      }

      service.Start();
      service.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    /// <summary>
    /// Writes text only when it is not blank, differs from the previous text and setup.log_path is
    /// set; otherwise the call does nothing.
    /// </summary>
    public void WriteLog(Setup setup, string text)
    {
       if (String.IsNullOrWhiteSpace(text))
         return ;
      // An equal text is skipped, so a retry loop failing with the same message is logged once
      // until a different message arrives.
      if (string.Compare(text, _oldtext, StringComparison.CurrentCulture) != 0)
      {
        // Updated even when log_path is blank, so the duplicate check still advances while nothing
        // is written.
        _oldtext = text;
        if (!String.IsNullOrWhiteSpace(setup.log_path))
        {
          switch(_type)
          {
            case DataSyncType.DATA_SYNC:
              Serilog.Log.ForContext("Operation", "DataSync").Information(text);
              break;
            case DataSyncType.SCONTRINI_SYNC:
              Serilog.Log.ForContext("Operation", "ScontriniSync").Information(text);
              break;
            case DataSyncType.DOCUMENTI_SYNC:
              Serilog.Log.ForContext("Operation", "DocumentiSync").Information(text);
              break;
            case DataSyncType.CARICHI_SYNC:
              Serilog.Log.ForContext("Operation", "CarichiSync").Information(text);
              break;
            case DataSyncType.DB_SYNC:
              Serilog.Log.ForContext("Operation", "DbSync").Information(text);
              break;
            // DIGITHUB_SYNC and any unlisted value are logged without the Operation property.
            case DataSyncType.DIGITHUB_SYNC:
              Serilog.Log.Information(text);
              break;
            default:
              Serilog.Log.Information(text);
              break;
          }
        }
      }
    }

    /// <summary>
    /// Fetches the stored record for this sync type, setup.store, setup.cassa and table. It returns
    /// the first record found, or a new empty record when the API lists none or answers 404. When
    /// anything throws it returns null, increments dsy.ope_read_api_com_err and logs the message.
    /// An unsuccessful reply with no error object also returns null, but without counting.
    /// SyncTabella keeps retrying while it gets null.
    /// </summary>
    public async Task<OperationDb> ReadOperation(Setup setup, TableId table)
    {
      OperationDb ope = null;

      try
      {
        var client = new RestClient(
          new RestClientOptions(setup.log_write_path)
          {
            Authenticator = new HttpBasicAuthenticator(setup.log_write_user, setup.log_write_pwd)
          }
        );

        // Every path segment after getbyid is the numeric value of an enum or a setup field, e.g.
        // operation/getbyid/{type}/{store}/{cassa}/{table}.
        var request = new RestRequest($"operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}", Method.Get);
        request.Method = Method.Get;

        RestResponse rsa = await client.ExecuteAsync(request);

        if( rsa == null)
          throw new Exception($"Error : No Response {setup.log_write_path}/operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}");


        // Converts the raw reply into the typed wrapper whose IsSuccessful, json, error and
        // rsa_response members are inspected below.
        Response<FacileJson<OperationDb>?> response = rsa.GetResponse<FacileJson<OperationDb>?>();

        if ( response == null)
          throw new Exception($"Error : No Resp {setup.log_write_path}/operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}");

        if (response.IsSuccessful )
        {
          // No data or RecordsTotal of zero means nothing is stored yet, and an empty record then
          // stands for a table that has never run.
          if (response.json.Data != null & response.json.RecordsTotal > 0)
            ope = response.json.Data[0];
          else
            ope = new OperationDb();
        }
        else if(response.error != null)
        {
          // For status 500 to 503 the exception message also carries the server's type
          // description, message and stack trace whenever rsa_response is present.
          if (response.error.status_code == 500 || response.error.status_code == 501 || response.error.status_code == 502 || response.error.status_code == 503)
          {
            if (response.rsa_response == null)
              throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.log_write_path}/operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}");
            else
              throw new Exception($"Error : {response.error.status_code} - {response.rsa_response.type_desc} - {response.error.Message} {setup.log_write_path}/operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}\n{response.rsa_response.message}\n{response.rsa_response.stackTrace}");
          }
          else if (response.error.status_code != 404)
            throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.log_write_path}/operation/getbyid/{(int)_type}/{setup.store}/{setup.cassa}/{(int)table}");
          else
            ope = new OperationDb();
        }
      }
      catch (Exception ex)
      {
        // Every failure above, including the exceptions thrown on purpose, ends here, so callers
        // get null rather than an exception.
        dsy.ope_read_api_com_err++;
        WriteLog(setup, $"SyncTable ({table}) - GET OPERATION : {ex.Message}");
      }

      return ope;
    }

    /// <summary>
    /// Stamps the identity fields of ope, decides whether the run counts as finished, and posts the
    /// record to operation/postfromsync. A null lastStartRun marks a run as just started. A value
    /// is stored as the start time (a checkpoint or the run start) and sets ope_last_end_run to now
    /// only if the table's completeness test passes. Failures are counted in dsy and logged, and
    /// the same ope is returned either way.
    /// </summary>
    public async Task<OperationDb> WriteOperation(Setup setup, OperationDb ope, TableId table, DateTime? lastStartRun)
    {
      try
      {
        if (ope == null)
          ope = new OperationDb();

        // ope_desc uses the enum names, e.g. "DATA_SYNC - F_CLIENTI".
        ope.ope_codice = (int)_type;
        ope.ope_desc = $"{_type} - {table}";
        ope.ope_store = setup.store;
        ope.ope_cassa = setup.cassa;
        ope.ope_table = (int)table;
        if (lastStartRun != null)
        {
          ope.ope_last_start_run = (DateTime)lastStartRun;
          // F_ALL counts as finished whenever a start time is given.
          if (table != TableId.F_ALL)
          {
            // F_SCONTRINI and F_FATTURE need an exact result: no read, write or data errors on the
            // record, and as many records written as read.
            if (table == TableId.F_SCONTRINI || table == TableId.F_FATTURE)
            {
              bool ok = true;
              if (ope.ope_read_api_com_err > 0) ok = false;
              if (ope.ope_write_api_com_err > 0) ok = false;
              if (ope.ope_data_err > 0) ok = false;
              if (ok && ope.ope_read_rec == ope.ope_write_rec)
                ope.ope_last_end_run = DateTime.Now;
              else
                ope.ope_last_end_run = null;
            }
            else
            {
              // Other tables accept a shortfall of up to fails_limit of the reads, rounded down.
              // With 1000 read and fails_limit 0.01, mrecmin is 990, so 995 written finishes the
              // run and 989 leaves ope_last_end_run null. With 50 read, 50 × 0.01 = 0.5 truncates
              // to 0, so all 50 must be written.
              int mrecmax = ope.ope_read_rec;
              int mrecmin = ope.ope_read_rec - (int)(ope.ope_read_rec * fails_limit);

              if (ope.ope_data_err == 0 && (ope.ope_write_rec >= mrecmin && ope.ope_write_rec <= mrecmax))
                ope.ope_last_end_run = DateTime.Now;
              else
                ope.ope_last_end_run = null;
            }
          }
          else
            ope.ope_last_end_run = DateTime.Now;
        }
        else
        {
          // Without a start time the record is marked as started now and not finished.
          ope.ope_last_start_run = DateTime.Now;
          ope.ope_last_end_run = null;
        }
    
        // The record goes out as a one-item FacileJson list, the same envelope the sync endpoints
        // use.
        var jsn = new FacileJson<OperationDb>();
        jsn.Data = new List<OperationDb>();
        jsn.Data.Add(ope);
        jsn.RecordsTotal++;

        var client = new RestClient(
          new RestClientOptions(setup.log_write_path)
          {
            Authenticator = new HttpBasicAuthenticator(setup.log_write_user, setup.log_write_pwd)
          }
        );

        var request = new RestRequest($"operation/postfromsync", Method.Post);
        request.Method = Method.Post;
        request.AddJsonBody(jsn);

        RestResponse rsa = await client.ExecuteAsync(request);

        if( rsa == null)
          throw new Exception("Error : No Response " + setup.log_write_path+ $"/operation/postfromsync");


        // The reply is parsed only to detect an error; its content is not used.
        Response<FacileJson<TableSync>?> response = rsa.GetResponse<FacileJson<TableSync>?>();

        if ( response == null)
          throw new Exception("Error : No Resp " + setup.log_write_path + $"/operation/postfromsync");

        // An unsuccessful reply that has no error object is treated like success.
        if (!response.IsSuccessful && response.error != null)
        {
          if (response.rsa_response == null)
            throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.log_write_path}/operation/postfromsync - {(int)_type}/{ope.ope_store}/{ope.ope_cassa}/{ope.ope_table}");
          else
            throw new Exception($"Error : {response.error.status_code} - {response.rsa_response.type_desc} - {response.error.Message} {setup.log_write_path}/operation/postfromsync - {(int)_type}/{ope.ope_store}/{ope.ope_cassa}/{ope.ope_table}\n{response.rsa_response.message}\n{response.rsa_response.stackTrace}");
        }
      }
      catch (Exception ex)
      {
         // Only dsy is charged; the error counters on the returned ope stay as they were.
         dsy.ope_write_api_com_err++;
        WriteLog(setup,$"SyncTable ({table}) - POST OPERATION : {ex.Message}");
      }

      return ope;
    }

    /// <summary>
    /// Synchronizes one table. It returns true when the loop ends normally, and false for an
    /// unmapped table or when the service is asked to exit. In paging mode it reads numrec rows at
    /// a time through getforsync, posts each page to controller/postfromsync, and stops at the
    /// first empty page. For SCONTRINISYNC and DOCUMENTISYNC it repeats the sincronizza call only
    /// until one reply is handled without an exception. Counts go to ope_cur for this run, to dsy
    /// and to the monitor entry.
    /// </summary>
    public async Task<bool> SyncTabella(Setup setup, TableId table, Operation opx = Operation.DATASYNC, int numrec = 250)
    {
      // Row offset of the next page. It moves forward only after a POST reply lists results, so a
      // page whose POST failed is read again.
      int offset = 0;
      var ope_cur = new OperationDb();
      // This run's start time. For ordinary tables it becomes the stored start at the end, so the
      // next run reads changes from here minus the overlap gap.
      ope_cur.ope_last_start_run = DateTime.Now;

      MonitorDb mon = null;
      // Looks for the monitor entry matching this customer, store, cassa and operation, and zeroes
      // its counters for the new run; if several match, all are zeroed and the last one is used.
      var list = FacileServiceManager.GetMonitorList();
      if (list != null)
      {
        foreach(var item in list)
        {
          if (item.mon_cli == setup.cliente && item.mon_cod_pv == setup.store && item.mon_cassa ==  setup.cassa && item.mon_operation == (int)opx)
          {
            mon = item;
            mon.mon_read_err = 0;
            mon.mon_write_err = 0;
            mon.mon_read_rec = 0;
            mon.mon_write_rec = 0;
            mon.mon_http_read_err = 0;
            mon.mon_http_write_err = 0;
            mon.mon_data_err = 0;
          }
        }
      }

      // Maps the table to its REST controller name; an unlisted table leaves it empty.
      string controller;

      switch (table)
      {
        case TableId.F_DEPOSITI : controller = "depositi"; break;
        case TableId.F_TABELLE : controller = "tabelle"; break;
        case TableId.F_ZONE : controller = "zone"; break;
        case TableId.F_CAPIAREA : controller = "capiarea"; break;
        case TableId.F_AGENTI : controller = "agenti"; break;
        case TableId.F_PAGAMENTI : controller = "pagamenti"; break;
        case TableId.F_BANCHE : controller = "banche"; break;
        case TableId.F_VETTORI : controller = "vettori"; break;
        case TableId.F_CATECO : controller = "cateco"; break;
        case TableId.F_CANALI : controller = "canali"; break;
        case TableId.F_NAZIONI : controller = "nazioni"; break;
        case TableId.F_CLIENTI : controller = "clienti"; break;
        case TableId.F_CAUMAGA : controller = "caumaga"; break;
        case TableId.F_MARCHI : controller = "marchi"; break;
        case TableId.F_STAGIONI : controller = "stagioni"; break;
        case TableId.F_MISURE : controller = "misure"; break;
        case TableId.F_CODIVA : controller = "codiva"; break;
        case TableId.F_REPARTI : controller = "reparti"; break;
        case TableId.F_CATMERC : controller = "catmerc"; break;
        case TableId.F_MASTRI : controller = "mastri"; break;
        case TableId.F_CONTI : controller = "conti"; break;
        case TableId.F_CCOSTO : controller = "cencosto"; break;
        case TableId.F_RICLASSIF : controller = "riclassif"; break;
        case TableId.F_SOTTOCON : controller = "sottoconti"; break;
        case TableId.F_SEZIONI : controller = "sezioni"; break;
        case TableId.F_CAUCONT : controller = "caucont"; break;
        case TableId.F_DESCRIZ : controller = "descrizioni"; break;
        case TableId.F_FORNITORI : controller = "fornitori"; break;
        case TableId.F_ARTANAG : controller = "articoli"; break;
        case TableId.F_BARCODE : controller = "barcode"; break;
        case TableId.F_LISTINI : controller = "listini"; break;
        case TableId.F_PANIERI : controller = "panieri"; break;
        case TableId.F_SERIALS : controller = "serials"; break;
        case TableId.F_LOTTI : controller = "lotti"; break;
        case TableId.F_DESTINATARI : controller = "destinazioni"; break;
        case TableId.F_IMBALLI : controller = "imballi"; break;
        case TableId.F_TRASPORTI : controller = "trasporti"; break;
        case TableId.F_COMMESSE : controller = "commesse"; break;
        case TableId.F_PROMOTES : controller = "promozioni"; break;
        case TableId.F_SCONTRINI : controller = "scontrini"; break;
        case TableId.F_FATTURE : controller = "documenti"; break;
        case TableId.F_VARIA_CODICE : controller = "variacodici"; break;
        default : controller = ""; break;
      }

      if (setup.verbose != 0)
        WriteLog(setup,$"Starting {controller}");

      // An unmapped table is counted as a read communication error, and the method returns false
      // without calling any API.
      if (String.IsNullOrWhiteSpace(controller))
      {
        ope_cur.ope_read_api_com_err++;

        dsy.ope_read_api_com_err++;

        if (mon != null)
          mon.mon_read_err++;

        WriteLog(setup,$"SyncTable : Controller non valido {table}");
        return false;
      }

      // retry is not reset inside this loop, so the service restart happens once, at the fifth
      // failure, and is followed by another read with no delay.
      int retry = 0;
      OperationDb ope = null;
      // Blocks until the operation record can be read. The fifth failure restarts the local web
      // API service; every other failure waits a minute before the next try.
      while (ope == null)
      {
        retry++;
        ope = await ReadOperation(setup, table);
        
        if (ope == null)
        {
          if (retry == 5)
          {
            WriteLog(setup, $"SyncTable {controller} - ReadOperation : {retry} retries failed, restarting FacileWebApiService");
            try
            {
              DataSync.RestartService("FacileWebApiService", 100000);
            }
            catch (Exception rex)
            {
              WriteLog(setup, $"SyncTable {controller} - restart FacileWebApiService : {rex.Message}");
            }
          }
          else
            await Task.Delay(60000);
        }
      }

      // CONTROLLO for rerun
      if (opx == Operation.SCONTRINISYNC)
      {
        // For SCONTRINISYNC, moves a missing or older stored start forward to max_retries_days
        // ago, or 2 days ago when that setting is not positive. Example: with 5 configured, a
        // start stored a week ago becomes now minus 5 days, while a start from yesterday is kept.
        if (ope.ope_last_start_run == null || ope.ope_last_start_run < DateTime.Now.AddDays(setup.max_retries_days > 0 ?-setup.max_retries_days  : -2))
          ope.ope_last_start_run = DateTime.Now.AddDays(setup.max_retries_days > 0 ?-setup.max_retries_days  : -2);
      }

      // gap is in seconds and is subtracted from the stored start in the getforsync URL, so
      // consecutive runs overlap. It is 180 s by default; F_SCONTRINI and F_FATTURE with a stored
      // start use max_overlap_minutes × 60, which is 1800 s when the setting is not positive.
      int gap = 180;
      if (ope.ope_last_start_run != null && table == TableId.F_SCONTRINI)
        gap = (setup.max_overlap_minutes > 0 ?setup.max_overlap_minutes : 30) * 60;	
      if (ope.ope_last_start_run != null && table == TableId.F_FATTURE)
        gap = (setup.max_overlap_minutes > 0 ?setup.max_overlap_minutes : 30) * 60;	

      // runIndex counts posted pages for the progress log, writeRetry counts consecutive POST
      // failures, and lastCheckpoint is when a checkpoint was last taken.
      int runIndex = 0;
      int writeRetry = 0;
      DateTime lastCheckpoint = DateTime.Now;
			// From here retry counts consecutive GET failures and is reset by every successful
			// reply.
			retry = 0;
      // Loops until the service signals exit, or until a break below: an empty read, the end of
      // one push-mode call, or exit noticed in an error handler.
      while (!FacileServiceManager.GetExitStatus())
      {
        GenericJson jsn = null;
        try
        {
          var client = new RestClient(
            new RestClientOptions(setup.read_path)
            {
              Authenticator = new HttpBasicAuthenticator(setup.read_user,setup.read_pwd)
            }
          );

          string str;
          // Push mode sends the read side the write side's path and credentials with a batch size
          // of 500; its reply holds one TableSync result per record.
          if (opx == Operation.SCONTRINISYNC || opx == Operation.DOCUMENTISYNC)
          {
            var jsnx = new GenericJson();
            jsnx.RecordsTotal = 1;
            jsnx.Data = new List<ExpandoObject>();

            IDictionary<string, object> prm = new ExpandoObject();
            prm.Add("api_path",  setup.write_path);
            prm.Add("user",  setup.write_user);
            prm.Add("password",  setup.write_pwd);
            prm.Add("num_records",  500);
            jsnx.Data.Add((ExpandoObject)prm);

            str = $"{controller}/sincronizza";
            var request = new RestRequest(str, Method.Get);
            // The request is sent as PUT; the Get passed to the constructor is overridden.
            request.Method = Method.Put;
            request.AddJsonBody(jsnx);

            RestResponse rsa = await client.ExecuteAsync(request);

            if( rsa == null)
              throw new Exception("Error : No Response " + setup.read_path+ $"/{str}");


            Response<GenericJson?> response = rsa.GetResponse<GenericJson?>();

            if ( response == null)
              throw new Exception("Error : No Resp " + setup.read_path+ $"/{str}");

            if (response.IsSuccessful)
            {
							retry = 0;
              if (response.json != null && response.json.Data != null && response.json.RecordsTotal > 0)
              {
                jsn = response.json;

                // RecordsTotal counts as read. Each item without ex counts as written, and each
                // item with ex counts as a data error and is logged.
                ope_cur.ope_read_rec += (int)response.json.RecordsTotal;
                dsy.ope_read_rec += (int)response.json.RecordsTotal;
                foreach(var js in jsn.Data)
                {
                  // Each dynamic item is serialized and deserialized again so it can be read as a
                  // TableSync.
                  var tsc = JsonSerializer.Deserialize<TableSync>(JsonSerializer.Serialize(js));
                  if (tsc != null && tsc.ex == null)
                  {
                    ope_cur.ope_write_rec++;

                    dsy.ope_write_rec++;

                    if (mon != null)
                      mon.mon_write_rec++;
                  }
									
                  if (tsc != null && tsc.ex != null)
                  {
                    ope_cur.ope_data_err++;

                    dsy.ope_data_err++;

                    if (mon != null)
                      mon.mon_data_err++;
                    string stt;
                    if (!String.IsNullOrWhiteSpace(tsc.ex.message))
                      stt = $"{tsc.ex.error} : {tsc.ex.message}";
                    else
                      stt = $"{tsc.ex.error}";
                    WriteLog(setup,stt);
                  }
                }

                if (mon != null)
                  mon.mon_read_rec += (int)response.json.RecordsTotal;
              }
              else
              {
                // Nothing left to push. For F_SCONTRINI and F_FATTURE the finished record is
                // stored only if the record read at the start (ope, not ope_cur) shows no errors
                // and equal read and write counts.
                if (table == TableId.F_SCONTRINI || table == TableId.F_FATTURE)
                {
                  bool ok = true;
                  if (ope.ope_read_api_com_err > 0) ok = false;
                  if (ope.ope_write_api_com_err > 0) ok = false;
                  if (ope.ope_data_err > 0) ok = false;
                  if (ok && ope.ope_read_rec == ope.ope_write_rec)
                    await WriteOperation(setup, ope_cur, table, ope_cur.ope_last_start_run);
                }
                break;
              }
            }
            else if (response.error != null)
              throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.read_path}/" + str);
          }
          else
          {
            // The since value is the stored start minus gap, formatted with fractional seconds and
            // a UTC offset. Example: a stored start of 10:30:00 with gap 1800 asks for rows
            // changed since 10:00:00.
            if (ope != null && ope.ope_last_start_run != null)
              str = $"{controller}/getforsync/{numrec}/{offset}/{((DateTime)ope.ope_last_start_run).AddSeconds(-gap):yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz}";
            else
              str = $"{controller}/getforsync/{numrec}/{offset}";
            var request = new RestRequest(str, Method.Get);
            request.Method = Method.Get;
            RestResponse rsa = await client.ExecuteAsync(request);

            if( rsa == null)
              throw new Exception("Error : No Response " + setup.read_path+ $"/{str}");


            Response<GenericJson?> response = rsa.GetResponse<GenericJson?>();

            if ( response == null)
              throw new Exception("Error : No Resp " + setup.read_path+ $"/{str}");

            if (response.IsSuccessful)
            {
							retry = 0;
              // A page with rows is kept in jsn for the POST step below; an empty page ends the
              // loop through the same completion check as push mode.
              if (response.json != null && response.json.Data != null && response.json.RecordsTotal > 0)
              {
                jsn = response.json;
                ope_cur.ope_read_rec += (int)response.json.RecordsTotal;
                dsy.ope_read_rec += (int)response.json.RecordsTotal;
                if (mon != null)
                  mon.mon_read_rec += (int)response.json.RecordsTotal;
              }
              else
              {
                if (table == TableId.F_SCONTRINI || table == TableId.F_FATTURE)
                {
                  bool ok = true;
                  if (ope.ope_read_api_com_err > 0) ok = false;
                  if (ope.ope_write_api_com_err > 0) ok = false;
                  if (ope.ope_data_err > 0) ok = false;
                  if (ok && ope.ope_read_rec == ope.ope_write_rec)
                    await WriteOperation(setup, ope_cur, table, ope_cur.ope_last_start_run);
                }
                break;
              }
            }
            else if (response.error != null)
              throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.read_path}/" + str);
          }
        }
        catch (Exception ex)
        {
          // Every GET failure, whether thrown by the checks above or by the client, is counted
          // here, and the loop then repeats the same request at the same offset.
          ope_cur.ope_read_api_com_err++;
          dsy.ope_read_api_com_err++;
          if (mon != null)
            mon.mon_http_read_err++;

					// Exit is checked before logging, so a shutdown neither logs nor waits.
					retry++;
					if (FacileServiceManager.GetExitStatus())
						break;
          WriteLog(setup,$"SyncTable {controller} - GET : " + ex.Message);
					// The fifth consecutive failure restarts FacileWebApiService and retries at
					// once. Other failures block the thread for a minute with Thread.Sleep rather
					// than awaiting. Because retry keeps counting past 5, the restart repeats only
					// after a successful reply resets it.
					if (retry == 5)
					{
            WriteLog(setup, $"SyncTable {controller} - getforsync : {retry} retries failed, restarting FacileWebApiService");
            try
            {
              DataSync.RestartService("FacileWebApiService", 100000);
            }
            catch (Exception rex)
            {
              WriteLog(setup, $"SyncTable {controller} - restart FacileWebApiService : {rex.Message}");
            }
						continue;
					}
					else
          	Thread.Sleep(60000);
          continue;
				}

        // Push mode ends after one reply handled without an exception.
        if (opx == Operation.SCONTRINISYNC || opx == Operation.DOCUMENTISYNC)
          break;
        
        // jsn is still null when the reply was unsuccessful but had no error object; the loop then
        // waits a minute and reads the same page again.
        if (jsn == null)
          Thread.Sleep(60000);
        else
        {
          // Once more than 10 minutes have passed since the last checkpoint or since the start,
          // the last row's field whose name ends in "last_update" supplies a checkpoint time.
          var elc = DateTime.Now - lastCheckpoint;
          DateTime? lastUpdate = null;
          if (elc.TotalMinutes > 10)
          {
            lastCheckpoint = DateTime.Now;

            if (jsn.Data != null && jsn.Data.Count > 0)
            {
              var lastrec = jsn.Data[jsn.Data.Count-1];
              if (lastrec != null)
              {
                foreach (var el in lastrec)
                {
                  if (el.Value != null && el.Key.EndsWith("last_update"))
                  {
                    // The value is parsed with its offset, converted to local time and moved back
                    // one second.
                    lastUpdate = DateTimeOffset.Parse(el.Value.ToString(), CultureInfo.InvariantCulture).LocalDateTime.AddSeconds(-1);
                    break;
                  }
                }
              }
            }
          }

          if (opx != Operation.SCONTRINISYNC && opx != Operation.DOCUMENTISYNC)
          {
            retry = 0;
            try
            {
              // writeOK turns false on any per-row error, on an empty result list, or on an
              // unsuccessful reply without an error object; any of these skips the checkpoint for
              // this page.
              bool writeOK = true;

              var client = new RestClient(
                new RestClientOptions(setup.write_path)
                {
                  Authenticator = new HttpBasicAuthenticator(setup.write_user, setup.write_pwd)
                }
              );

              var request = new RestRequest(controller + "/postfromsync", Method.Post);
              request.Method = Method.Post;
              request.AddJsonBody(jsn);

              RestResponse rsa = await client.ExecuteAsync(request);
           
              if( rsa == null)
                throw new Exception("Error : No Response " + setup.write_path+ $"/{controller}/postfromsync");


              Response<FacileJson<TableSync>?> response = rsa.GetResponse<FacileJson<TableSync>?>();

              if ( response == null)
                throw new Exception("Error : No Resp " + setup.write_path+ $"/{controller}/postfromsync");
    
              if (response.IsSuccessful)
              {
								writeRetry = 0;
                if (response.json != null && response.json.Data != null && response.json.RecordsTotal > 0)
                {
                  bool recon = false;
                  foreach( var tbs in response.json.Data)
                  {
                    if (tbs.ex != null)
                    {
                      ope_cur.ope_data_err++;

                      dsy.ope_data_err++;

                      if (mon != null)
                        mon.mon_write_err++;

                      writeOK = false;
                      string xx;
                      if (!String.IsNullOrWhiteSpace(tbs.ex.message))
                        xx = $"{tbs.ex.error} : {tbs.ex.message}";
                      else
                        xx = $"{tbs.ex.error}";
                      WriteLog(setup, xx);
                      
                      // recon is set only for the error type and code pairs tested here; it pauses
                      // the loop for ten minutes after this page.
                      if ((Int16)tbs.ex.type == 0 && tbs.ex.error == -103)
                        recon = true;
                      if (tbs.ex.type == ExceptionsType.ODBC_EXCEPTION && Math.Abs(tbs.ex.error) == 17084)
                        recon = true;
                      if (tbs.ex.type == ExceptionsType.ODBC_EXCEPTION && Math.Abs(tbs.ex.error) == 17042)
                        recon = true;
                      if (tbs.ex.type == ExceptionsType.ODBC_EXCEPTION && Math.Abs(tbs.ex.error) == 17057) // CONNESSIONE CHIUSA IN MODO ANOMALO
                        recon = true;
                      if (tbs.ex.type == ExceptionsType.ODBC_EXCEPTION && Math.Abs(tbs.ex.error) == 17086) // ERRORE DI RETE SUL DATABASE SERVER
                        recon = true;
                    }
                    else
                    {
                      ope_cur.ope_write_rec++;

                      dsy.ope_write_rec++;

                      if (mon != null)
                        mon.mon_write_rec++;
                    }
                  }

                  if (recon)
                  {
                    Thread.Sleep(600000);
                  }

                  // The offset advances by numrec even when some rows returned errors, so those
                  // rows are not read again during this run.
                  offset += numrec; 
                  // Every 50 pages a progress line is logged when verbose is set; runIndex is
                  // reset only in that case.
                  if (++runIndex >= 50)
                  {
                    if (setup.verbose != 0)
                    {
                      runIndex = 0;
                      WriteLog(setup, $"SyncTable {controller} -  Read {ope_cur.ope_read_rec} - Write {ope_cur.ope_write_rec}");
                    }
                  }					
                }
                else
                  writeOK = false;
              }
              else if (response.error != null)
              {
                throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.write_path}/{controller}/postfromsync");
              }
              else
                writeOK = false;

              // A checkpoint is written only when every row of this page was accepted and a
              // last_update time was found. It stores lastUpdate as the start time. F_SCONTRINI
              // and F_FATTURE also need the stored record ope to be error-free with equal read and
              // write counts.
              if (writeOK && lastUpdate != null)
              {
                if (table == TableId.F_SCONTRINI || table == TableId.F_FATTURE)
                {
                  bool ok = true;
                  if (ope.ope_read_api_com_err > 0) ok = false;
                  if (ope.ope_write_api_com_err > 0) ok = false;
                  if (ope.ope_data_err > 0) ok = false;
                  if (ok && ope.ope_read_rec == ope.ope_write_rec)
                    await WriteOperation(setup, ope_cur, table, lastUpdate);
                }
                else
                  await WriteOperation(setup, ope_cur, table, lastUpdate);
              }

            }
            catch (Exception ex)
            {
              // A failed POST leaves offset unchanged, so the next pass reads and posts the same
              // page again.
              writeRetry++;
              ope_cur.ope_write_api_com_err++;
              
              dsy.ope_write_api_com_err++;

              if (mon != null)
                mon.mon_http_write_err++;

					    if (FacileServiceManager.GetExitStatus())
						    break;

              WriteLog(setup, $"SyncTable {controller} - POST : " + ex.Message);

					    // As with GET, the fifth consecutive failure restarts FacileWebApiService
					    // and retries without waiting; writeRetry is reset only by a successful
					    // POST reply.
					    if (writeRetry == 5)
					    {
                WriteLog(setup, $"SyncTable {controller} - postfromsync : {writeRetry} retries failed, restarting FacileWebApiService");
                try
                {
                  DataSync.RestartService("FacileWebApiService", 100000);
                }
                catch (Exception rex)
                {
                  WriteLog(setup, $"SyncTable {controller} - restart FacileWebApiService : {rex.Message}");
                }
							  continue;
					    }
					    else
							  Thread.Sleep(60000);
            }
          }
          jsn = null;
        }
      }

      // An exit request returns false without storing the run.
      if (FacileServiceManager.GetExitStatus())
        return false;

      // Other tables store the run here with this run's start time, and WriteOperation applies the
      // fails_limit test to ope_cur's counts. F_SCONTRINI and F_FATTURE are stored only inside the
      // loop.
      if (table != TableId.F_SCONTRINI && table != TableId.F_FATTURE)
        await WriteOperation(setup, ope_cur, table, ope_cur.ope_last_start_run);

      return true;
    }

    /// <summary>
    /// Posts to variacodici/applica on the write side with no body. It returns false only when exit
    /// is requested, either before the call or when the call fails; any other failure is logged and
    /// the method still returns true.
    /// </summary>
    public async Task<bool> VariaCodici(Setup setup)
    {
      var ope_cur = new OperationDb();
      ope_cur.ope_last_start_run = DateTime.Now;

      if (setup.verbose != 0)
        WriteLog(setup,"Starting Variazione Codici");

      if (FacileServiceManager.GetExitStatus())
        return false;

      try
      {
        var client = new RestClient(
          new RestClientOptions(setup.write_path)
          {
            Authenticator = new HttpBasicAuthenticator(setup.write_user, setup.write_pwd)
          }
        );

        var request = new RestRequest("variacodici/applica", Method.Post);
        request.Method = Method.Post;

        RestResponse rsa = await client.ExecuteAsync(request);
     
        if( rsa == null)
          throw new Exception("Error : No Response " + setup.write_path+ $"/variacodici/applica");


        Response<FacileJson<int>?> response = rsa.GetResponse<FacileJson<int>?>();

        if ( response == null)
          throw new Exception("Error : No Resp " + setup.write_path+ $"/variacodici/applica");
    
        if (response.IsSuccessful)
        {
          if (response.json != null && response.json.Data != null && response.json.RecordsTotal > 0)
          {
            // The first returned value is read and discarded.
            _ = response.json.Data[0];
          }
        }
        else if (response.error != null)
        {
          throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.write_path}/variacodici/applica");
        }
      }
      catch (Exception ex)
      {
        if (FacileServiceManager.GetExitStatus())
          return false;

        WriteLog(setup, "Varia Codici - PUT : " + ex.Message);
      }
      return true;
    }
  }
}
