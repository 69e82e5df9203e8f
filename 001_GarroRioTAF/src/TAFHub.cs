/*
 * Loads tabular test data from CSV, XLS and XLSX files into SQLite databases in the TEMP directory
 * and combines those tables into generated rows for data-driven tests. TAFHub holds the
 * configuration, which comes from a JSON file or from AddSource and AddDataGroup calls. It keeps
 * one SQLite connection per cache name, with the empty name meaning the main database, and on Open
 * loads each source into a table whose columns are all CHAR(128). A TAFDataGroup built after Open
 * treats the row counts of its sources as a mixed-radix number space and picks indexes from it by
 * an EVERY, PSEUDO or RANDOM plan. Each index becomes one DataTable row holding one row from every
 * source. The hub also keeps key/value output tables, writes one CSV report line per test result,
 * and closes its connections and groups together.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using ExcelDataReader;
using System.IO;
using Newtonsoft.Json;

namespace GarroRio.TAF
{

    /// <summary>
    /// Owns the configuration, the SQLite connections keyed by cache name and the list of live data
    /// groups. TAFDataGroup reads Config, SqlCon and DGList directly, so these must be filled
    /// before a group is built.
    /// </summary>
    public class TAFHub
    {

        //This is the db name for caches
        private string DbName = "TAFHub";

        //This is the db extension
        private string DbExt = ".db";

        /// <summary>
        /// Source and data group definitions. The parameterless constructor creates both lists
        /// empty; the JSON constructor takes them from the file.
        /// </summary>
        public Root Config;

        /// <summary>
        /// Set by the first Open and not cleared anywhere in this class, so each TAFHub instance
        /// can be opened once.
        /// </summary>
        private bool HUBLock;

        /// <summary>
        /// The key is the cache part of a source name, the text before the dot. The empty key is
        /// the main database, which also holds the _TAFRND table used by RANDOM UNIQUE plans.
        /// </summary>
        public Dictionary<string, SqliteConnection> SqlCon = new Dictionary<string, SqliteConnection>();

        /// <summary>
        /// Each TAFDataGroup adds itself here when constructed and removes itself on Close. Report
        /// walks this list to write the current row of every group.
        /// </summary>
        public List<TAFDataGroup> DGList = new List<TAFDataGroup>();

        // Note: pattern matches [[a1-zA-Z0-9].]a-zA-Z0-9+ max 64 chars
        private string Source_Pattern = @"^(?>[A-Za-z][A-Za-z0-9]{0,31})?\.?[A-Za-z]?[A-Za-z0-9]{1,31}$";

        /// <summary>
        /// Null until SetReport is called. ReportRow throws while it is null, and Close closes it
        /// only when it is set.
        /// </summary>
        private StreamWriter ReportStream = null;

        /// <summary>
        /// Builds an empty configuration so that AddSource and AddDataGroup can append to it.
        /// </summary>
        public TAFHub()
        {
            Config = new Root();
            Config.Sources = new List<Source>();
            Config.Datagroups = new List<DataGroup>();
        }

        /// <summary>
        /// True only when the whole name fits Source_Pattern. It does not add the leading dot; each
        /// caller does that itself.
        /// </summary>
        private bool ValidateName(string name)
        {
            return Regex.Match(name, Source_Pattern).Success;
        }

        /// <summary>
        /// Only records the source in Config. Nothing is read until Open loads every source, so a
        /// bad path or an unknown type shows up only then.
        /// </summary>
        public void AddSource(string name, string type, string path)
        {
            if (ValidateName(name))
            {
                NewSource(name, type, path);
            }
            else
            {
                throw new System.Exception("AddSource: Invalid Source name: '" + name + "'");
            }
        }

        /// <summary>
        /// Appends without checking for an existing source of the same name; FindSource returns the
        /// first match. ReOpen and SetOutput use the default type Cache for tables that already
        /// exist in SQLite.
        /// </summary>
        private Source NewSource(string name, string type = "Cache", string path = "")
        {
            Source S = new Source();
            if (name.Contains("."))
            {
                S.Name = name;
            }
            else
            {
                S.Name = "." + name;
            }

            S.Type = type;
            S.Path = path;
            Config.Sources.Add(S);
            return S;
        }

        /// <summary>
        /// Reads a whole text file, takes its first line as column names and inserts each following
        /// line as a row. s.Count is set to the number of lines after the header.
        /// </summary>
        private void CSVReader(Source s)
        {
            string[] lines = System.IO.File.ReadAllLines(s.Path);
            string[] fields, data;
            string template;
            long recnum = 0;

            DropTable(s);
            // Splits on commas followed by an even number of quote characters up to the end of the
            // line, that is, commas outside quoted text. a,"b,c",d gives three fields.
            Regex regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
            fields = regex.Split(lines[0]);
            for (int i = 0; i < fields.Length; i++)
            {
                // Quotes, spaces and tabs are stripped only at the ends of each name.
                fields[i] = fields[i].Trim('"', ' ', '\t');
            }

            CreateTable(s, fields);
            template = CreateTemplate(s, fields);
            s.Count = lines.Length - 1;
            for (int j = 1; j < lines.Length; j++)
            {
                data = regex.Split(lines[j]);
                for (int i = 0; i < fields.Length; i++)
                {
                    data[i] = data[i].Trim('"', ' ', '\t');
                }
                recnum = CreateRow(s, data, template, recnum);
            }
        }

        /// <summary>
        /// Loads csv, xls and xlsx sources through ExcelDataReader; OpenSources sends all three
        /// types here. For csv the whole Path is the file name. For xls and xlsx, Path must be
        /// file;sheet, such as data.xlsx;Sheet1, and anything other than exactly one semicolon
        /// throws.
        /// </summary>
        private void XLSReader(Source s)
        {
            string[] Names;
            string[] fields, data;
            string template;
            long recnum = 0;

            if (s.Type == "csv")
            {
                // Quotes and blanks around the file name are stripped, so a quoted path still
                // opens.
                Names = new string[] { s.Path.Trim('"', ' ', '\t') };
            }
            else
            {
                Names = s.Path.Split(';');
                if (Names.Length != 2)
                {
                    throw new System.Exception("XLS and XLSX file spec must include sheet name");
                }
            }

            DropTable(s);
            // ExcelDataReader needs the code-page encodings, which .NET Core does not register by
            // default, to read legacy xls files and csv files in older encodings.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            using (FileStream stream = File.Open(Names[0], FileMode.Open, FileAccess.Read))
            {
                // Auto-detect format, supports:
                //  - Binary Excel files (2.0-2003 format; *.xls)
                //  - OpenXml Excel files (2007 format; *.xlsx)
                using (var reader = s.Type == "csv" ? ExcelReaderFactory.CreateCsvReader(stream) : ExcelReaderFactory.CreateReader(stream))
                {
                    // Steps through the workbook's sheets until the name matches. N counts the
                    // sheets tried, so a missing sheet throws once all sheets are passed instead
                    // of reading past the last one.
                    if (s.Type == "xls" || s.Type == "xlsx")
                    {
                        int N = 0;
                        while (reader.Name != Names[1])
                        {
                            N++;
                            if (N < reader.ResultsCount)
                            {
                                reader.NextResult();
                            }
                            else
                            {
                                throw new System.Exception("Sheet: '" + Names[1] + "' not found");
                            }
                        }
                    }
                    // An empty sheet or file leaves the source without a table, because the drop
                    // has already run and the create is skipped.
                    if (reader.RowCount > 0)
                    {
                        // The first row is the header, and its values become the column names.
                        reader.Read();
                        fields = new string[reader.FieldCount];
                        data = new string[reader.FieldCount];
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            fields[i] = reader.GetValue(i).ToString();
                        }

                        CreateTable(s, fields);
                        template = CreateTemplate(s, fields);
                        // RowCount includes the header, so a sheet with 11 rows gives a Count of
                        // 10.
                        s.Count = reader.RowCount - 1;
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Empty cells give null here, and CreateRow binds those as empty
                                // strings.
                                data[i] = reader.GetValue(i)?.ToString();
                            }
                            recnum = CreateRow(s, data, template, recnum);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole configuration with Newtonsoft.Json, then validates every source and
        /// group source name and prefixes a dot where none is given, so later lookups by
        /// cache.table match. An invalid name throws before any database is opened.
        /// </summary>
        public TAFHub(string jsonfilename)
        {
            string readText = File.ReadAllText(jsonfilename);
            Config = JsonConvert.DeserializeObject<Root>(readText);

            foreach (Source s in Config.Sources)
            {
                if (ValidateName(s.Name))
                {
                    if (!s.Name.Contains("."))
                    {
                        s.Name = "." + s.Name;
                    }
                }
                else
                {
                    throw new System.Exception("TAFHub: Invalid Source name: '" + s.Name + "'");
                }
            }
            foreach (DataGroup d in Config.Datagroups)
            {
                foreach (Groupsource g in d.Groupsources)
                {
                    if (ValidateName(g.Name))
                    {
                        if (!g.Name.Contains("."))
                        {
                            g.Name = "." + g.Name;
                        }
                    }
                    else
                    {
                        throw new System.Exception("TAFHub: Invalid Groupsource name: '" + g.Name + "'");
                    }

                }
            }
        }
        /// <summary>
        /// The filter is a complete SELECT statement wrapped as a subquery, both here for the count
        /// and in TAFDataGroup.Generate when a row is fetched. The source's cache must already have
        /// a connection, so this belongs after Open. The new Count changes the cross product seen
        /// by data groups built afterwards.
        /// </summary>
        public void AddFilter(string name, string filter)
        {
            if (ValidateName(name))
            {
                if (!name.Contains("."))
                {
                    name = "." + name;
                }
                SqliteDataReader reader = null;
                Source S = FindSource(name);
                S.Filter = filter;
                string[] Names = name.Split('.');
                // The count runs on the cache named before the dot, such as c1 for c1.People.
                reader = new SqliteCommand("SELECT count(*) FROM (" + S.Filter + ")", SqlCon[Names[0]]).ExecuteReader();
                reader.Read();
                S.Count = reader.GetInt32(0);
                reader.Close();
            }
            else
            {
                throw new System.Exception("AddFilter: Invalid Source name: '" + name + "'");
            }
        }

        /// <summary>
        /// Removes the filter and recounts the whole table, so Count again covers every row.
        /// </summary>
        public void ClearFilter(string name)
        {
            if (ValidateName(name))
            {
                if (!name.Contains("."))
                {
                    name = "." + name;
                }
                SqliteDataReader reader = null;
                Source S = FindSource(name);
                S.Filter = null;
                string[] Names = name.Split('.');
                reader = new SqliteCommand("SELECT count(*) FROM " + Names[1], SqlCon[Names[0]]).ExecuteReader();
                reader.Read();
                S.Count = reader.GetInt32(0);
                reader.Close();
            }
            else
            {
                throw new System.Exception("AddFilter: Invalid Source name: '" + name + "'");
            }
        }

        /// <summary>
        /// Exact match on the dotted name, so callers add the leading dot first. Returns the first
        /// match, and throws rather than returning null.
        /// </summary>
        private Source FindSource(string name)
        {
            foreach (Source S in Config.Sources)
            {
                if (S.Name == name)
                {
                    return S;
                }
            }
            throw new System.Exception("FindSource: Source not found: " + name);
        }

        /// <summary>
        /// Plan and limit are stored as text and checked only when a TAFDataGroup is built for this
        /// name. The order of the sources sets both the column order and the digit order in
        /// Generate.
        /// </summary>
        public void AddDataGroup(string name, List<string> sources, string plan, string limit)
        {
            DataGroup DG = new DataGroup();
            DG.Name = name;
            DG.Groupsources = new List<Groupsource>();
            DG.Plan = plan;
            DG.Limit = limit;
            foreach (string s in sources)
            {
                Groupsource gs = new Groupsource();
                if (ValidateName(s))
                {
                    if (s.Contains("."))
                    {
                        gs.Name = s;
                    }
                    else
                    {
                        gs.Name = "." + s;
                    }
                }
                else
                {
                    throw new System.Exception("AddDataGroup: Invalid Source name: '" + s + "'");
                }
                DG.Groupsources.Add(gs);
            }
            Config.Datagroups.Add(DG);
        }

        /// <summary>
        /// The main database file is deleted and recreated on every Open. Any other cache is
        /// deleted and recreated the first time one of its sources comes up, so every Open loads
        /// all sources fresh from their files. Sources load in Config order, and an unknown type
        /// throws after the earlier sources have already loaded.
        /// </summary>
        private void OpenSources()
        {
            DeleteSqliteDb("");
            OpenSqliteDb("");
            foreach (Source s in Config.Sources)
            {
                string[] Names = s.Name.Split('.');
                if (!SqlCon.ContainsKey(Names[0]))
                {
                    DeleteSqliteDb(Names[0]);
                    OpenSqliteDb(Names[0]);
                }
                string SourceType = s.Type;
                if (SourceType == "csv" || SourceType == "xls" || SourceType == "xlsx")
                {
                    XLSReader(s);
                }
                else
                {
                    throw new System.Exception("OpenSources: Unknown source type '" + s.Type + "'");
                }
                // A filter given in the configuration replaces the full row count with the number
                // of rows the filter returns.
                if (s.Filter != null && s.Filter.Length > 0)
                {
                    SqliteDataReader reader = new SqliteCommand("SELECT count(*) FROM (" + s.Filter + ")", SqlCon[Names[0]]).ExecuteReader();
                    reader.Read();
                    s.Count = reader.GetInt32(0);
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// The lock is set before loading, so a second call throws even if the first one failed
        /// partway.
        /// </summary>
        public void Open()
        {
            if (HUBLock)
            {
                throw new System.Exception("Open: This TAFHub is already open");
            }
            HUBLock = true;
            OpenSources();
        }

        /// <summary>
        /// Attaches a cache file already in TEMP without deleting it, and registers each of its
        /// user tables as a source with its current row count. SQLite's own tables and _TAFRND are
        /// skipped. Throws when the cache already has a connection.
        /// </summary>
        public void ReOpen(string CacheName = "")
        {
            /* Open the Cache, if necessary */
            if (!SqlCon.ContainsKey(CacheName))
            {
                OpenSqliteDb(CacheName);
                SqliteDataReader reader = new SqliteCommand(@"SELECT name FROM sqlite_schema
                        WHERE type = 'table'
                        AND name NOT LIKE 'sqlite_%'
                        AND name <> '_TAFRND'", SqlCon[CacheName]).ExecuteReader();
                while (reader.Read())
                {
                    SqliteDataReader Sreader;
                    string t = reader.GetString(0);
                    // For cache c1 and table People, the source becomes c1.People; for the main
                    // cache it becomes .People.
                    Source S = NewSource(CacheName + "." + t); // defaults to type 'Cache'
                    Sreader = new SqliteCommand("SELECT count(*) FROM " + t, SqlCon[CacheName]).ExecuteReader();
                    Sreader.Read();
                    S.Count = Sreader.GetInt32(0);
                    Sreader.Close();
                }
                reader.Close();
                return;
            }
            throw new System.Exception("ReOpen: Cache in use '" + CacheName + "'");
        }

        /// <summary>
        /// Appends one key/value row to an output table. When the cache has no connection yet, this
        /// opens it, drops and recreates the table, and registers the table as a source with Count
        /// 0. When the cache is already connected, the table must already be a registered source or
        /// FindSource throws.
        /// </summary>
        public void SetOutput(string table, string key, string value)
        {
            if (!ValidateName(table))
            {
                throw new System.Exception("SetOutput: Invalid Source name '" + table + "'");
            }
            Source S;
            if (!table.Contains("."))
            {
                table = "." + table;
            }
            string[] Names = table.Split('.');

            if (!SqlCon.ContainsKey(Names[0]))
            {
                OpenSqliteDb(Names[0]);

                // Create table

                new SqliteCommand("DROP TABLE IF EXISTS " + Names[1], SqlCon[Names[0]]).ExecuteNonQuery();
                new SqliteCommand("CREATE TABLE " + Names[1] + " (Key CHAR(32), Value CHAR(128))", SqlCon[Names[0]]).ExecuteNonQuery();

                // Because we have to create a new Source, very generically, I did not want to
                // refactor out this function from the JSON file parsing sections of code.
                S = NewSource(table);
                S.Count = 0;
            }
            else
            {
                S = FindSource(table);
            }

            // Key and value are bound as parameters, and null is stored as an empty string; only
            // the table name is placed into the SQL text.
            SqliteCommand insert = new SqliteCommand("INSERT INTO " + Names[1] + " (Key, Value) VALUES (@key, @value)", SqlCon[Names[0]]);
            insert.Parameters.AddWithValue("@key", key ?? "");
            insert.Parameters.AddWithValue("@value", value ?? "");
            insert.ExecuteNonQuery();
            // Keeps Count equal to the number of rows in the table, so a data group built
            // afterwards can include the output table.
            S.Count += 1;

        }

        /// <summary>
        /// Returns every Value stored under the key as a one-column table, so duplicate keys give
        /// several rows. A key never set gives an empty table, and a cache without a connection
        /// throws.
        /// </summary>
        public DataTable GetOutput(string table, string key)
        {
            DataTable dt = new DataTable();
            if (!ValidateName(table))
            {
                throw new System.Exception("WriteCache: Invalid Source name '" + table + "'");
            }
            SqliteDataReader reader;
            if (!table.Contains("."))
            {
                table = "." + table;
            }
            string[] Names = table.Split('.');

            if (SqlCon.ContainsKey(Names[0]))
            {

                SqliteCommand select = new SqliteCommand("SELECT Value FROM " + Names[1] + " WHERE Key = @key", SqlCon[Names[0]]);
                select.Parameters.AddWithValue("@key", key ?? "");
                reader = select.ExecuteReader();

                DataColumn column = new DataColumn();
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "Value";
                dt.Columns.Add(column);

                while (reader.Read())
                {
                    DataRow row = dt.NewRow();
                    row["Value"] = reader.GetString(0);
                    dt.Rows.Add(row);
                }
                reader.Close();
                return dt;
            }
            throw new System.Exception("GetOutput: Cache not found " + Names[0]);
        }

        /// <summary>
        /// Must be called before Report. StreamWriter replaces any existing file at Path.
        /// </summary>
        public void SetReport(string Path)
        {
            ReportStream = new StreamWriter(Path);
        }

        /// <summary>
        /// Writes one line per call: the current row of each live data group in DGList order, every
        /// field followed by a comma, then PASS or FAIL. With groups holding a,b and c, the line is
        /// a,b,c,PASS.
        /// </summary>
        public void Report(bool result)
        {
            foreach (var dg in DGList)
            {
                ReportRow(dg.GetCurrentRow());
            }
            if (result)
            {
                ReportStream.WriteLine("PASS");
            }
            else
            {
                ReportStream.WriteLine("FAIL");
            }
        }


        /// <summary>
        /// Writes fields only, without a line break; Report ends the line.
        /// </summary>
        private void ReportRow(DataTable dt)
        {
            if (ReportStream != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    foreach (var col in row.ItemArray)
                    {
                        ReportStream.Write(QuoteCsvField(col.ToString()) + ",");
                    }
                }
            }
            else
            {
                throw new System.Exception("ReportRow: stream is not initialised");
            }
        }

        /// <summary>
        /// Closes every SQLite connection first, then the data groups. The groups are copied into
        /// an array before closing, because TAFDataGroup.Close removes itself from DGList and
        /// changing a list while a foreach walks it throws.
        /// </summary>
        public void Close()
        {
            int cnt = DGList.Count;
            TAFDataGroup[] list = new TAFDataGroup[cnt];
            foreach (KeyValuePair<string, SqliteConnection> sqlcon in SqlCon)
            {
                if (sqlcon.Value != null)
                {
                    sqlcon.Value.Close();
                }
            }
            int i = 0;
            foreach (var dg in DGList)
            {
                list[i++] = dg;
            }
            i = 0;
            while (i < cnt)
            {
                list[i].Close();
                i++;
            }
            if (ReportStream != null)
            {
                ReportStream.Close();
            }
        }

        /// <summary>
        /// Uses the main connection, so it works only after the main cache is open; otherwise the
        /// dictionary lookup throws.
        /// </summary>
        public void PrintSqliteVersion()
        {
            DbDataReader reader;
            reader = new SqliteCommand("SELECT sqlite_version();", SqlCon[""]).ExecuteReader();
            reader.Read();
            Console.WriteLine("SQLite Version");
            Console.WriteLine("==============");
            Console.WriteLine(reader.GetString(0));
            reader.Close();
        }

        /// <summary>
        /// Disposes any connection for the cache and removes its file; File.Delete does nothing
        /// when the file does not exist.
        /// </summary>
        private void DeleteSqliteDb(string CacheName)
        {
            if (SqlCon.ContainsKey(CacheName))
            {
                if (SqlCon[CacheName] != null)
                {
                    SqlCon[CacheName].Dispose();
                }
            }
            string path = GetDBPath(CacheName);
            File.Delete(path);
        }

        /// <summary>
        /// Does nothing when the cache already has an entry. Pooling is turned off, so disposing
        /// the connection releases the file and DeleteSqliteDb can remove it.
        /// </summary>
        private void OpenSqliteDb(string CacheName)
        {
            if (!SqlCon.ContainsKey(CacheName))
            {
                SqliteConnection SqliteCon;
                string path = GetDBPath(CacheName);
                string db = @"Data Source=" + path + ";Pooling=False;";
                SqliteCon = new SqliteConnection(db);
                if (SqliteCon != null)
                {
                    SqlCon[CacheName] = SqliteCon;
                    SqliteCon.Open();
                }
                else
                {
                    throw new System.Exception("OpenSqliteDb: '" + db + "' Failed to Open");
                }
            }
        }

        /// <summary>
        /// Throws when TEMP is not set. The main cache maps to TEMP/TAFHub.db and cache c1 to
        /// TEMP/TAFHub-c1.db.
        /// </summary>
        private string GetDBPath(string CacheName)
        {
            string path;
            string tempPath = Environment.GetEnvironmentVariable("TEMP");

            if (tempPath == null)
            {
                throw new System.Exception("CreateSqliteDb: Need environment variable TEMP");
            }

            if (CacheName == "")
            {
                path = Path.Combine(tempPath, DbName + DbExt);
            }
            else
            {
                path = Path.Combine(tempPath, DbName + "-" + CacheName + DbExt);
            }
            return path;
        }

        /// <summary>
        /// Removes the source's table before it is reloaded, so loading again does not add to old
        /// rows.
        /// </summary>
        private void DropTable(Source s)
        {
            string[] Names = s.Name.Split('.');

            new SqliteCommand("DROP TABLE IF EXISTS " + Names[1], SqlCon[Names[0]]).ExecuteNonQuery();
        }

        /// <summary>
        /// Every column is declared CHAR(128) whatever the file holds; SQLite does not cut longer
        /// text to that length. Column names are quoted, so a header First Name becomes "First
        /// Name" CHAR(128).
        /// </summary>
        private void CreateTable(Source s, string[] Fields)
        {
            string command;
            string[] Names = s.Name.Split('.');

            command = "CREATE TABLE " + Names[1] + " (";
            for (int i = 0; i < Fields.Length; i++)
            {
                command = command + QuoteIdentifier(Fields[i]) + " CHAR(128)";
                if (i < Fields.Length - 1)
                {
                    command += ", ";
                }
                else
                {
                    command += ")";
                }
            }
            new SqliteCommand(command, SqlCon[Names[0]]).ExecuteNonQuery();
        }

        /// <summary>
        /// Builds only the INSERT INTO part with the column list; CreateRow appends a VALUES list
        /// for each row. For fields A and B on table t it returns INSERT INTO t ("A", "B").
        /// </summary>
        private string CreateTemplate(Source s, string[] Fields)
        {
            string[] Names = s.Name.Split('.');
            string template = "INSERT INTO " + Names[1] + " (";

            for (int i = 0; i < Fields.Length; i++)
            {
                template = template + QuoteIdentifier(Fields[i]);
                if (i < Fields.Length - 1)
                {
                    template += ", ";
                }
                else
                {
                    template += ")";
                }
            }
            return template;
        }

        /// <summary>
        /// Standard SQL identifier quoting: wraps the name in double quotes and doubles any double
        /// quote inside it.
        /// </summary>
        private string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private long CreateRow(Source s, string[] Data, string sqltemplate, long RowNum)
        {
            string command;
            string[] Names = s.Name.Split('.');

            command = sqltemplate + " VALUES (";
            for (int i = 0; i < Data.Length; i++)
            {
                command = command + "@p" + i.ToString();
                if (i < Data.Length - 1)
                {
                    command += ", ";
                }
                else
                {
                    command += ")";
                }
            }
            SqliteCommand insert = new SqliteCommand(command, SqlCon[Names[0]]);
            for (int i = 0; i < Data.Length; i++)
            {
                insert.Parameters.AddWithValue("@p" + i.ToString(), Data[i] ?? "");
            }
            insert.ExecuteNonQuery();
            return RowNum+1;
        }

        /// <summary>
        /// Prints to the console with | between columns. With Header set, a rule of = as wide as
        /// the header line follows it: for columns Key and Value, the header |Key|Value| is 11
        /// characters (1 for the first bar, plus 4 and 6), and so is the rule.
        /// </summary>
        public void PrintDataTable(DataTable table, bool Header = true)
        {
            if ((table != null) && (table.Rows != null))
            {
                if (Header)
                {
                    /* Calculate max width size */
                    int l = 1;
                    /* Output headers */
                    Console.Write("|");
                    foreach (DataColumn col in table.Columns)
                    {
                        Console.Write(col.ColumnName + "|");
                        l += col.ColumnName.Length + 1;
                    }
                    Console.WriteLine();
                    while (l > 0)
                    {
                        Console.Write("=");
                        l--;
                    }
                    Console.WriteLine();
                }
                foreach (DataRow row in table.Rows)
                {
                    Console.Write("|");
                    foreach (var col in row.ItemArray)
                    {
                        Console.Write(string.Format("{0}|", col));
                    }
                    Console.WriteLine();
                }
            }
            else
            {
                Console.Write("DataTable is null");
            }
        }

        /// <summary>
        /// A field is quoted only when it contains a comma, and then its embedded quotes are
        /// doubled. Newlines are written unchanged.
        /// </summary>
        private string QuoteCsvField(string text)
        {
            if (text.Contains(","))
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }
    }

    /// <summary>
    /// Walks one data group of the hub. Each index from 0 to Max_rows minus one stands for one
    /// combination of rows, one row from each group source; the plan decides which indexes Next
    /// visits, and Estimate caps how many. Build it after Open and after any filters are set,
    /// because the constructor reads source counts once.
    /// </summary>
    public class TAFDataGroup
    {
        /// <summary>
        /// Combination index last chosen. In UNIQUE mode it ends up holding the _TAFID that was
        /// drawn.
        /// </summary>
        private long Curr_row;
        /// <summary>
        /// PSEUDO block counter, starting at 0.
        /// </summary>
        private long Curr_block;
        /// <summary>
        /// Product of the source counts. In RANDOM UNIQUE mode it counts the ids left in _TAFRND.
        /// </summary>
        private long Max_rows;
        /// <summary>
        /// Rows returned so far; IsFirst and IsLast test it.
        /// </summary>
        private long Curr_ret;
        /// <summary>
        /// Step size for EVERY and block size for PSEUDO; 1 until the plan sets it.
        /// </summary>
        private long Every;
        /// <summary>
        /// Row cap taken from the group's Limit; 0 means no cap.
        /// </summary>
        private long Limit;

        /// <summary>
        /// The plan split on spaces: the keyword first, then its argument.
        /// </summary>
        private string[] PlanType;
        private bool Unique;
        private string DataGroupName;
        private DataTable Curr_Dt;

        private TAFHub THub;
        private DataGroup Dg;

        // Plan regex spec
        private string Plan_Pattern = @"^((EVERY) (\d{1,})|(PSEUDO) (\d{1,})|(RANDOM)[ ]{0,}(UNIQUE){0,1})$";

        /// <summary>
        /// Created without a seed, so RANDOM and PSEUDO draws differ between runs.
        /// </summary>
        private Random Rnd = new Random();

        /// <summary>
        /// Export target. While it is set, Next writes each returned row to it.
        /// </summary>
        private StreamWriter stream = null;

        /// <summary>
        /// Computes Max_rows, Limit and Estimate once from the current source counts and stores Max
        /// and Estimate back into the DataGroup. For RANDOM UNIQUE it also fills _TAFRND in the
        /// main cache.
        /// </summary>
        public TAFDataGroup(TAFHub th, string DGName)
        {
            if (th == null)
            {
                throw new System.ArgumentException("TAFHub object is null");
            }
            THub = th;
            DataGroupName = DGName;
            Curr_row = 0;
            Every = 1;
            Limit = 0;
            THub.DGList.Add(this);
            Dg = FindDataGroup(DGName);
            if (Dg == null)
            {
                throw new System.Exception("TAFDataGroup: DataGroup spec not found: " + DGName);
            }

            // Cross-product size: sources with 3 and 4 rows give 12 combinations, and any source
            // with no rows makes it 0.
            Max_rows = 1;
            foreach (Groupsource gs in Dg.Groupsources)
            {
                string[] name = gs.Name.Split('.');
                Source source = FindSource(name[1], name[0]);
                Max_rows *= source.Count;
            }
            Dg.Max = Max_rows;

            /* Use Limit to calc Estimate */
            if (Dg.Limit != null && Dg.Limit.Length > 0)
            {
                if (Dg.Limit.EndsWith("%"))
                {
                    // The multiply happens before the divide, and the divide is done in double, so
                    // Math.Round rounds the result: 255 rows at "10%" gives 25.5, rounded to 26.
                    // The product can overflow long for very large cross products.
                    long t = Max_rows * long.Parse(Dg.Limit.Trim('%')); // Convert percentage into long
                    Limit = (long)Math.Round(t / 100.0);
                }
                else
                {
                    // A plain number is a row count, so 50 caps the group at 50 rows.
                    Limit = long.Parse(Dg.Limit);
                }
            }
            else
            {
                // A missing limit is stored back as 0, and Limit stays 0, meaning no cap.
                Dg.Limit = "0";
            }

            /* Use Plan to calc Estimate */
            Match m = Regex.Match(Dg.Plan.ToUpper(), Plan_Pattern);
            // The plan was upper-cased before matching, so lower- and mixed-case plans are
            // accepted too.
            if (!m.Success)
            {
                throw new System.Exception("TAFDataGroup: Invalid Plan: " + Dg.Plan);
            }
            else
            {
                // The split is taken from the whole match, trailing spaces trimmed, so the parts are
                // the keyword and its argument. "RANDOM UNIQUE" gives two parts and "RANDOM" gives
                // one. With more than one space before UNIQUE, the split yields empty entries and
                // the length is not 2.
                PlanType = m.Groups[0].Value.TrimEnd().Split(' ');
                switch (PlanType[0])
                {
                    case "EVERY":
                    case "PSEUDO":
                        if (!long.TryParse(PlanType[1], out Every))
                        {
                            throw new System.Exception("TAFDataGroup: Invalid " + PlanType[0] + " paramter: " + PlanType[1]);
                        }
                        // Integer division: 12 combinations with EVERY 5 give an Estimate of 2.
                        Dg.Estimate = Max_rows / Every;
                        break;
                    case "RANDOM":
                        // Without UNIQUE, draws may repeat, so a limit above Max_rows becomes the
                        // Estimate and more rows than combinations can be returned.
                        Dg.Estimate = Max_rows;
                        // A two-part RANDOM plan is RANDOM UNIQUE. _TAFRND gets one id per
                        // combination, from 0 to Max_rows minus one, each inserted by its own
                        // statement.
                        if (PlanType.Length == 2)
                        {
                            Unique = true;
                            new SqliteCommand("DROP TABLE IF EXISTS _TAFRND;", THub.SqlCon[""]).ExecuteNonQuery();
                            new SqliteCommand("CREATE TABLE _TAFRND (_TAFID INTEGER PRIMARY KEY)", THub.SqlCon[""]).ExecuteNonQuery();
                            for (long l = 0; l < Max_rows; l++)
                            {
                                new SqliteCommand("INSERT INTO _TAFRND (_TAFID) VALUES (" + l.ToString() + ")", THub.SqlCon[""]).ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            if (Limit > Max_rows)
                            {
                                Dg.Estimate = Limit;
                            }
                        }
                        break;
                    default:
                        throw new System.Exception("TAFDataGroup: Plan: " + PlanType[0] + " not found");
                }
            }

            // A positive limit smaller than the plan's estimate wins: 12 combinations with Limit 5
            // give an Estimate of 5.
            if (Limit > 0 && Limit < Dg.Estimate)
            {
                Dg.Estimate = Limit;
            }
        }

        public string GetName()
        {
            return DataGroupName;
        }

        /// <summary>
        /// Null until Next has produced a row; after that, the last row Next produced.
        /// </summary>
        public DataTable GetCurrentRow()
        {
            return Curr_Dt;
        }

        /// <summary>
        /// Removes the group from the hub's list, so Report no longer includes it, and closes any
        /// export file.
        /// </summary>
        public void Close()
        {
            THub.DGList.Remove(this);
            if (stream != null)
            {
                stream.Close();
            }
        }

        /// <summary>
        /// True only after the first row has been returned; ExportRow uses this to write the header
        /// once.
        /// </summary>
        public bool IsFirst()
        {
            return Curr_ret == 1;
        }

        /// <summary>
        /// True once Estimate rows have been returned. With an Estimate of 0 it is true from the
        /// start, so Next returns null at once.
        /// </summary>
        public bool IsLast()
        {
            return Curr_ret >= Dg.Estimate;
        }

        /// <summary>
        /// Returns the next combination as a one-row DataTable, or null when the plan is finished
        /// or the index passes Max_rows. Each returned row raises Curr_ret and, if Export was
        /// called, is written to the file.
        /// </summary>
        public DataTable Next()
        {
            // Completed re DG plan
            if (IsLast())
            {
                return null;
            }

            switch (PlanType[0])
            {
                case "EVERY":
                    // EVERY visits 0, then steps of Every: with Every 5 the rows are 0, 5 and 10.
                    if (Curr_ret == 0)
                    {
                        Curr_row = 0;
                    }
                    else
                    {
                        Curr_row = Curr_row + Every;
                    }
                    break;
                case "PSEUDO":
                    // PSEUDO draws one random index inside each block of Every rows: with Every 4,
                    // the first call picks from 0 to 3 and the second from 4 to 7.
                    Curr_row = (Curr_block * Every) + (long)(Rnd.NextDouble() * Every);
                    Curr_block++;
                    break;
                case "RANDOM":
                    // This scales by Max_rows, so every index from 0 to Max_rows - 1 can be drawn.
                    // In UNIQUE mode, Max_rows shrinks with each draw, so this works as an offset
                    // into the remaining _TAFRND rows rather than as a combination number.
                    Curr_row = (long)(Rnd.NextDouble() * Max_rows);
                    // UNIQUE reads the id at that offset in _TAFRND and deletes it so it cannot be
                    // drawn again. With ids 0, 1 and 2 and offset 1, id 1 is returned and 0 and 2
                    // remain.
                    if (Unique)
                    {
                        SqliteDataReader sr = new SqliteCommand("SELECT _TAFID FROM _TAFRND LIMIT 1 OFFSET " + Curr_row.ToString(), THub.SqlCon[""]).ExecuteReader();
                        sr.Read();
                        string res = sr[0].ToString();
                        Max_rows--;
                        Curr_row = long.Parse(res);
                        sr.Close();
                        new SqliteCommand("DELETE FROM _TAFRND WHERE _TAFID = " + Curr_row.ToString(), THub.SqlCon[""]).ExecuteNonQuery();
                    }
                    break;
            }

            // Skipped in UNIQUE mode, because Max_rows there counts the remaining ids and the
            // drawn id can be larger. For EVERY and PSEUDO, this ends the run once the index
            // passes the last combination.
            if (!Unique && Curr_row >= Max_rows)
            {
                Console.WriteLine("TAFDataGroup:Next Max_rows exceeded - no rows left");
                return null;
            }

            Curr_Dt = Generate(Curr_row);
            // Counted before exporting, so IsFirst is true on the first export and the header gets
            // written.
            Curr_ret++;
            if (stream != null)
            {
                ExportRow(stream, Curr_Dt);
            }
            return Curr_Dt;
        }

        /// <summary>
        /// Decodes n as a mixed-radix number whose digits are row offsets, with the first group
        /// source as the lowest digit, and fetches one row from each source. With sources of 3 and
        /// 4 rows, n = 7 gives offset 7 % 3 = 1 in the first and (7 / 3) % 4 = 2 in the second. All
        /// columns go into one row as text.
        /// </summary>
        private DataTable Generate(long n)
        {
            DataTable dt = new DataTable();
            DataRow row = dt.NewRow();

            long Divider = 1;
            long place;
            foreach (var cname in Dg.Groupsources)
            {
                string Query;
                string[] name = cname.Name.Split('.');
                Source source = FindSource(name[1], name[0]);

                place = (n / Divider) % source.Count;
                Divider = Divider * source.Count;
                // A filtered source is read through its filter, so the offset counts filtered
                // rows, matching the Count used for Max_rows.
                if (source.Filter == null)
                {
                    Query = "SELECT * FROM " + name[1] + " LIMIT 1 OFFSET " + place.ToString();
                }
                else
                {
                    Query = "SELECT * FROM (" + source.Filter + ") LIMIT 1 OFFSET " + place.ToString();
                }
                SqliteDataReader reader = new SqliteCommand(Query, THub.SqlCon[name[0]]).ExecuteReader();
                reader.Read();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    DataColumn column = new DataColumn();
                    column.DataType = System.Type.GetType("System.String");
                    column.ColumnName = reader.GetName(i);

                    /* Ensure that duplicate column name does not throw an exception */
                    for (int j = 0; j < 10; j++)
                    {
                        // Clashing names get suffixes that build up on each retry: Name, then
                        // Name_1, then Name_1_2, for at most ten tries.
                        try
                        {
                            dt.Columns.Add(column);
                            break;
                        }
                        catch (System.Data.DuplicateNameException)
                        {
                            column.ColumnName += string.Format("_{0}", j + 1);
                        }
                    }
                    row[column.ColumnName] = reader.GetString(i);
                }
                reader.Close();
            }
            dt.Rows.Add(row);
            return dt;
        }

        /// <summary>
        /// Opens the CSV file and replaces any existing one. Call this before the first Next,
        /// because ExportRow writes the header only while IsFirst is true.
        /// </summary>
        public void Export(string Path)
        {
            stream = new StreamWriter(Path);
        }

        /// <summary>
        /// Writes the column names once, with the first row, then each row as comma-separated
        /// fields ending in a line break. It flushes after every row, so the file holds every row
        /// written so far.
        /// </summary>
        public void ExportRow(StreamWriter stream, DataTable dt)
        {
            if (stream != null)
            {
                if (IsFirst())
                {
                    int cnt = dt.Columns.Count;
                    foreach (DataColumn col in dt.Columns)
                    {
                        stream.Write(QuoteCsvField(col.ColumnName));
                        if (--cnt > 0)
                        {
                            stream.Write(",");
                        }
                        else
                        {
                            stream.WriteLine();
                        }
                    }
                }
                foreach (DataRow row in dt.Rows)
                {
                    int cnt = row.ItemArray.Length;
                    foreach (var col in row.ItemArray)
                    {
                        stream.Write(QuoteCsvField(col.ToString()));
                        if (--cnt > 0)
                        {
                            stream.Write(",");
                        }
                        else
                        {
                            stream.WriteLine();
                        }
                    }
                }
                stream.Flush();
            }
            else
            {
                throw new System.Exception("ExportRow: stream is not initialised");
            }
        }

        /// <summary>
        /// Same rule as TAFHub.QuoteCsvField: x,y is written as "x,y", and a field without a comma
        /// is written as is.
        /// </summary>
        private string QuoteCsvField(string text)
        {
            if (text.Contains(","))
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        /// <summary>
        /// Takes the cache and table parts separately so Generate can pass the pieces of a split
        /// name; the main cache is the empty string, which gives .table.
        /// </summary>
        private Source FindSource(string name, string cache)
        {
            foreach (Source S in THub.Config.Sources)
            {
                if (S.Name == cache + "." + name)
                {
                    return S;
                }
            }
            throw new System.Exception("FindSource: Source not found: " + cache + "." + name);
        }

        /// <summary>
        /// Exact, case-sensitive match; the first match wins, and no match throws.
        /// </summary>
        private DataGroup FindDataGroup(string name)
        {
            foreach (DataGroup D in THub.Config.Datagroups)
            {
                if (D.Name == name)
                {
                    return D;
                }
            }
            throw new System.Exception("FindDataGroup: DataGroup not found: " + name);
        }
    }

    /* Everything from here on is just parsing the JSON file */

    public class Source
    {
        /// <summary>
        /// Dotted cache.table name once the hub has added any missing dot.
        /// </summary>
        public string Name { get; set; }
        public string Type { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// A full SELECT statement used as a subquery; null means the whole table.
        /// </summary>
        public string Filter { get; set; }
        /// <summary>
        /// Rows available to data groups; when a filter is set, only the filtered rows count.
        /// </summary>
        public long Count { get; set; }
    }

    public class Groupsource
    {
        /// <summary>
        /// May omit the cache part; the JSON constructor and AddDataGroup prefix the dot.
        /// </summary>
        public string Name { get; set; }
    }

    public class DataGroup
    {
        public string Name { get; set; }
        public List<Groupsource> Groupsources { get; set; }
        /// <summary>
        /// One of EVERY n, PSEUDO n, RANDOM or RANDOM UNIQUE, in any letter case.
        /// </summary>
        public string Plan { get; set; }
        /// <summary>
        /// Either a row count such as 50 or a percentage of Max such as 10%.
        /// </summary>
        public string Limit { get; set; }
        /// <summary>
        /// Set by TAFDataGroup to the product of the source counts.
        /// </summary>
        public long Max { get; set; }
        /// <summary>
        /// Set by TAFDataGroup to the most rows Next will return.
        /// </summary>
        public long Estimate { get; set; }
    }
    /// <summary>
    /// Top level of the JSON configuration. Newtonsoft.Json matches the Sources and Datagroups keys
    /// to these properties regardless of case.
    /// </summary>
    public class Root
    {
        public List<Source> Sources { get; set; }
        public List<DataGroup> Datagroups { get; set; }
    }

}
