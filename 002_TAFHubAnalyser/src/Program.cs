/*
 * Reads a JSON config path from the first argument, opens a hub from it and prints a summary of
 * its sources and data groups. The exit code is 0 on success, 1 when the argument is missing or
 * names no existing file, and 2 when anything throws while opening or reporting, after printing
 * the exception message.
 */
using System;
using System.IO;
using GarroRio.TAF;

namespace TAFHubAnalyser {
    class Program {
        static int Main(string[] args) {
            Console.WriteLine("TAFHubAnalyser 1.0.4 (c) 2022 GarroRio Pty Ltd");
            if (args.Length == 0) {
                Console.WriteLine("No path to JSON config file found");
                return 1;
            }
            if (!File.Exists(args[0])) {
                Console.WriteLine("File: '" + args[0] + "' does not exist");
                return 1;
            }
            try {
                TAFHub theTAFHub = new TAFHub(args[0]);
                theTAFHub.Open();
                string filtered;
                Console.WriteLine("Sources:");
                foreach (Source theSource in theTAFHub.Config.Sources) {
                    // A null filter and an empty filter both print No.
                    if (theSource.Filter != null && theSource.Filter.Length > 0) {
                        filtered = "Yes";
                    }
                    else {
                        filtered = "No";
                    }
                    Console.WriteLine(string.Format("  {0} Rows:{1} Filter:{2}", theSource.Name, theSource.Count, filtered));
                }
                Console.WriteLine("DataGroups:");
                foreach (DataGroup theDataGroup in theTAFHub.Config.Datagroups) {
                    // Each group object is closed right after its line prints; the printed values
                    // come from the config entry, not from this object.
                    TAFDataGroup tDG = new TAFDataGroup(theTAFHub, theDataGroup.Name);
                    // Coverage is an integer percentage: 100L widens to long before multiplying,
                    // so Estimate 250 and Max 1000 give 25000 / 1000 = 25.
                    Console.WriteLine(string.Format("  {0}[{1}] Max:{2} Limit:{3} Est:{4} Coverage:{5}%", theDataGroup.Name, theDataGroup.Plan, theDataGroup.Max, theDataGroup.Limit, theDataGroup.Estimate, 100L * theDataGroup.Estimate / theDataGroup.Max));
                    tDG.Close();
                }
                theTAFHub.Close();
                return 0;
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return 2;
            }
        }
    }
}
