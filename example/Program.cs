/*
 * Runs the example host on a command file, or on standard input when none is given.
 * Usage: dotnet run --project example -- [--rwf] [--stats] [file]
 */
using System;
using System.IO;
using System.Linq;

namespace MatchStatsExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host(args.Contains("--rwf"), args.Contains("--stats"), Console.Out);
            var file = args.FirstOrDefault(a => !a.StartsWith("--"));
            var input = file != null ? new StreamReader(file) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                host.Run(line);
            }
        }
    }
}
