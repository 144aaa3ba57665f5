using System.ServiceProcess;

namespace FacileWebApiService
{
    static class Program
    {
        /// <summary>
        /// Company settings as last read (DbUtils.GetImpoOptions).
        /// </summary>
        public static Models.DitteDb facile_db_impo;

        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        static void Main()
        {
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(new WebApiService());
        }
    }
}
