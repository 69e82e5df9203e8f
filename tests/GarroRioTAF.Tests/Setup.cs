using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

// The caches are fixed file names under TEMP, so the tests do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarroRio.TAF.Tests
{
    /// <summary>
    /// The base of every test class: each test runs at the repository root, where the sample paths
    /// start, with a TEMP folder of its own for the caches.
    /// </summary>
    public abstract class Setup
    {
        public static readonly string Temp = Path.Combine(Path.GetTempPath(), "GarroRioTAF.Tests");
        public static readonly string Hub = "samples/hub.json";

        static Setup()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TAFHub.slnx")))
            {
                root = Path.GetDirectoryName(root);
            }
            Directory.SetCurrentDirectory(root);
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("TEMP", Temp);
        }

        public static TAFHub OpenHub()
        {
            TAFHub hub = new TAFHub(Hub);
            hub.Open();
            return hub;
        }

        /// <summary>
        /// Walks the group with Next() until null and returns one column of each row.
        /// </summary>
        public static List<string> Column(TAFDataGroup group, string column)
        {
            List<string> values = new List<string>();
            DataTable row;
            while ((row = group.Next()) != null)
            {
                values.Add((string)row.Rows[0][column]);
            }
            return values;
        }

        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
