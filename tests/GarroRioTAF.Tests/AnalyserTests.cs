/*
 * Runs the analyser's Main in this process by reflection, with its console output captured, and
 * checks the summary it prints for the sample config and its exit codes. A missing argument or a
 * missing file returns 1, and an invalid plan returns 2.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace GarroRio.TAF.Tests
{
    public class AnalyserTests : Setup
    {
        /// <summary>
        /// Main is found as a non-public static method and invoked with the whole args array as its
        /// single parameter. The exit code is set inside the captured action, so it survives the
        /// output redirection.
        /// </summary>
        private static int Run(string[] args, out string output)
        {
            MethodInfo main = Assembly.Load("TAFHubAnalyser").GetType("TAFHubAnalyser.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            int code = 0;
            output = Setup.Capture(() => code = (int)main.Invoke(null, new object[] { args }));
            return code;
        }

        [Fact]
        public void AnalysesTheSamples()
        {
            Assert.Equal(0, Run(new[] { Setup.Hub }, out string output));
            // The trailing empty entry is there because the output ends with a newline. The
            // Coverage values equal Est over Max with the fraction dropped: 4/9 gives 44% and 5/27
            // gives 18%.
            Assert.Equal(new[]
            {
                "TAFHubAnalyser 1.0.4 (c) 2022 GarroRio Pty Ltd",
                "Sources:",
                "  .Users Rows:3 Filter:No",
                "  .Accounts Rows:3 Filter:Yes",
                "  Web.Browsers Rows:3 Filter:No",
                "  Web.Legacy Rows:3 Filter:No",
                "DataGroups:",
                "  Logins[EVERY 2] Max:9 Limit:0 Est:4 Coverage:44%",
                "  Payments[PSEUDO 2] Max:9 Limit:30% Est:3 Coverage:33%",
                "  Smoke[RANDOM UNIQUE] Max:27 Limit:5 Est:5 Coverage:18%",
                "",
            }, output.Split(Environment.NewLine));
        }

        [Fact]
        public void RefusesAMissingConfigAndAnInvalidPlan()
        {
            Assert.Equal(1, Run(new string[0], out string output));
            Assert.Contains("No path to JSON config file found", output);
            Assert.Equal(1, Run(new[] { "samples/none.json" }, out output));
            Assert.Contains("File: 'samples/none.json' does not exist", output);

            string config = Path.Combine(Setup.Temp, "plan.json");
            // The source is valid and only the Plan is unknown, so the exit code 2 and its message
            // can only come from the data group step.
            File.WriteAllText(config, "{ \"Sources\": [ { \"Name\": \"Users\", \"Type\": \"csv\", \"Path\": \"samples/users.csv\" } ], "
                + "\"Datagroups\": [ { \"Name\": \"G\", \"Groupsources\": [ { \"Name\": \"Users\" } ], \"Plan\": \"SOMETIMES\" } ] }");
            Assert.Equal(2, Run(new[] { config }, out output));
            Assert.Contains("TAFDataGroup: Invalid Plan: SOMETIMES", output);
        }
    }
}
