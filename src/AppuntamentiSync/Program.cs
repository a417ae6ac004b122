/*
 * Console entry point that prints the configured database and web service settings, then runs one
 * synchronization pass through SynchronizationClass.
 */
using AppuntamentiSync.Properties;

using System;

namespace AppuntamentiSync
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                SynchronizationNS.SynchronizationClass swC = new SynchronizationNS.SynchronizationClass();
                Console.WriteLine("Sincronizzazione calendario in corso");
                Console.WriteLine("DB: " + Settings.Default.StringaDB);

                Console.WriteLine("WebServices : ");
                Console.WriteLine("\t - " + Settings.Default.AppuntamentiSync_smartermail_svcuseradmin_svcUserAdmin);
                Console.WriteLine("\t - " + Settings.Default.AppuntamentiSync_smartermail_svcoutlookaddin_svcOutlookAddin);

                // Any exception thrown here skips the optional pause below and goes to the catch
                // block.
                swC.AggiornaCalendarioDaSM_ALL();

                if (Settings.Default.WaitForAction)
                {
                    Console.ReadKey();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("There was an exception: " + e.ToString());
                // A nonzero exit code marks failure to the calling process; the error path waits
                // for a key whether or not WaitForAction is set.
                Environment.ExitCode = 1;
                Console.ReadKey();

            }
        }
    }
}
