/*
 * Connects a CiuProxy to a CIU service and initializes it, printing the status it reports. It then
 * registers the client id "example", prints each port the service reports for that id, and prints
 * the results of one up-conversion and one down-conversion on path A at 28 GHz.
 */
using System;
using System.Collections;
using Keysight.LORROVIK.mmWave.ClientProxy;

namespace Keysight.LORROVIK.CiuClient
{
    class Program
    {
        /// <summary>
        /// Opens a CiuProxy on the host and port of the arguments (localhost 5701 by default) and runs a few calls through it
        /// </summary>
        static void Main(string[] args)
        {
            using (CiuProxy proxy = new CiuProxy())
            {
                // int.Parse throws if the second argument is not a number.
                proxy.Open(args.Length > 0 ? args[0] : "localhost", args.Length > 1 ? int.Parse(args[1]) : 5701);
                proxy.Initialize();
                Console.WriteLine($"Status: {proxy.Status}, {proxy.InformationalMessage}");
                // This must come before GetPortConfiguration, because the service refuses an id
                // that is not registered, as the tests show.
                proxy.RegisterClient("example", 1);
                foreach (Hashtable port in proxy.GetPortConfiguration("example"))
                {
                    Console.WriteLine($"Port {port["Name"]}: {port["MinFreq"]} to {port["MaxFreq"]} Hz, at most {port["AmplitudeMax"]} dBm");
                }
                Print("Up", proxy.ConfigureUpConversion("example", "A", 28e9, -10, 0));
                Print("Down", proxy.ConfigureDownConversion("example", "A", 28e9, -10, 8, false));
            }
        }

        static void Print(string direction, IFrequencyConversionInfo info)
        {
            Console.WriteLine($"{direction}-conversion on A at 28 GHz: IF {info.IfFrequency} Hz, LO {info.LoFrequency} Hz, level {info.Level} dBm, spectrum inverted: {info.SpectrumInverted}");
        }
    }
}
