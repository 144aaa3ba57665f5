using System.ServiceProcess;

namespace FacileWebApiService
{
    static class Program
    {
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
