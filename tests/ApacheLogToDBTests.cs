/*
 * Runs ApacheLogToDB end to end against a local MySQL server and checks what it leaves behind:
 * table columns, rows, error log text and side files. Each test builds a fresh temporary folder
 * holding a config file with Dir, runs the built program there with Start, feeding log lines on
 * its standard input, and then reads the results back. Rows are read with Rows, which flattens
 * each row to one "|"-joined string so that whole tables compare as string lists. Line and Row are
 * the shared input and expected row, and the SQL Server tests reuse them too.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MySql.Data.MySqlClient;
using Xunit;

//The program runs as Apache runs it: a child process from its own build output, its config in a fresh working folder, log lines on its standard input
public class ApacheLogToDBTests
{
    const string MySql = "<dbType>mysql</dbType><dbName>apachelog</dbName><dbUser>apachelog</dbUser><dbPassword>apachelog</dbPassword>";
    /// <summary>
    /// Line and Row pair up: with TZ=UTC, 13:55:36 -0700 is stored as 20:55:36, the "-" size
    /// becomes 0, and the "|" inside the request is kept.
    /// </summary>
    public const string Line = "|127.0.0.1|-|frank|[10/Oct/2026:13:55:36 -0700]|GET /a|b HTTP/1.0|200|-";
    public const string Row = "127.0.0.1|-|frank|2026-10-10T20:55:36|GET /a|b HTTP/1.0|200|0";
    /// <summary>
    /// MySQL keeps tables across runs, so a name like "lines" + run, for example "lines134502117",
    /// is new on each run unless two runs start in the same millisecond of the day.
    /// </summary>
    static readonly string run = DateTime.Now.ToString("HHmmssfff"); //MySQL tables end with it, so that no two runs share a table

    /// <summary>
    /// Finds another project's build output by changing "tests/bin" to "&lt;project&gt;/bin" in the
    /// test's own base folder, keeping the configuration and framework folders below bin the same.
    /// </summary>
    public static string Output(string project, string file)
    {
        return Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine(project, "bin")), file);
    }

    /// <summary>
    /// A null config writes no config file at all. The returned folder is always the root, even
    /// when the config goes into a subfolder, because the program runs in the root.
    /// </summary>
    public static string Dir(string config, string folder = "")
    {
        string dir = Directory.CreateTempSubdirectory("ApacheLogToDB").FullName;
        Directory.CreateDirectory(Path.Combine(dir, folder));
        if (config != null)
            File.WriteAllText(Path.Combine(dir, folder, "ApacheLogToDB.conf.xml"), "<Config>" + config + "</Config>");
        return dir;
    }

    public static int Start(string dir, string args, params string[] lines)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Output("src", "ApacheLogToDB.dll") + "\" " + args)
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Timestamps are converted to UTC here, so the expected rows do not depend on the
        // machine's time zone.
        info.Environment["TZ"] = "UTC";
        using (Process program = Process.Start(info))
        {
            foreach (string line in lines)
                program.StandardInput.WriteLine(line);
            // Closing standard input ends the program's stream of lines, so it can finish.
            program.StandardInput.Close();
            program.StandardOutput.ReadToEnd();
            program.StandardError.ReadToEnd();
            program.WaitForExit();
            return program.ExitCode;
        }
    }

    /// <summary>
    /// Rows disposes the connection it is given. DateTime values use the "s" format
    /// (2026-10-10T20:55:36) and all other values use ToString.
    /// </summary>
    public static List<string> Rows(DbConnection db, string sql)
    {
        List<string> rows = new List<string>();
        using (db)
        {
            db.Open();
            DbCommand command = db.CreateCommand();
            command.CommandText = sql;
            using (DbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    string[] values = new string[reader.FieldCount];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.GetValue(i) is DateTime time ? time.ToString("s") : reader.GetValue(i).ToString();
                    rows.Add(string.Join("|", values));
                }
        }
        return rows;
    }

    static List<string> MySqlRows(string sql)
    {
        return Rows(new MySqlConnection("Server=localhost;Database=apachelog;User=apachelog;Password=apachelog"), sql);
    }

    public static string Read(string dir, string file)
    {
        return File.ReadAllText(Path.Combine(dir, file));
    }

    [Fact]
    public void GenConfigFileTemplateWritesTheDefaults()
    {
        string dir = Dir(null);
        // If the old 2000-byte file were not truncated, its trailing "x" bytes would remain after
        // the shorter XML, and deserializing would fail.
        File.WriteAllText(Path.Combine(dir, "ApacheLogToDB.conf.template.xml"), new string('x', 2000)); //a longer template is already there
        Assert.Equal(0, Start(dir, "-genConfigFileTemplate"));
        using (FileStream template = File.OpenRead(Path.Combine(dir, "ApacheLogToDB.conf.template.xml")))
            Assert.Equivalent(new Config(), new XmlSerializer(typeof(Config)).Deserialize(template), true);
    }

    [Fact]
    public void CreateTableAndExitMakesAColumnPerLetterOnce()
    {
        string table = "created" + run, dir = Dir(MySql + "<dbTable>" + table + "</dbTable><apacheLogFormat>|%h|%t|%>s|%{Referer}i|%{User-agent}i</apacheLogFormat>");
        Assert.Equal(0, Start(dir, "-createTableAndExit", "|1.2.3.4|[10/Oct/2026:13:55:36 -0700]|200|x|y"));
        // There is one column per format directive. The second %{...}i directive also maps to
        // Request_header, so it gets the suffix _5, its position in the format.
        Assert.Equal(new[] { "Remote_host", "Timestamp", "Final_status", "Request_header", "Request_header_5" },
            MySqlRows("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_NAME = '" + table + "' ORDER BY ORDINAL_POSITION"));
        // The line given on stdin is not inserted, because -createTableAndExit only creates the
        // table.
        Assert.Empty(MySqlRows("SELECT * FROM " + table));

        // The second run fails because the table now exists.
        Assert.NotEqual(0, Start(dir, "-createTableAndExit"));
        Assert.Contains("Could not create " + table + " table", Read(dir, "ApacheLogToDB.error.log"));
    }

    [Fact]
    public void LinesBecomeRowsAndLinesNotMatchingAreSkipped()
    {
        string dir = Dir(MySql + "<dbTable>lines" + run + "</dbTable>");
        Assert.Equal(0, Start(dir, "-createTableAndExit"));
        // 13:55:37 +0200 is expected as 11:55:37 UTC. Only the first skipped line is expected in
        // the error log.
        Assert.Equal(0, Start(dir, "", Line, "|does not match", "not a log line", "|10.0.0.1|-|-|[10/Oct/2026:13:55:37 +0200]|GET / HTTP/1.1|404|2326"));
        Assert.Equal(new[] { Row, "10.0.0.1|-|-|2026-10-10T11:55:37|GET / HTTP/1.1|404|2326" }, MySqlRows("SELECT * FROM lines" + run));
        string errors = Read(dir, "ApacheLogToDB.error.log");
        Assert.Contains("received record: |does not match", errors);
        Assert.DoesNotContain("not a log line", errors);
    }

    [Fact]
    public void CreateTableOnTheFlyThenInserts()
    {
        Assert.Equal(0, Start(Dir(MySql + "<dbTable>onthefly" + run + "</dbTable>"), "-createTableOnTheFly", Line));
        Assert.Equal(new[] { Row }, MySqlRows("SELECT * FROM onthefly" + run));
    }

    [Theory]
    [InlineData(null, "", "ApacheLogToDB.error.log", "Could not find configuration file")]
    [InlineData("<dbType>oracle</dbType><errorFile>errors.txt</errorFile>", "bin", "errors.txt", "Unsupported database type: oracle")]
    [InlineData("<dbName>apachelog</dbName><dbTable>t</dbTable>", "", "ApacheLogToDB.error.log", "Required configuration parameter is missing: dbUser")]
    [InlineData(MySql + "<dbTable>t</dbTable><apacheLogFormat>|%h|%Z</apacheLogFormat>", "", "ApacheLogToDB.error.log", "Unrecognized identifier in apacheLogFormat configuration setting: Z")]
    public void ConfigurationErrorsEndTheProgram(string config, string folder, string errorFile, string error)
    {
        string dir = Dir(config, folder);
        Assert.NotEqual(0, Start(dir, ""));
        Assert.Contains(error, Read(dir, errorFile));
    }

    [Fact]
    public void SideFilesGetLinesTimesAndLongLines()
    {
        // With maxParamLength 10, "1.2.3.4.5.6" (11 characters) becomes "1.2.3.4.5." and "GET
        // /a/long/path" becomes "GET /a/lon".
        string dir = Dir(MySql + "<dbTable>side" + run + "</dbTable><apacheLogFormat>|%h|%r|%>s</apacheLogFormat><maxParamLength>10</maxParamLength>" +
            "<dumpFile>dump.txt</dumpFile><profilingFile>profile.txt</profilingFile><longQueriesFile>long.txt</longQueriesFile>");
        Assert.Equal(0, Start(dir, "-createTableOnTheFly", "|1.2.3.4|GET /|200", "|1.2.3.4.5.6|GET /a/long/path|200"));
        Assert.Equal(new[] { "1.2.3.4|GET /|200", "1.2.3.4.5.|GET /a/lon|200" }, MySqlRows("SELECT * FROM side" + run));
        // Every received line is dumped and followed by a blank line.
        Assert.Equal("|1.2.3.4|GET /|200\n\n|1.2.3.4.5.6|GET /a/long/path|200\n\n", Read(dir, "dump.txt"));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "profile.txt")).Length);
        // Only the line that had a field cut is listed. Other lines in long.txt are dropped by the
        // "|" filter.
        Assert.Equal(new[] { "|1.2.3.4.5.6|GET /a/long/path|200" }, File.ReadAllLines(Path.Combine(dir, "long.txt")).Where(line => line.StartsWith("|")));
    }

    [Theory]
    [InlineData("|1.2.3.4|-|-|[10/Oct/2026:13:55:36]|GET / HTTP/1.1|200|5", "received timestamp: [10/Oct/2026:13:55:36]")]
    [InlineData("|1.2.3.4|-|-|[10/Oct/2026:13:55:36 -0700]|GET / HTTP/1.1|200|5.5", "Received number: 5.5")]
    public void AFieldThatDoesNotParseEndsTheProgram(string line, string error)
    {
        string dir = Dir(MySql + "<dbTable>t</dbTable>");
        Assert.NotEqual(0, Start(dir, "", line));
        Assert.Contains(error, Read(dir, "ApacheLogToDB.error.log"));
        Assert.Contains("StdIn line: " + line + "\n", Read(dir, "ApacheLogToDB.error.log"));
    }
}
