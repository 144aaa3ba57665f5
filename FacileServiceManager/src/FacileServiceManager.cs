using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;
using FacileServiceManager.Sincro;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileServiceManager
{
    /// <summary>
    /// The FacileServiceManager service: on start it reads its list of Setup from cfg\setup.json
    /// beside the program and runs each setup's operation on its own schedule (start_delay and
    /// restart_delay in seconds); on stop it tells the runs to end.
    /// </summary>
    public class FacileServiceManager : ServiceBase
    {
        private static volatile bool _exit;
        private static readonly List<MonitorDb> _monitor = new List<MonitorDb>();
        private CancellationTokenSource _stop;
        private readonly List<Task> _runs = new List<Task>();

        public FacileServiceManager()
        {
            ServiceName = "FacileServiceManager";
        }

        /// <summary>
        /// True once the service is stopping.
        /// </summary>
        public static bool GetExitStatus()
        {
            return _exit;
        }

        /// <summary>
        /// One monitor entry per client, store, till and operation of the setups, made on start;
        /// SyncTabella counts a run in it and the run then posts it to monitor/postfromsync.
        /// </summary>
        public static List<MonitorDb> GetMonitorList()
        {
            return _monitor;
        }

        protected override void OnStart(string[] args)
        {
            _exit = false;
            _stop = new CancellationTokenSource();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cfg", "setup.json");
            var setups = JsonSerializer.Deserialize<List<Setup>>(File.ReadAllText(file)) ?? new List<Setup>();

            const string template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Operation}: {Message:lj}{NewLine}{Exception}";
            var log = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.WithProperty("Operation", "FacileServiceManager")
                .WriteTo.Console(outputTemplate: template);
            foreach (var path in setups.Select(s => s.log_path).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
                log = log.WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path, "FacileServiceManager-.log"),
                                       rollingInterval: RollingInterval.Day, outputTemplate: template);
            Log.Logger = log.CreateLogger();

            foreach (var setup in setups)
            {
                if (!Enum.TryParse(setup.operation, true, out Operation opx) || !Enum.IsDefined(typeof(Operation), opx))
                {
                    Log.Warning("Setup {Operation}: operazione sconosciuta, non eseguita", setup.operation);
                    continue;
                }
                MonitorDb mon = _monitor.LastOrDefault(m => m.mon_cli == setup.cliente && m.mon_cod_pv == setup.store && m.mon_cassa == setup.cassa && m.mon_operation == (int)opx);
                if (mon == null)
                {
                    mon = new MonitorDb
                    {
                        mon_cli = setup.cliente,
                        mon_cod_pv = setup.store,
                        mon_cassa = setup.cassa,
                        mon_operation = (int)opx,
                        mon_desc = opx.ToString(),
                        mon_des_pv = setup.store_desc
                    };
                    _monitor.Add(mon);
                }
                _runs.Add(Task.Run(() => Run(setup, opx, mon)));
            }
            Log.Information("FacileServiceManager avviato: {Count} operazioni", _runs.Count);
        }

        protected override void OnStop()
        {
            _exit = true;
            _stop?.Cancel();
            try
            {
                Task.WaitAll(_runs.ToArray(), TimeSpan.FromSeconds(30));
            }
            catch (AggregateException)
            {
            }
            Log.Information("FacileServiceManager fermato");
            Log.CloseAndFlush();
        }

        /// <summary>
        /// Waits for the given time; false when the service stopped meanwhile.
        /// </summary>
        private async Task<bool> Pause(TimeSpan time)
        {
            try
            {
                if (time > TimeSpan.Zero)
                    await Task.Delay(time, _stop.Token);
            }
            catch (TaskCanceledException)
            {
            }
            return !_exit;
        }

        /// <summary>
        /// Runs one setup: start_delay seconds after the start, not before start_date_time when one
        /// is set, then again restart_delay seconds after each run ends (0: one run only). A run
        /// that throws is logged and does not end the schedule.
        /// </summary>
        private async Task Run(Setup setup, Operation opx, MonitorDb mon)
        {
            if (!await Pause(TimeSpan.FromSeconds(setup.start_delay)))
                return;
            if (setup.start_date_time != null && !await Pause((DateTime)setup.start_date_time - DateTime.Now))
                return;
            while (!_exit)
            {
                try
                {
                    await RunOnce(setup, opx, mon);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "{Operation} ({Store}/{Cassa}): esecuzione fallita", opx, setup.store, setup.cassa);
                }
                if (setup.restart_delay <= 0 || !await Pause(TimeSpan.FromSeconds(setup.restart_delay)))
                    break;
            }
        }

        /// <summary>
        /// One run of the setup's operation, recorded in the operation log as table F_ALL (start,
        /// then end with the run's totals) and in the monitor.
        /// </summary>
        private async Task RunOnce(Setup setup, Operation opx, MonitorDb mon)
        {
            DataSyncType type = DataSyncType.DATA_SYNC;
            if (opx == Operation.SCONTRINISYNC) type = DataSyncType.SCONTRINI_SYNC;
            if (opx == Operation.DOCUMENTISYNC) type = DataSyncType.DOCUMENTI_SYNC;

            var ds = new DataSync(type);
            ds.dsy = await ds.WriteOperation(setup, ds.dsy, TableId.F_ALL, null);

            switch (opx)
            {
                case Operation.DATASYNC:
                    foreach (var table in GetTables(setup, ds))
                    {
                        if (_exit)
                            break;
                        await ds.SyncTabella(setup, table, opx);
                    }
                    break;
                case Operation.SCONTRINISYNC:
                    await ds.SyncTabella(setup, TableId.F_SCONTRINI, opx);
                    break;
                case Operation.DOCUMENTISYNC:
                    await ds.SyncTabella(setup, TableId.F_FATTURE, opx);
                    break;
            }

            if (setup.varia_codici && !_exit)
                await ds.VariaCodici(setup);

            if (_exit)
                return;

            await ds.WriteOperation(setup, ds.dsy, TableId.F_ALL, ds.dsy.ope_last_start_run);
            await PostMonitor(setup, ds, mon);
            if (setup.verbose != 0)
                ds.WriteLog(setup, $"{opx} - Read {ds.dsy.ope_read_rec} - Write {ds.dsy.ope_write_rec} - Data err {ds.dsy.ope_data_err} - Read err {ds.dsy.ope_read_api_com_err} - Write err {ds.dsy.ope_write_api_com_err}");
        }

        /// <summary>
        /// Tables of a DATASYNC run: those the setup lists by TableId name, in its order, or with
        /// no list every table but receipts and documents (their own operations), in TableId order.
        /// </summary>
        private static List<TableId> GetTables(Setup setup, DataSync ds)
        {
            var tables = new List<TableId>();
            if (setup.tables == null || setup.tables.Count == 0)
            {
                foreach (TableId table in Enum.GetValues(typeof(TableId)))
                    if (table != TableId.F_ALL && table != TableId.F_SCONTRINI && table != TableId.F_FATTURE)
                        tables.Add(table);
                return tables;
            }
            foreach (var name in setup.tables)
            {
                if (Enum.TryParse(name, true, out TableId table) && Enum.IsDefined(typeof(TableId), table))
                    tables.Add(table);
                else
                    ds.WriteLog(setup, $"SyncTable : Tabella non valida {name}");
            }
            return tables;
        }

        /// <summary>
        /// Sends the run's monitor entry to log_write_path monitor/postfromsync; failures are
        /// logged.
        /// </summary>
        private static async Task PostMonitor(Setup setup, DataSync ds, MonitorDb mon)
        {
            try
            {
                mon.mon_last_checkpoint = DateTime.Now;
                var jsn = new FacileJson<MonitorDb>();
                jsn.Data = new List<MonitorDb>();
                jsn.Data.Add(mon);
                jsn.RecordsTotal++;

                var client = new RestClient(
                  new RestClientOptions(setup.log_write_path)
                  {
                      Authenticator = new HttpBasicAuthenticator(setup.log_write_user, setup.log_write_pwd)
                  }
                );
                var request = new RestRequest("monitor/postfromsync", Method.Post);
                request.AddJsonBody(jsn);

                RestResponse rsa = await client.ExecuteAsync(request);
                Response<FacileJson<TableSync>> response = rsa.GetResponse<FacileJson<TableSync>>();

                if (!response.IsSuccessful && response.error != null)
                    throw new Exception($"Error : {response.error.status_code} - {response.error.Message} {setup.log_write_path}/monitor/postfromsync");
                if (response.json?.Data != null)
                    foreach (var tbs in response.json.Data)
                        if (tbs.ex != null)
                            ds.WriteLog(setup, $"Monitor - POST : {tbs.ex.error} : {tbs.ex.message}");
            }
            catch (Exception ex)
            {
                ds.WriteLog(setup, "Monitor - POST : " + ex.Message);
            }
        }
    }
}
