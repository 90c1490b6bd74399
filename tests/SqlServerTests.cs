using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Xunit;
using static ApacheLogToDBTests;

//The SQL Server stand-in (stubs/SqlServerStandIn) on a free port, its tables in a fresh SQLite file
public class StandIn : IDisposable
{
    public readonly string Config, DbFile = Path.Combine(Directory.CreateTempSubdirectory("ApacheLogToDB").FullName, "standin.db");
    readonly Process process;

    public StandIn()
    {
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Output(Path.Combine("stubs", "SqlServerStandIn"), "SqlServerStandIn.dll") + "\" " + port + " \"" + DbFile + "\"")
            { RedirectStandardOutput = true });
        process.StandardOutput.ReadLine(); //it says so once it listens
        Config = "<dbHost>localhost:" + port + "</dbHost><dbName>apachelog</dbName><dbUser>sa</dbUser><dbPassword>secret</dbPassword>";
    }

    public void Dispose()
    {
        process.Kill();
    }
}

public class SqlServerTests : IClassFixture<StandIn>
{
    readonly StandIn standIn;

    public SqlServerTests(StandIn standIn)
    {
        this.standIn = standIn;
    }

    [Fact]
    public void CreateTableOnTheFlyThenInserts()
    {
        Assert.Equal(0, Start(Dir(standIn.Config + "<dbTable>onthefly</dbTable>"), "-createTableOnTheFly", Line));
        Assert.Equal(new[] { Row }, Rows(new SqliteConnection("Data Source=" + standIn.DbFile), "SELECT * FROM onthefly"));
    }

    [Fact]
    public void CreateTableAndExitFailsForATableThatExists()
    {
        string dir = Dir(standIn.Config + "<dbTable>created</dbTable><apacheLogFormat>|%h|%{Referer}i|%{User-agent}i</apacheLogFormat>");
        Assert.Equal(0, Start(dir, "-createTableAndExit"));
        // The second %{...}i column is suffixed with its position, here 3.
        Assert.Equal(new[] { "Remote_host", "Request_header", "Request_header_3" }, Rows(new SqliteConnection("Data Source=" + standIn.DbFile), "SELECT name FROM pragma_table_info('created')"));
        Assert.NotEqual(0, Start(dir, "-createTableAndExit"));
        // Against SQL Server, this message names the table together with its database.
        Assert.Contains("Could not create apachelog.created database table", Read(dir, "ApacheLogToDB.error.log"));
    }
}
