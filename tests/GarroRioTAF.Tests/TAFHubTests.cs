/*
 * Tests TAFHub from config to output. It covers loading a config from JSON or from code, with name
 * checks, and opening csv, xls and xlsx sources into SQLite caches under TEMP. It also covers the
 * errors Open reports, filters, outputs that a later hub reopens, the pass/fail report and the
 * console printers. Most tests open the sample hub and close it at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace GarroRio.TAF.Tests
{
    public class TAFHubTests : Setup
    {
        [Fact]
        public void ConfigFromJsonGivesPlainNamesTheDefaultCache()
        {
            TAFHub hub = new TAFHub(Setup.Hub);
            // Names without a dot get a leading dot, both as sources and as group sources, while
            // dotted names like Web.Browsers are kept as they are.
            Assert.Equal(new[] { ".Users", ".Accounts", "Web.Browsers", "Web.Legacy" }, hub.Config.Sources.Select(s => s.Name));
            Assert.Equal(".Users", hub.Config.Datagroups[0].Groupsources[0].Name);

            string config = Path.Combine(Setup.Temp, "name.json");
            File.WriteAllText(config, "{ \"Sources\": [ { \"Name\": \"Bad-Name\", \"Type\": \"csv\", \"Path\": \"x.csv\" } ], \"Datagroups\": [] }");
            // The JSON constructor already rejects the hyphen, before Open is called, and its
            // message is prefixed with TAFHub.
            Assert.Equal("TAFHub: Invalid Source name: 'Bad-Name'", Assert.Throws<Exception>(() => new TAFHub(config)).Message);
        }

        [Fact]
        public void ConfigInCodeOpensAndGeneratesRows()
        {
            TAFHub hub = new TAFHub();
            hub.AddSource("Users", "csv", "samples/users.csv");
            // Sources and groups are added before Open. The limit 2 keeps the first two users in
            // file order, ana and bruno.
            hub.AddDataGroup("First", new List<string> { "Users" }, "EVERY 1", "2");
            hub.Open();
            Assert.Equal(new[] { "ana", "bruno" }, Setup.Column(new TAFDataGroup(hub, "First"), "User"));

            Assert.Equal("AddSource: Invalid Source name: 'Bad-Name'", Assert.Throws<Exception>(() => hub.AddSource("Bad-Name", "csv", "x.csv")).Message);
            // AddDataGroup checks each group source name too, and prefixes the message with its
            // own name.
            Assert.Equal("AddDataGroup: Invalid Source name: 'Bad-Name'", Assert.Throws<Exception>(() => hub.AddDataGroup("G", new List<string> { "Bad-Name" }, "RANDOM", "")).Message);
            hub.Close();
        }

        [Fact]
        public void OpenLoadsCsvXlsAndXlsxSourcesIntoTheirCaches()
        {
            TAFHub hub = Setup.OpenHub();
            // Accounts has 4 rows, 3 of them pass its Filter.
            Assert.Equal(new long[] { 3, 3, 3, 3 }, hub.Config.Sources.Select(s => s.Count));
            // Plain names share TAFHub.db, while the Web prefix gets its own TAFHub-Web.db. Both
            // are under the TEMP folder that Setup sets.
            Assert.True(File.Exists(Path.Combine(Setup.Temp, "TAFHub.db")));
            Assert.True(File.Exists(Path.Combine(Setup.Temp, "TAFHub-Web.db")));

            hub.AddDataGroup("Csv", new List<string> { "Users" }, "EVERY 1", "");
            hub.AddDataGroup("Xlsx", new List<string> { "Web.Browsers" }, "EVERY 1", "");
            hub.AddDataGroup("Xls", new List<string> { "Web.Legacy" }, "EVERY 1", "");
            Assert.Equal(new[] { "Rio de Janeiro, RJ", "Lisboa", "Porto" }, Setup.Column(new TAFDataGroup(hub, "Csv"), "City"));
            // Column casts each value to string, so the blank Chrome version must come back as an
            // empty string from both Excel formats.
            Assert.Equal(new[] { "120", "", "118" }, Setup.Column(new TAFDataGroup(hub, "Xlsx"), "Version"));
            Assert.Equal(new[] { "120", "", "118" }, Setup.Column(new TAFDataGroup(hub, "Xls"), "Version"));

            Assert.Equal("Open: This TAFHub is already open", Assert.Throws<Exception>(() => hub.Open()).Message);
            hub.Close();
        }

        /// <summary>
        /// Builds a one-source hub and returns the message Open throws. Close runs in finally, also
        /// after the failed Open.
        /// </summary>
        private static string OpenError(string type, string path)
        {
            TAFHub hub = new TAFHub();
            hub.AddSource("Bad", type, path);
            try
            {
                return Assert.Throws<Exception>(() => hub.Open()).Message;
            }
            finally
            {
                hub.Close();
            }
        }

        [Fact]
        public void OpenReportsItsMistakes()
        {
            // The sheet name follows a semicolon in the path, as the next case shows.
            Assert.Equal("XLS and XLSX file spec must include sheet name", OpenError("xlsx", "samples/browsers.xlsx"));
            Assert.Equal("Sheet: 'Nope' not found", OpenError("xls", "samples/browsers.xls;Nope"));
            // The path is a valid CSV, so only the unknown type can cause this error.
            Assert.Equal("OpenSources: Unknown source type 'txt'", OpenError("txt", "samples/users.csv"));
            // Clearing TEMP makes cache creation fail. It is restored in finally because Setup
            // sets it only once, in its static constructor, and later tests need it.
            Environment.SetEnvironmentVariable("TEMP", null);
            try
            {
                Assert.Equal("CreateSqliteDb: Need environment variable TEMP", OpenError("csv", "samples/users.csv"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TEMP", Setup.Temp);
            }
        }

        [Fact]
        public void TwoHubsOneAfterTheOtherBothLoad()
        {
            // The second hub reopens the same cache files the first one closed, and must still
            // produce the four Logins rows.
            for (int i = 0; i < 2; i++)
            {
                TAFHub hub = Setup.OpenHub();
                Assert.Equal(4, Setup.Column(new TAFDataGroup(hub, "Logins"), "User").Count);
                hub.Close();
            }
        }

        [Fact]
        public void FilterChangesTheCountAndTheRows()
        {
            TAFHub hub = Setup.OpenHub();
            hub.AddDataGroup("All", new List<string> { "Accounts" }, "EVERY 1", "");
            // The added SQL replaces the source's filter and Count is recomputed at once: one
            // Accounts row is Closed.
            hub.AddFilter("Accounts", "SELECT * FROM Accounts WHERE Status = 'Closed'");
            Assert.Equal(1, hub.Config.Sources[1].Count);
            Assert.Equal(new[] { "1002" }, Setup.Column(new TAFDataGroup(hub, "All"), "Account"));

            // Clearing drops the JSON config's own filter too, so the count rises from the 3
            // filtered rows to all 4.
            hub.ClearFilter("Accounts");
            Assert.Equal(4, hub.Config.Sources[1].Count);
            Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, Setup.Column(new TAFDataGroup(hub, "All"), "Account"));
            hub.Close();
        }

        [Fact]
        public void OutputIsStoredAndReOpenedByTheNextHub()
        {
            TAFHub hub = new TAFHub();
            // SetOutput adds a row each time, so the repeated login key keeps both values in
            // insertion order.
            hub.SetOutput("Out.Results", "login", "ok");
            hub.SetOutput("Out.Results", "login", "retry");
            hub.SetOutput("Out.Results", "logout", "ok");
            DataTable values = hub.GetOutput("Out.Results", "login");
            Assert.Equal(new[] { "ok", "retry" }, values.Rows.Cast<DataRow>().Select(r => (string)r["Value"]));
            hub.SetOutput("Results", "login", "ok");
            Assert.Equal("ok", hub.GetOutput("Results", "login").Rows[0]["Value"]);
            hub.Close();

            // The new hub is never opened: ReOpen alone exposes the Out cache written before the
            // first hub closed. It becomes the source Out.Results with its three stored rows, and
            // a second ReOpen of the same cache is refused.
            TAFHub next = new TAFHub();
            next.ReOpen("Out");
            Assert.Equal(3, next.Config.Sources.Single(s => s.Name == "Out.Results").Count);
            next.AddDataGroup("Results", new List<string> { "Out.Results" }, "EVERY 1", "");
            Assert.Equal(new[] { "login", "login", "logout" }, Setup.Column(new TAFDataGroup(next, "Results"), "Key"));
            Assert.Equal("ReOpen: Cache in use 'Out'", Assert.Throws<Exception>(() => next.ReOpen("Out")).Message);
            next.Close();
        }

        [Fact]
        public void ReportWritesEachRowWithItsVerdict()
        {
            TAFHub hub = Setup.OpenHub();
            string report = Path.Combine(Setup.Temp, "report.txt");
            hub.SetReport(report);
            TAFDataGroup group = new TAFDataGroup(hub, "Logins");
            // Report writes the row last returned by Next, as its CSV fields followed by PASS or
            // FAIL.
            group.Next();
            hub.Report(true);
            group.Next();
            hub.Report(false);
            hub.Close();
            Assert.Equal(new[] { "ana,\"Rio de Janeiro, RJ\",Firefox,120,PASS", "carla,Porto,Firefox,120,FAIL" }, File.ReadAllLines(report));
        }

        [Fact]
        public void ConsoleHelpersPrintTheVersionAndTheRows()
        {
            TAFHub hub = Setup.OpenHub();
            TAFDataGroup group = new TAFDataGroup(hub, "Logins");
            string output = Setup.Capture(() =>
            {
                // PrintDataTable prints the header and its underline by default, while false
                // prints only the values. A null table prints a message instead of throwing.
                hub.PrintSqliteVersion();
                hub.PrintDataTable(group.Next());
                hub.PrintDataTable(group.Next(), false);
                hub.PrintDataTable(null);
            });
            hub.Close();
            string[] lines = output.Split(Environment.NewLine);
            Assert.Equal(new[] { "SQLite Version", "==============" }, lines.Take(2));
            // Only the version format is checked, since the exact number depends on the SQLite
            // library loaded.
            Assert.Matches(@"^3\.\d+\.\d+$", lines[2]);
            Assert.Equal(new[]
            {
                "|User|City|Browser|Version|",
                "===========================",
                "|ana|Rio de Janeiro, RJ|Firefox|120|",
                "|carla|Porto|Firefox|120|",
                "DataTable is null",
            }, lines.Skip(3));
        }
    }
}
