namespace DorlaLio
{
    using System.ServiceProcess;
    using Microsoft.Win32;

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new RALTAVIOTapiService());
        }
    }
}
