using System;
using System.Data;
using GarroRio.TAF;

namespace TAFHubExample {
    class Program {
        /// <summary>
        /// Walks one data group of a config: each row is printed, exported to &lt;group&gt;.csv and
        /// reported as passed in &lt;group&gt;-report.txt, both in the current folder.
        /// </summary>
        static int Main(string[] args) {
            if (args.Length < 2) {
                Console.WriteLine("Usage: TAFHubExample <config.json> <datagroup>");
                return 1;
            }
            TAFHub hub = new TAFHub(args[0]);
            hub.Open();
            hub.SetReport(args[1] + "-report.txt");
            TAFDataGroup group = new TAFDataGroup(hub, args[1]);
            group.Export(args[1] + ".csv");
            DataTable row;
            while ((row = group.Next()) != null) {
                hub.PrintDataTable(row, group.IsFirst());
                hub.Report(true);
            }
            group.Close();
            hub.Close();
            return 0;
        }
    }
}
