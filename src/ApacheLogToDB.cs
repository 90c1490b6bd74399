/*
 * Reads Apache access-log lines from standard input, splits each into fields according to a
 * configured log format, and inserts every well-formed line as one row into a SQL Server or MySQL
 * table. Main parses the command-line flags, then LoadConfig reads the XML settings and derives
 * the static state (pureLogFormat, paramFormat, logFormatRegex and the type table afc) that table
 * creation and insertion depend on, so it must run before them. A Connect method then builds the
 * connection object, a Create method may issue CREATE TABLE with columns in log-field order, and
 * each input line beginning with '|' goes to ParseAndInsertRecordIntoDb, which opens the
 * connection, inserts one parameterized row and closes it again. Failures are appended to an error
 * file through LogError before being rethrown.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

[Serializable]
public class Config
{
    public string dbType = "sqlsrv";
    public string dbHost = "localhost";
    public string dbName = "";
    public string dbTable = "";
    public string dbUser = "";
    public string dbPassword = "";
    /// <summary>
    /// Placed in the connection string as Connect Timeout for SQL Server and ConnectionTimeout for
    /// MySQL.
    /// </summary>
    public int dbConnectTimeout = 10;
    /// <summary>
    /// Field values longer than this are cut to this many characters before insertion, and
    /// LoadConfig rewrites the 255 lengths in afc to it; 0 turns truncation off and makes string
    /// columns max (SQL Server) or 4000 (MySQL) wide.
    /// </summary>
    public int maxParamLength = 255;
    /// <summary>
    /// Empty keeps the default error-log name; dumpFile, profilingFile and longQueriesFile are each
    /// skipped entirely while empty.
    /// </summary>
    public string errorFile = "";
    public string dumpFile = "";
    public string profilingFile = "";
    public string longQueriesFile = "";
    /// <summary>
    /// Fields must be separated by '|' and the line must start with one; spaces are ignored and
    /// %{...} arguments are dropped, so %{Referer}i counts simply as an i field.
    /// </summary>
    public string apacheLogFormat = "|%h|%l|%u|%t|%r|%>s|%b";
    /// <summary>
    /// Parsed by TryParseExact with en-US names: zz is the signed hour offset and the trailing 00
    /// are literal minutes, so [10/Oct/2000:13:55:36 -0700] matches; this exact default also
    /// selects a stricter regex in LoadConfig.
    /// </summary>
    public string apacheTimestampFormat = "[dd/MMM/yyyy:HH:mm:ss zz00]";
}

class ApacheLogToDB
{
    static Config config;
    static string configFile = "ApacheLogToDB.conf.xml";
    static string errorFile = "ApacheLogToDB.error.log";
    static string errorLogTimestampFormat = "dd MMM yyyy HH:mm:ss";
    static CultureInfo enUS = new CultureInfo("en-US");
    /// <summary>
    /// Counts every '|' line handed to ParseAndInsertRecordIntoDb, including lines it skips as
    /// mismatched.
    /// </summary>
    static int insertionsCount = 0;
    /// <summary>
    /// Main stops after this many lines only when it is positive; at 0 input is read to its end.
    /// </summary>
    static int insertionsLimit = 0;
    static char[] delim = new char[] { '|' };
    /// <summary>
    /// Stamped by Main just before each record and read at the end of the insert to compute its
    /// duration.
    /// </summary>
    static DateTime profilingTime;
    static SqlConnection sqlSrvConn = null;
    static MySqlConnection mySqlConn = null;
	/// <summary>
	/// Format with spaces, %{...} and % removed but '&gt;' kept, e.g. the default becomes
	/// "|h|l|u|t|r|&gt;s|b"; table creation uses it so &gt;s and s map to different columns.
	/// </summary>
	static string pureLogFormat = "";
	static Regex logFormatRegex;
    static string[] paramFormat;
    /// <summary>
    /// Column 0 is the format letter matched against pureLogFormat, column 2 the table column name,
    /// column 3 the SQL Server type and column 4 the MySQL type; LoadConfig may rewrite the 255
    /// lengths in place before any table is created.
    /// </summary>
    static string[,] afc = new string[,] {  //apache format char
        {"A", "0", "Local_IP","varchar(255)","VARCHAR(255) ASCII"},
        {"a", "1", "Client_IP","varchar(255)","VARCHAR(255) ASCII"},
        {"B", "0", "Response_bytes","int","INT"},
        {"b", "0", "Response_bytes_CLF","int","INT"},
        {"C", "1", "Cookie","nvarchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"D", "0", "Serving_microseconds","int","INT"},
        {"e", "1", "Environment_variable","nvarchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"f", "0", "Filename","varchar(255)","VARCHAR(255) ASCII"},
        {"h", "0", "Remote_host","varchar(255)","VARCHAR(255) ASCII"},
        {"H", "0", "Request_protocol","varchar(255)","VARCHAR(255) ASCII"},
        {"i", "1", "Request_header","nvarchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"k", "0", "Keepalive_requests","int","INT"},
        {"l", "0", "Remote_logname","varchar(255)","VARCHAR(255) ASCII"},
        {"L", "0", "ID_from_error_log","varchar(255)","VARCHAR(255) ASCII"},
        {"m", "0", "Request_method","varchar(255)","VARCHAR(255) ASCII"},
        {"n", "1", "Note","nvarchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"o", "1", "Reply_header","varchar(255)","VARCHAR(255) ASCII"},
        {"P", "1", "Process_ID","varchar(255)","VARCHAR(255) ASCII"},
        {"p", "1", "Port","int","INT"},
        {"q", "0", "Query_string","varchar(255)","VARCHAR(255) ASCII"},
        {"R", "0", "Handler","varchar(255)","VARCHAR(255) ASCII"},
        {"r", "0", "First_request_line","varchar(255)","VARCHAR(255) ASCII"},
        {"s", "0", "Original_Status","smallint","SMALLINT"},
        {">s", "0", "Final_status","smallint","SMALLINT"},
        {"T", "0", "Serving_seconds","int","INT"},
        {"t", "1", "Timestamp","datetime","TIMESTAMP"},
        {"U", "0", "URL_path","varchar(255)","VARCHAR(255) ASCII"},
        {"u", "0", "Remote_user","nvarchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"V", "0", "Canonical_Server_Name","varchar(255)","VARCHAR(255) ASCII"},
        {"v", "0", "Server_Name","varchar(255)","VARCHAR(255) CHARACTER SET utf8"},
        {"X", "0", "Keepalive_status","char(1)","CHAR(1) ASCII"},
        {"I", "0", "Bytes_received","int","INT"},
        {"O", "0", "Bytes_sent","int","INT"}
    };

    /// <summary>
    /// Fields whose value is converted to an integer, with "-" or empty becoming 0; s also covers
    /// %&gt;s because '&gt;' is stripped from paramFormat.
    /// </summary>
    static char[] numericAfc = new char[] { 'B', 'b', 'D', 'k', 'p', 's', 'T', 'I', 'O' };
    /// <summary>
    /// Fields passed through as text; t is in neither list and is handled as a timestamp.
    /// </summary>
    static char[] stringAfc = new char[] { 'A', 'a', 'C', 'e', 'f', 'H', 'h', 'i', 'L', 'l', 'm', 'n', 'o', 'P', 'q', 'R', 'r', 'U', 'u', 'V', 'v', 'X' };

    /// <summary>
    /// Locates and deserializes the configuration, rejects invalid settings by logging and
    /// throwing, and prepares the parsing state and column types used by every later step.
    /// </summary>
    static void LoadConfig()
    {
        string workDir = Directory.GetCurrentDirectory(), msg;

		// Looks for the file relative to the working directory first, then in its bin subfolder;
		// the path found there replaces configFile.
		if (!File.Exists(configFile))
		{
			if (!File.Exists(workDir + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + configFile))
			{
				msg = "Could not find configuration file: " + workDir + Path.DirectorySeparatorChar + configFile;
				// errorFile is still the built-in default here because no configuration has been
				// read yet.
				LogError(msg);
				throw (new FileNotFoundException(msg, configFile));
			}
			else
				configFile = workDir+ Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + configFile;
		}

        XmlSerializer configSerializer = new XmlSerializer(typeof(Config));
        using (FileStream configFS = File.OpenRead(configFile))
            config = configSerializer.Deserialize(configFS) as Config;

        // Switches the error log before validation so the following failures go to the configured
        // file.
        if (config.errorFile != "")
            errorFile = config.errorFile;

        if (config.dbType != "sqlsrv" && config.dbType != "mysql")
        {
            msg = "Unsupported database type: " + config.dbType;
            LogError(msg);
            throw(new ArgumentOutOfRangeException("dbType", msg));
        }

        if (config.dbName == "")
        {
            msg = "Required configuration parameter is missing: dbName";
            LogError(msg);
            throw(new ArgumentNullException("dbName", msg));
        }

        if (config.dbTable == "")
        {
            msg = "Required configuration parameter is missing: dbTable";
            LogError(msg);
            throw(new ArgumentNullException("dbTable", msg));
        }

        if (config.dbUser == "")
        {
            msg = "Required configuration parameter is missing: dbUser";
            LogError(msg);
            throw(new ArgumentNullException("dbUser", msg));
        }

        if (config.dbPassword == "")
        {
            msg = "Required configuration parameter is missing: dbPassword";
            LogError(msg);
            throw(new ArgumentNullException("dbPassword", msg));
        }

        // Worked example: "|%h|%{Referer}i|%>s" loses "%{Referer}" to give "|%h|i|%>s", then the %
        // signs to give "|h|i|>s", and paramFormat becomes {"h","i","s"}.
        pureLogFormat = config.apacheLogFormat.Replace(" ", "").Trim();
        pureLogFormat = Regex.Replace(pureLogFormat, "%{[^}]*}", "");
        pureLogFormat = pureLogFormat.Replace("%", "");
        paramFormat = pureLogFormat.Replace(">", "").Split(delim, StringSplitOptions.RemoveEmptyEntries);
        // Rejects any entry longer than one character or with an unknown letter, so every later
        // lookup of fc[0] in the tables is meaningful.
        foreach(string fc in paramFormat)
            if (fc.Length > 1 || (fc != "t" && Array.IndexOf(numericAfc, fc[0]) == -1 && Array.IndexOf(stringAfc, fc[0]) == -1))
            {
                msg = "Unrecognized identifier in apacheLogFormat configuration setting: " + fc + '\n' +
                    "apacheLogFormat: " + config.apacheLogFormat;
                LogError(msg);
                throw(new ArgumentOutOfRangeException("apacheLogFormat", msg));
            }
        
        // Used only when a plain split gives the wrong field count; greedy string groups absorb
        // extra '|' characters while numeric groups only take digits, '-' and '.', e.g. format r,s
        // with "|GET /a|b HTTP/1.1|200" yields r="GET /a|b HTTP/1.1" and s="200".
        string logFormatRegexStr = "(?s)^";
        foreach (string fc in paramFormat)
        {
            if (Array.IndexOf(stringAfc, fc[0]) != -1)
                logFormatRegexStr += @"\|(.*)"; //string, it may contain delimeter symbol '|' itself
            else if (Array.IndexOf(numericAfc, fc[0]) != -1)
                logFormatRegexStr += @"\|([-\d\.]*)";
            else if (fc == "t")
            {
                // The strict pattern pins the default timestamp's position; any other timestamp
                // format accepts anything here and is checked later by TryParseExact.
                if (config.apacheTimestampFormat == "[dd/MMM/yyyy:HH:mm:ss zz00]") //the most widespread timestamp format in Apache
                    logFormatRegexStr += @"\|(\[\d\d/[A-Za-z]{3}/\d{4}:\d\d:\d\d:\d\d .?\d\d00])";
                else
                    logFormatRegexStr += @"\|(.*)";
            }
        }
        // Anchored at both ends so the groups must cover the whole line.
        logFormatRegex = new Regex(logFormatRegexStr + "$");

        // Example: maxParamLength 100 turns varchar(255) into varchar(100) and VARCHAR(255) ASCII
        // into VARCHAR(100) ASCII; with 0, SQL Server strings become (max) and MySQL strings 4000,
        // while numeric and CHAR(1) types are left alone.
        if (config.maxParamLength != 255) //optimizing complicated afc-array so it contains required maxLength
            for (int j = 0; j < afc.GetLength(0); j++)
                for (int k = 0; k < afc.GetLength(1); k++)
                    if (config.maxParamLength != 0)
                        afc[j, k] = afc[j, k].Replace("255", config.maxParamLength.ToString());
                    else
                        if (afc[j, k] == "varchar(255)" || afc[j, k] == "nvarchar(255)")
                            afc[j, k] = afc[j, k].Replace("255", "max");
                        else
                            if (afc[j, k] == "VARCHAR(255) ASCII")  //complicated syntax due to MySQL
                                afc[j, k] = afc[j, k].Replace("255", "4000"); //4000 is a maximum char length for this purpose
                            else
                                if (afc[j, k] == "VARCHAR(255) CHARACTER SET utf8")  //complicated syntax due to MySQL
                                    afc[j, k] = afc[j, k].Replace("255", "4000"); //4000 is a maximum char length for this purpose
    }

    /// <summary>
    /// Only constructs the SqlConnection; it is opened later by CreateSqlServerDbTable or once per
    /// record.
    /// </summary>
    public static void ConnectToSqlServerDb()
    {
        // host:1433 becomes host,1433; the change is written back into config.dbHost.
        if (config.dbHost.IndexOf(':') != -1)
            config.dbHost = config.dbHost.Replace(':', ','); //it is MySQL domain:port format, SQL Server is domain,port
        string sqlConnectionString = "Data Source=" + config.dbHost + ';' + "Initial Catalog=" + config.dbName + ';' + "User ID=" + config.dbUser + ';' + "Password=" + config.dbPassword + ';' + "Connect Timeout=" + config.dbConnectTimeout + ';';
        try
        {
            sqlSrvConn = new SqlConnection(sqlConnectionString);
        }
        catch (Exception ex)
        {
            // The password is masked before the connection string is written to the error log.
            LogError("Could not initialize database connection with the following parameters:\n" + sqlConnectionString.Replace("Password=" + config.dbPassword + ';', "Password=*****;") + "\n\nException caught: " + ex.Message);
            throw (ex);
        }
    }

    /// <summary>
    /// Only constructs the MySqlConnection; opening happens in table creation or per record.
    /// </summary>
    public static void ConnectToMySqlDb()
    {
        // host:3306 becomes host;Port=3306, which then sits inside the Server= entry as a separate
        // Port key.
        if (config.dbHost.IndexOf(':') != -1)
            config.dbHost = config.dbHost.Replace(":", ";Port="); //it is MySQL domain;Port format
        string mySqlConnString = "Server=" + config.dbHost + ';' + "Database=" + config.dbName + ';' + "User=" + config.dbUser + ';' + "Password=" + config.dbPassword + ';' + "ConnectionTimeout=" + config.dbConnectTimeout + ';';
        try
        {
            mySqlConn = new MySqlConnection(mySqlConnString);
        }
        catch (Exception ex)
        {
            LogError("Could not initialize database connection with the following parameters:\n" + mySqlConnString.Replace("Password=" + config.dbPassword + ';', "Password=*****;") + "\n\nException caught: " + ex.Message);
            throw (ex);
        }
    }

    /// <summary>
    /// Builds one NOT NULL column per log field in log order, which the positional INSERT in
    /// ParseAndInsertRecordIntoDb relies on. Example for "|i|i": the first column is
    /// Request_header; for the second the query already has 2 lines, so it becomes
    /// Request_header_2.
    /// </summary>
    public static void CreateSqlServerDbTable()
    {
        Console.WriteLine("Apache's log format string: " + config.apacheLogFormat);
        Console.WriteLine("Creating database table according to the specified format...");
        // Fully qualified with the configured database and the dbo schema.
        string sqlQuery = "CREATE TABLE ["+config.dbName+"].[dbo].["+config.dbTable+"] (";
        foreach (string fchar in pureLogFormat.Split(delim, StringSplitOptions.RemoveEmptyEntries))
            for (int j = 0; j < afc.GetLength(0); j++)
                if (fchar == afc[j, 0]) //a repeated letter, such as a second %{...}i header, gets its field's position appended to the column name
                    sqlQuery += "\n\t" + afc[j, 2] + (sqlQuery.Contains("\n\t" + afc[j, 2] + ' ') ? "_" + sqlQuery.Split('\n').Length : "") + ' ' + afc[j, 3] + " NOT NULL,";

        // Drops the trailing comma left by the last column.
        sqlQuery = sqlQuery.Remove(sqlQuery.Length - 1) + "\n);";

        try
        {
            SqlCommand command = new SqlCommand();
            command.Connection = sqlSrvConn;
            // Opens only when needed, since Main may call this with the connection in any state.
            if (sqlSrvConn.State != System.Data.ConnectionState.Open)
                sqlSrvConn.Open();
            command.CommandText = sqlQuery;
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            LogError("Could not create " + config.dbName + '.' + config.dbTable + " database table\n\nException has arised: " + ex.Message);
            throw (ex);
        }
        Console.WriteLine("Database table " + config.dbName + '.' + config.dbTable + " was created successfully");
    }

    /// <summary>
    /// Same column building as the SQL Server version but with the MySQL types and no NOT NULL; the
    /// table name is unqualified, so it lands in the Database given in the connection string.
    /// </summary>
    public static void CreateMySqlDbTable()
    {
        Console.WriteLine("Apache's log format string: " + config.apacheLogFormat);
        Console.WriteLine("Creating database table according to the specified format...");
        string sqlQuery = "CREATE TABLE " + config.dbTable + " (";
        foreach (string fchar in pureLogFormat.Split(delim, StringSplitOptions.RemoveEmptyEntries))
            for (int j = 0; j < afc.GetLength(0); j++)
                if (fchar == afc[j, 0]) //a repeated letter, such as a second %{...}i header, gets its field's position appended to the column name
                    sqlQuery += "\n\t" + afc[j, 2] + (sqlQuery.Contains("\n\t" + afc[j, 2] + ' ') ? "_" + sqlQuery.Split('\n').Length : "") + ' ' + afc[j, 4] + ',';

        sqlQuery = sqlQuery.Remove(sqlQuery.Length - 1) + "\n);";

        try
        {
            // Opened unconditionally; Main closes it again after the table is created.
            mySqlConn.Open();
            MySqlCommand command = new MySqlCommand(sqlQuery, mySqlConn);
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            LogError("Could not create " + config.dbTable + " table in " + config.dbName + " database.\n\nException has arised: " + ex.Message);
            throw (ex);
        }
        Console.WriteLine("Database table " + config.dbTable + " was created successfully");
    }

    /// <summary>
    /// Writes the default Config values to a template file in the working directory, for copying
    /// into ApacheLogToDB.conf.xml.
    /// </summary>
    public static void MakeConfigFileTemplate()
    {
        Config configTemplate = new Config();
        XmlSerializer configSerializer = new XmlSerializer(typeof(Config));
        using (FileStream configFS = File.Create("ApacheLogToDB.conf.template.xml"))
            configSerializer.Serialize(configFS, configTemplate);
        Console.WriteLine("ApacheLogToDB.conf.template.xml file generated successfully");
    }

    /// <summary>
    /// Appends a block stamped with local time in en-US format and followed by a separator line;
    /// AppendAllText creates the file when missing.
    /// </summary>
    public static void LogError(string msg)
    {
        File.AppendAllText(errorFile, DateTime.Now.ToString(errorLogTimestampFormat,enUS) + "\n\n" + msg + "\n\n--------------------\n\n");
    }

    /// <summary>
    /// Flags are matched with Contains, so "--createTableAndExit" also works;
    /// -genConfigFileTemplate ends the program as soon as it is seen, and between the two table
    /// flags the later one wins.
    /// </summary>
    public static void Main(string[] args)
    {
        string sqlTableCreationFlag = "no";
        foreach (string argVal in args)
        {
            if (argVal.Contains("-genConfigFileTemplate"))
            {
                MakeConfigFileTemplate();
                return;
            }
            else
                if (argVal.Contains("-createTableAndExit"))
                    sqlTableCreationFlag = "yes";
                else
                    if (argVal.Contains("-createTableOnTheFly"))
                        sqlTableCreationFlag = "on-the-fly";
        }
        // Must precede everything below, which reads config and the derived parsing state.
        LoadConfig();

		if (config.dbType == "sqlsrv")
		{
			ConnectToSqlServerDb();
			if (sqlTableCreationFlag != "no")
			{
				CreateSqlServerDbTable();
				// Closed so the per-record inserts can Open it again; on SQL Server, opening a
				// connection that is already open throws.
				sqlSrvConn.Close();
				if (sqlTableCreationFlag != "on-the-fly")
					return; //quit the program after creating the table successfully
			}
		}
		else
			if (config.dbType == "mysql")
			{
				ConnectToMySqlDb();
				if (sqlTableCreationFlag != "no")
				{
					CreateMySqlDbTable();
					mySqlConn.Close();
					if (sqlTableCreationFlag != "on-the-fly")
						return; //quit the program after creating the table successfully
				}
			}

        string line;
        // Lines not starting with '|', including empty ones, are ignored without being logged or
        // counted.
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line != "" && line[0] == '|')
            {
                // Every accepted line is dumped before parsing, so lines that later fail still
                // appear there.
                if (config.dumpFile != "")
                    File.AppendAllText(config.dumpFile, line + "\n\n");
                if (config.profilingFile != "")
                    profilingTime = DateTime.Now;

                ParseAndInsertRecordIntoDb(line);
                insertionsCount++;
                if (insertionsLimit > 0 && insertionsCount == insertionsLimit)
                    break;
            }
        }
    }

    /// <summary>
    /// Splits one log line into typed field values, normalizes them, and inserts them as a single
    /// row; a line that matches neither split nor regex is logged and skipped, while every other
    /// failure is logged and rethrown.
    /// </summary>
    public static void ParseAndInsertRecordIntoDb(string logLine)
    {
        bool longQueryWasLogged = false;

        try
        {
            // Substring(1) drops the leading '|' so the split yields exactly one entry per field
            // when no value contains '|'.
            string[] logRecord = logLine.Substring(1).Split(delim);

            if (logRecord.Length != paramFormat.Length)
            {
                Match logLineRegexMatch = logFormatRegex.Match(logLine);
                // Groups include group 0, the whole match, hence the +1.
                if (logLineRegexMatch.Success && logLineRegexMatch.Groups.Count == paramFormat.Length +1)
                {
                    logRecord = new string[paramFormat.Length];
                    for (int i = 0; i < paramFormat.Length; i++)
                        logRecord[i] = logLineRegexMatch.Groups[i + 1].Value;
                }
                else
                {
                    string msg = "The log record received from Apache doesn't match the format, that was specified in apacheLogFormat configuration setting." + '\n' +
                        "apacheLogFormat: " + config.apacheLogFormat + '\n' +
                        "received record: " + logLine;
                    LogError(msg);
                    // Returns without throwing, so Main keeps reading after a malformed line.
                    return;
                }
            }

            for (int i = 0; i < paramFormat.Length; i++)
            {
                // Truncation runs before type conversion; longQueriesFile receives each line at
                // most once, however many of its fields are cut.
                if (config.maxParamLength > 0 && logRecord[i].Length > config.maxParamLength)
                {
                    logRecord[i] = logRecord[i].Remove(config.maxParamLength);
                    if (config.longQueriesFile != "" && !longQueryWasLogged)
                    {
                        File.AppendAllText(config.longQueriesFile, DateTime.Now.ToString(errorLogTimestampFormat, enUS) + "\n\n" + logLine + "\n\n--------------------\n\n");
                        longQueryWasLogged = true;
                    }
                }

                if (paramFormat[i] == "t")
                {
                    DateTime recordTime;
                    if (!DateTime.TryParseExact(logRecord[i], config.apacheTimestampFormat, enUS, DateTimeStyles.None, out recordTime))
                    {
                        string msg = "The timestamp received from Apache doesn't match the format, that was specified in apacheTimestampFormat configuration setting." + '\n' +
                            "apacheTimestampFormat setting: " + config.apacheTimestampFormat + '\n' +
                            "received timestamp: " + logRecord[i];
                        throw new ArgumentOutOfRangeException("apacheTimestampFormat", msg);
                    }

                    // Stored in the sortable "s" form, e.g. 2000-10-10T13:55:36, for the database
                    // to convert into its datetime type.
                    logRecord[i] = recordTime.ToString("s");
                }
                else
                    if (Array.IndexOf(numericAfc, paramFormat[i][0]) != -1)
                    {
                        // Apache writes "-" when, for example, no bytes were sent; it is stored as
                        // 0.
                        if (logRecord[i] == "-" || logRecord[i] == "")
                            logRecord[i] = "0";
                        else
                        {
                            int tempNumber = 0;
                            // Values the regex allows but int cannot hold, such as "1.5", fail
                            // here and throw.
                            if (!int.TryParse(logRecord[i], out tempNumber))
                            {
                                string msg = "The number received from Apache couldn't be recognized. Please, review apacheLogFormat configuration setting." + '\n' +
                                    "Received number: " + logRecord[i] + '\n' +
                                    "Expected Apache's format: %" + paramFormat[i];
                                throw new ArgumentOutOfRangeException("apacheLogFormat", msg);
                            }
                            logRecord[i] = tempNumber.ToString();
                        }
                    }
            }

            // Produces "@p0,@p1,@p2" for three fields; VALUES lists no columns, so the table must
            // have exactly these columns in this order.
            StringBuilder sqlValuesString = new StringBuilder();
            for (int i = 0; i < paramFormat.Length; i++)
            {
                if (i != 0)
                    sqlValuesString.Append(',');
                sqlValuesString.Append("@p" + i);
            }

            if (config.dbType == "sqlsrv")
            {
                var sqlQuery = new SqlCommand();
                sqlQuery.Connection = sqlSrvConn;
                // The connection is opened and closed around every record; Main closed it after
                // table creation so this Open succeeds.
                sqlSrvConn.Open();
                sqlQuery.CommandText = "INSERT INTO [" + config.dbName + "].[dbo].[" + config.dbTable + "] VALUES (" + sqlValuesString.ToString() + ')';
                for (int i = 0; i < paramFormat.Length; i++)
                    sqlQuery.Parameters.AddWithValue("@p" + i, logRecord[i]);
                // Any row count other than one is treated as a failure and reported through the
                // catch below.
                if (sqlQuery.ExecuteNonQuery() != 1)
                {
                    string msg = "SQL query failed: " + sqlQuery.CommandText + '\n' + "Source record: " + logLine;
                    sqlSrvConn.Close();
                    throw new ArgumentOutOfRangeException("sqlQuery", msg);
                }
                sqlSrvConn.Close();
            }
            else
				if (config.dbType == "mysql")
				{
					mySqlConn.Open();
					// Same positional parameter list as the SQL Server branch; the table name is
					// resolved in the connection's database.
					var sqlQuery = new MySqlCommand("INSERT INTO " + config.dbTable + " VALUES (" + sqlValuesString + ");", mySqlConn);
					for (int i = 0; i < paramFormat.Length; i++)
						sqlQuery.Parameters.AddWithValue("@p" + i, logRecord[i]);
					if (sqlQuery.ExecuteNonQuery() != 1)
					{
						string msg = "SQL query failed: " + sqlQuery.CommandText + '\n' + "Source record: " + logLine;
						mySqlConn.Close();
						throw new ArgumentOutOfRangeException("sqlQuery", msg);
					}
					mySqlConn.Close();
				}
            // Elapsed milliseconds since Main stamped profilingTime, so file writes done for this
            // line are included.
            if (config.profilingFile != "")
                File.AppendAllText(config.profilingFile, "Log record insertion time: " + (DateTime.Now - profilingTime).TotalMilliseconds.ToString() + '\n');
        }
        catch (Exception ex)
        {
            // Main does not catch this rethrow, so the first failing record ends the program after
            // being logged with its input line and stack trace.
            string msg = "Exception caught: " + ex.Message + '\n' + "StdIn line: " + logLine + '\n' + "StackTrace: " + ex.StackTrace;
            LogError(msg);
            throw (ex);
        }
    }
}
