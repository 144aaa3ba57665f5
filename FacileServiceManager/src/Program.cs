using System.ServiceProcess;

namespace FacileServiceManager
{
    static class Program
    {
        /// <summary>
        /// Punto di ingresso principale dell'applicazione.
        /// </summary>
        static void Main()
        {
            // Blocks until the service control manager stops the service; run directly from a
            // console it does not host the service.
            ServiceBase.Run(new FacileServiceManager());
        }
    }
}
