// SqlServerStandIn: a plain stand-in for SQL Server, not SQL Server. It speaks only the part of TDS that
// ApacheLogToDB's System.Data.SqlClient calls need (PRELOGIN, LOGIN7, SQL batch, sp_executesql RPC with
// nvarchar parameters) and hands the SQL to SQLite, so that tables and rows are real and can be read back.
// Usage: dotnet SqlServerStandIn.dll [port, default 1433] [SQLite file, default SqlServerStandIn.db]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

class SqlServerStandIn
{
    static string dbFile = "SqlServerStandIn.db";

    public static void Main(string[] args)
    {
        // The listener binds only to the loopback address, so unlike SQL Server it takes no
        // connections from other machines.
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        if (args.Length > 1)
            dbFile = args[1];
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", SQLite file: " + dbFile);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client) //ends when the client goes away: ReadExactly throws then
    {
        using (client)
        using (Stream stream = client.GetStream())
        using (SqliteConnection db = new SqliteConnection("Data Source=" + dbFile))
        {
            db.Open();
            while (true)
            {
                byte type;
                byte[] msg = ReadMessage(stream, out type);
                if (type == 0x12) //PRELOGIN
                    Send(stream, PreloginResponse());
                else if (type == 0x10) //LOGIN7: SQL collation, then LOGINACK (interface 1, TDS 7.4, name, version), then DONE
                    Send(stream, Concat(Token(0xE3, new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }),
                        Token(0xAD, Concat(new byte[] { 1, 0x74, 0, 0, 4, 16 }, Encoding.Unicode.GetBytes("SqlServerStandIn"), new byte[] { 1, 0, 0, 0 })),
                        Done(0xFD, 0, 0)));
                else if (type == 0x01 || type == 0x03) //SQL batch, RPC
                    Send(stream, Execute(db, msg, type == 0x03));
            }
        }
    }

    static byte[] ReadMessage(Stream stream, out byte type)
    {
        MemoryStream msg = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            msg.Write(body);
        } while ((header[1] & 0x01) == 0); //the last packet of a message has status bit 0x01
        type = header[0];
        return msg.ToArray();
    }

    static void Send(Stream stream, byte[] payload)
    {
        int length = payload.Length + 8;
        stream.Write(Concat(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, payload));
    }

    static byte[] PreloginResponse()
    {
        //VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        List<byte> table = new List<byte>(), data = new List<byte>();
        for (int i = 0; i < options.Length; i++)
        {
            int offset = options.Length * 5 + 1 + data.Count;
            table.AddRange(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            data.AddRange(options[i]);
        }
        table.Add(0xFF);
        table.AddRange(data);
        return table.ToArray();
    }

    static byte[] Execute(SqliteConnection db, byte[] msg, bool rpc)
    {
        int pos = BitConverter.ToInt32(msg, 0); //ALL_HEADERS, its first 4 bytes are its whole length
        SqliteCommand command = db.CreateCommand();
        string sql = rpc ? null : Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
        for (pos += 6; rpc && pos < msg.Length; ) //0xFFFF, proc id 10 (sp_executesql), option flags; then the parameters
        {
            string name = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
            pos += 1 + msg[pos] * 2 + 1; //name, status
            int maxLength = BitConverter.ToUInt16(msg, pos + 1);
            pos += 8; //type 0xE7 (nvarchar), max length, collation
            MemoryStream value = new MemoryStream();
            if (maxLength == 0xFFFF) //nvarchar(max): an 8-byte total length, then chunks each with a 4-byte length, ended by an empty chunk
            {
                int chunk;
                for (pos += 8; (chunk = BitConverter.ToInt32(msg, pos)) > 0; pos += 4 + chunk)
                    value.Write(msg, pos + 4, chunk);
                pos += 4;
            }
            else
            {
                value.Write(msg, pos + 2, BitConverter.ToUInt16(msg, pos));
                pos += 2 + (int)value.Length;
            }
            string text = Encoding.Unicode.GetString(value.ToArray());
            if (name != "")
                command.Parameters.AddWithValue(name, text);
            else if (sql == null) //the statement comes first, then the declaration list
                sql = text;
        }

        // SQL Server would run this T-SQL as is; here database.dbo. prefixes and (max) are cut out
        // first, so that SQLite accepts the statement.
        command.CommandText = Regex.Replace(Regex.Replace(sql, @"\[[^\]]*\]\.\[dbo\]\.", ""), @"\(max\)", "", RegexOptions.IgnoreCase);
        byte done = rpc ? (byte)0xFE : (byte)0xFD;
        try
        {
            // Only the count of changed rows goes back, so a SELECT gets no result set, unlike on
            // SQL Server.
            return Done(done, 0x10, command.ExecuteNonQuery()); //DONE_COUNT
        }
        catch (SqliteException ex) //an ERROR token of class 16, then DONE_ERROR
        {
            // Every SQLite failure comes back as error number 50000, class 16, whatever SQL Server
            // would have reported.
            return Concat(Token(0xAA, Concat(BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((short)ex.Message.Length),
                Encoding.Unicode.GetBytes(ex.Message), new byte[] { 0, 0, 0, 0, 0, 0 })), Done(done, 0x02, 0));
        }
    }

    static byte[] Token(byte token, byte[] body)
    {
        return Concat(new byte[] { token, (byte)body.Length, (byte)(body.Length >> 8) }, body);
    }

    static byte[] Done(byte token, int status, long count)
    {
        return Concat(new byte[] { token, (byte)status, 0, 0, 0 }, BitConverter.GetBytes(count));
    }

    static byte[] Concat(params byte[][] parts)
    {
        List<byte> all = new List<byte>();
        foreach (byte[] part in parts)
            all.AddRange(part);
        return all.ToArray();
    }
}
