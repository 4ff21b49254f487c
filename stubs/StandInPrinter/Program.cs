// Plain stand-in for a printer (a device is not rebuilt), used to run CyvoNex here: the command line.
using System;
using System.IO;
using System.Threading;

namespace StandInPrinter
{
    public static class Program
    {
        /// <summary>
        /// StandInPrinter.exe address port pagesFolder [address port pagesFolder ...]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 3 != 0)
            {
                Console.WriteLine("usage: StandInPrinter.exe <address> <port> <pagesFolder> [<address> <port> <pagesFolder> ...]");
                return 1;
            }
            for (int i = 0; i < args.Length; i += 3)
            {
                string folder = args[i + 2];
                if (!Directory.Exists(folder))
                {
                    folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                }
                Printer printer = new Printer(args[i], Int32.Parse(args[i + 1]), folder);
                printer.Start();
                Console.WriteLine("serving {0} at {1}:{2}", folder, args[i], args[i + 1]);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
