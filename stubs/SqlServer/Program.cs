// Stand-in for Microsoft SQL Server, which can't be had here: a TDS 7.4 server on 127.0.0.1 that runs the
// T-SQL the project sends (see TSql.cs) on a SQLite database file. PRELOGIN answers encryption not
// supported, LOGIN7 is accepted, SQL batches and RPC sp_executesql run, results come back as
// COLMETADATA/ROW/DONE tokens and failures as ERROR tokens.
// Usage: SqlServer <port> <database file> [script.sql ...]   (scripts run at start, GO between batches)
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class Program
{
    const int PacketSize = 4096;
    static TSqlEngine engine;

    public static int Main(string[] args)
    {
        engine = new TSqlEngine(args[1]);
        foreach (string script in args.Skip(2))
        {
            try
            {
                engine.RunScript(File.ReadAllText(script));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(script + ": " + e.Message);
                return 1;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(stream, out type);
                    if (message == null)
                    {
                        return;
                    }
                    byte[] reply;
                    switch (type)
                    {
                        case 0x12: reply = PreloginReply(); break;
                        // Any LOGIN7 is accepted without checking the user name or password,
                        // whereas SQL Server answers a failed login with error 18456 and closes
                        // the connection.
                        case 0x10: reply = LoginReply(); break;
                        case 0x01: reply = Batch(message); break;
                        case 0x03: reply = Rpc(message); break;
                        case 0x06: reply = Done(0xFD, 0x0020, 0, 0); break;
                        // Other message types, transaction manager requests among them, get an
                        // error here, whereas SQL Server carries those requests out.
                        default: reply = ErrorReply("Unsupported TDS message type " + type, 0xFD); break;
                    }
                    Send(stream, reply);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    static byte[] ReadMessage(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        type = 0;
        while (true)
        {
            byte[] header = ReadExactly(stream, 8);
            if (header == null)
            {
                return null;
            }
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] body = ReadExactly(stream, length - 8);
            if (body == null)
            {
                return null;
            }
            message.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0)
            {
                return message.ToArray();
            }
        }
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
            {
                return null;
            }
            read += n;
        }
        return buffer;
    }

    static void Send(Stream stream, byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int chunk = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            byte[] packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)((chunk + 8) & 0xFF);
            // The SPID bytes of the header stay zero, whereas SQL Server puts the session's id in
            // each packet header.
            packet[6] = packetId++;
            Buffer.BlockCopy(data, offset, packet, 8, chunk);
            stream.Write(packet, 0, packet.Length);
            offset += chunk;
        }
        while (offset < data.Length);
        stream.Flush();
    }

    static byte[] PreloginReply()
    {
        // Options: VERSION (6 bytes), ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off).
        byte[][] values = { new byte[] { 16, 0, 0x10, 0x00, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var w = new MemoryStream();
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            w.WriteByte((byte)i);
            w.WriteByte((byte)(offset >> 8));
            w.WriteByte((byte)offset);
            w.WriteByte((byte)(values[i].Length >> 8));
            w.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        w.WriteByte(0xFF);
        foreach (byte[] value in values)
        {
            w.Write(value, 0, value.Length);
        }
        return w.ToArray();
    }

    static byte[] LoginReply()
    {
        var w = new BinaryWriter(new MemoryStream());
        // The database is always reported as Backend, whatever LOGIN7 asked for, whereas SQL
        // Server switches to the database the login names or to the login's default database.
        EnvChange(w, 1, BVarChar("Backend"), BVarChar("master"));
        EnvChange(w, 7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
        var ack = new BinaryWriter(new MemoryStream());
        ack.Write((byte)1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write(new byte[] { 16, 0, 0x10, 0x00 });
        byte[] ackBytes = ((MemoryStream)ack.BaseStream).ToArray();
        w.Write((byte)0xAD);
        w.Write((ushort)ackBytes.Length);
        w.Write(ackBytes);
        // The packet size is fixed at 4096, whereas SQL Server adopts the size the client requests
        // in LOGIN7, within its limits.
        EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
        w.Write(Done(0xFD, 0, 0, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static byte[] BVarChar(string s)
    {
        byte[] text = Encoding.Unicode.GetBytes(s);
        return new[] { (byte)s.Length }.Concat(text).ToArray();
    }

    static byte[] Done(byte token, ushort status, ushort command, long rows)
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(rows);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static byte[] ErrorReply(string message, byte doneToken)
    {
        var w = new BinaryWriter(new MemoryStream());
        WriteError(w, message);
        w.Write(Done(doneToken, 0x0002, 0, 0));
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void WriteError(BinaryWriter w, string message)
    {
        var e = new BinaryWriter(new MemoryStream());
        // Every error carries number 50000, state 1 and severity 16, whereas SQL Server reports
        // each error's own number, state and severity.
        e.Write(50000);
        e.Write((byte)1);
        e.Write((byte)16);
        e.Write((ushort)message.Length);
        e.Write(Encoding.Unicode.GetBytes(message));
        e.Write(BVarChar("127.0.0.1"));
        e.Write(BVarChar(""));
        e.Write(1);
        byte[] body = ((MemoryStream)e.BaseStream).ToArray();
        w.Write((byte)0xAA);
        w.Write((ushort)body.Length);
        w.Write(body);
    }

    static byte[] Batch(byte[] message)
    {
        int headers = BitConverter.ToInt32(message, 0);
        string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
        return Run(sql, new Dictionary<string, object>(), false);
    }

    static byte[] Rpc(byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.ReadBytes(r.ReadInt32() - 4);
        ushort nameLength = r.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var values = new List<KeyValuePair<string, object>>();
        try
        {
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
        }
        catch (NotSupportedException e)
        {
            return ErrorReply(e.Message, 0xFE);
        }
        // Only sp_executesql runs, whereas SQL Server also executes any other stored procedure the
        // request names, either by name or by one of its special procedure ids.
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
        {
            return ErrorReply("Could not find stored procedure '" + procedure + "'.", 0xFE);
        }
        var parameters = new Dictionary<string, object>();
        foreach (var value in values.Skip(2))
        {
            parameters[value.Key.TrimStart('@').ToLowerInvariant()] = value.Value;
        }
        return Run((string)values[0].Value, parameters, true);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26:
            case 0x68:
            case 0x6D:
            case 0x6F:
            {
                r.ReadByte();
                int length = r.ReadByte();
                if (length == 0)
                {
                    return null;
                }
                byte[] data = r.ReadBytes(length);
                if (type == 0x68)
                {
                    return data[0] != 0 ? 1L : 0L;
                }
                if (type == 0x6D)
                {
                    return length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                }
                if (type == 0x6F)
                {
                    var day = new DateTime(1900, 1, 1).AddDays(length == 4 ? BitConverter.ToUInt16(data, 0) : BitConverter.ToInt32(data, 0));
                    return length == 4 ? day.AddMinutes(BitConverter.ToUInt16(data, 2)) : day.AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
                }
                return length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data, 0) : length == 4 ? BitConverter.ToInt32(data, 0) : BitConverter.ToInt64(data, 0);
            }
            case 0xE7:
            case 0xEF:
            case 0xA7:
            case 0xAF:
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                byte[] data = max == 0xFFFF ? ReadPlp(r) : ReadUShortData(r);
                if (data == null)
                {
                    return null;
                }
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            case 0x63:
            {
                r.ReadInt32();
                r.ReadBytes(5);
                int length = r.ReadInt32();
                return length < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }
    }

    static byte[] ReadUShortData(BinaryReader r)
    {
        ushort length = r.ReadUInt16();
        return length == 0xFFFF ? null : r.ReadBytes(length);
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        ulong total = r.ReadUInt64();
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var data = new MemoryStream();
        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
        {
            data.Write(r.ReadBytes((int)chunk));
        }
        return data.ToArray();
    }

    static byte[] Run(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        var w = new BinaryWriter(new MemoryStream());
        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        var results = new List<TSqlResult>();
        string error = null;
        try
        {
            engine.Execute(sql, parameters, results);
        }
        catch (Exception e)
        {
            error = e.Message;
        }
        {
            for (int i = 0; i < results.Count; i++)
            {
                TSqlResult result = results[i];
                bool more = rpc || error != null || i < results.Count - 1;
                if (result.Columns != null)
                {
                    WriteResultSet(w, result);
                }
                w.Write(Done(doneToken, (ushort)(0x0010 | (more ? 0x0001 : 0)), (ushort)(result.Columns != null ? 0xC1 : 0), result.Rows != null ? result.Rows.Count : result.RowsAffected));
            }
        }
        if (error != null)
        {
            WriteError(w, error);
        }
        if (rpc)
        {
            // The return status is 0 even after an error, whereas SQL Server's sp_executesql
            // returns a non-zero status when it fails.
            w.Write((byte)0x79);
            w.Write(0);
            w.Write(Done(0xFE, (ushort)(error != null ? 0x0002 : 0), 0, 0));
        }
        else if (error != null || results.Count == 0)
        {
            w.Write(Done(0xFD, (ushort)(error != null ? 0x0002 : 0), 0, 0));
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    static void WriteResultSet(BinaryWriter w, TSqlResult result)
    {
        w.Write((byte)0x81);
        w.Write((ushort)result.Columns.Count);
        foreach (TSqlColumn column in result.Columns)
        {
            w.Write(0);
            w.Write((ushort)0x0001);
            // Column types other than int, bit, float and datetime all go out as one long Unicode
            // text type, whereas SQL Server describes each column with its own declared type.
            switch (column.Type)
            {
                case "int": w.Write((byte)0x26); w.Write((byte)column.Size); break;
                case "bit": w.Write((byte)0x68); w.Write((byte)1); break;
                case "float": w.Write((byte)0x6D); w.Write((byte)8); break;
                case "datetime": w.Write((byte)0x6F); w.Write((byte)8); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
            }
            w.Write(BVarChar(column.Name));
        }
        foreach (object[] row in result.Rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                TSqlColumn column = result.Columns[i];
                switch (column.Type)
                {
                    case "int":
                        w.Write((byte)(value == null ? 0 : column.Size));
                        if (value != null)
                        {
                            if (column.Size == 4) w.Write((int)(long)value); else w.Write((long)value);
                        }
                        break;
                    case "bit":
                        w.Write((byte)(value == null ? 0 : 1));
                        if (value != null) w.Write((bool)value ? (byte)1 : (byte)0);
                        break;
                    case "float":
                        w.Write((byte)(value == null ? 0 : 8));
                        if (value != null) w.Write((double)value);
                        break;
                    case "datetime":
                        w.Write((byte)(value == null ? 0 : 8));
                        if (value != null)
                        {
                            DateTime time = (DateTime)value;
                            w.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                            w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                        }
                        break;
                    default:
                        if (value == null)
                        {
                            w.Write(ulong.MaxValue);
                        }
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes((string)value);
                            w.Write((ulong)text.Length);
                            if (text.Length > 0)
                            {
                                w.Write((uint)text.Length);
                                w.Write(text);
                            }
                            w.Write(0u);
                        }
                        break;
                }
            }
        }
    }
}
