/*
 * Runs the gateway as a console test: traces go to the console, and optional arguments override
 * the configuration. PaymentEngine.TestListen then serves a new Gateway with the listen argument.
 */
using System.Diagnostics;

using ACL.Sys;

using ConsoleTraceListener = System.Diagnostics.ConsoleTraceListener;

namespace GarreMex.Payment.Sofort
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var appArgs = new AppArguments(args);
            string Kundennummer = appArgs["Kundennummer"];
            if (Kundennummer != null)
            {
                // Only when Kundennummer is given; the other values may be null, and Active is
                // forced true. Otherwise Config.Default loads on first use.
                Config.Default = new Config()
                {
                    Kundennummer = Kundennummer,
                    ApiKey = appArgs["ApiKey"],
                    ProjektId = appArgs["ProjektId"],
                    ApiUrl = appArgs["ApiUrl"],
                    Active = true,
                };
            }
            PaymentEngine.TestListen(appArgs["listen"], new Gateway(), null);
        }
    }
}
