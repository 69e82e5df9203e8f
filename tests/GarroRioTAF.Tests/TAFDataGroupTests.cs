/*
 * Walks data groups of the sample hub, and groups added in code, through TAFDataGroup.Next until
 * it returns null. It checks the order each plan produces, the first and last flags, the CSV
 * export and how limits round. Each test opens its own hub and closes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Xunit;

namespace GarroRio.TAF.Tests
{
    public class TAFDataGroupTests : Setup
    {
        /// <summary>
        /// Each row from Next is a one-row DataTable, so a combination is keyed by User and Browser
        /// from row 0.
        /// </summary>
        private static string Combination(DataTable row)
        {
            return row.Rows[0]["User"] + "/" + row.Rows[0]["Browser"];
        }

        [Fact]
        public void EveryWalksInOrderAndExportsTheRows()
        {
            TAFHub hub = Setup.OpenHub();
            TAFDataGroup group = new TAFDataGroup(hub, "Logins");
            string csv = Path.Combine(Setup.Temp, "Logins.csv");
            group.Export(csv);
            List<string> rows = new List<string>();
            DataTable row;
            while ((row = group.Next()) != null)
            {
                // rows.Count is taken before the row is added, so IsFirst must hold only on the
                // first row and IsLast only on the fourth.
                Assert.Equal(rows.Count == 0, group.IsFirst());
                Assert.Equal(rows.Count == 3, group.IsLast());
                rows.Add(Combination(row));
            }
            // The first group source changes fastest: combinations 0, 2, 4 and 6 of 3 x 3.
            Assert.Equal(new[] { "ana/Firefox", "carla/Firefox", "bruno/Chrome", "ana/Edge" }, rows);
            hub.Close();
            // The comma in the City value is quoted and the missing Chrome version is written as
            // an empty field.
            Assert.Equal(new[]
            {
                "User,City,Browser,Version",
                "ana,\"Rio de Janeiro, RJ\",Firefox,120",
                "carla,Porto,Firefox,120",
                "bruno,Lisboa,Chrome,",
                "ana,\"Rio de Janeiro, RJ\",Edge,118",
            }, File.ReadAllLines(csv));
        }

        [Fact]
        public void PseudoTakesEachRowFromItsOwnBlock()
        {
            string[] users = { "ana", "bruno", "carla" };
            string[] accounts = { "1001", "1003", "1004" };
            TAFHub hub = Setup.OpenHub();
            TAFDataGroup group = new TAFDataGroup(hub, "Payments");
            int block = 0;
            DataTable row;
            while ((row = group.Next()) != null)
            {
                // Numbers the combination with the user changing fastest, so n / 2 is its block of
                // two. For example, bruno with 1003 is 1 + 3 * 1 = 4, which is block 2; the k-th
                // row must come from block k.
                int n = Array.IndexOf(users, (string)row.Rows[0]["User"]) + 3 * Array.IndexOf(accounts, (string)row.Rows[0]["Account"]);
                Assert.Equal(block++, n / 2);
            }
            // Nine combinations with a 30% limit give 2.7, which is taken as 3 rows.
            Assert.Equal(3, block);
            hub.Close();
        }

        [Fact]
        public void RandomDrawsTheLastCombinationToo()
        {
            TAFHub hub = Setup.OpenHub();
            // With only three users, 300 draws leave carla out only by a vanishingly small chance,
            // so her absence would mean the highest index is never drawn.
            hub.AddDataGroup("Draws", new List<string> { "Users" }, "RANDOM", "300");
            List<string> users = Setup.Column(new TAFDataGroup(hub, "Draws"), "User");
            Assert.Equal(300, users.Count);
            Assert.Contains("carla", users);
            hub.Close();
        }

        [Fact]
        public void RandomUniqueReturnsEachCombinationOnce()
        {
            TAFHub hub = Setup.OpenHub();
            hub.AddDataGroup("Each", new List<string> { "Users", "Web.Browsers" }, "RANDOM UNIQUE", "");
            HashSet<string> lastRows = new HashSet<string>();
            // Each run uses a fresh group and keeps its last row, so that the draw order can be
            // compared across five runs.
            for (int run = 0; run < 5; run++)
            {
                TAFDataGroup group = new TAFDataGroup(hub, "Each");
                HashSet<string> seen = new HashSet<string>();
                string last = null;
                DataTable row;
                while ((row = group.Next()) != null)
                {
                    last = Combination(row);
                    Assert.True(seen.Add(last));
                }
                Assert.Equal(9, seen.Count);
                lastRows.Add(last);
                group.Close();
            }
            // The highest combination left is not always the one drawn last.
            Assert.NotEqual(new[] { "carla/Edge" }, lastRows);
            hub.Close();
        }

        [Fact]
        public void PercentLimitRoundsTheEstimate()
        {
            TAFHub hub = Setup.OpenHub();
            // Accounts has 3 rows after its filter, so the three sources give 3 x 3 x 3
            // combinations.
            hub.AddDataGroup("Tenth", new List<string> { "Users", "Web.Legacy", "Accounts" }, "EVERY 1", "10%");
            // 10% of 27 combinations is 2.7.
            Assert.Equal(3, Setup.Column(new TAFDataGroup(hub, "Tenth"), "User").Count);
            hub.Close();
        }
    }
}
