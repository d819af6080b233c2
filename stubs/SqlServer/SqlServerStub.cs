// Stands in for SQL Server, which cannot run on these machines. A plain stand-in: an in-process TDS 7.4
// responder on 127.0.0.1 that evaluates no SQL. It logs in System.Data.SqlClient and Microsoft.Data.SqlClient
// (Encrypt=False, no TLS), records every statement with its parameters, answers with the rows or errors a test
// registered for a regex, and plays Service Broker query notifications: a request carrying a notification header
// becomes a subscription, Change(table) queues a QueryNotification message for each subscription naming the
// table, and WAITFOR (RECEIVE ... FROM [queue]), TIMEOUT n returns that queue's messages.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Platform.Stubs.SqlServer;

/// <summary>A statement the stand-in received: SQL text (or procedure name) and its parameters by name.</summary>
public sealed record SqlStatement(string Database, string Sql, IReadOnlyDictionary<string, object> Parameters);

/// <summary>A query-notification subscription: NotifyId, options ("Service=...") and the statement text.</summary>
public sealed record SqlSubscription(string Id, string Options, string Sql);

public sealed class SqlServerStub : IDisposable
{
    public const string QueryNotificationType = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification";
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    static readonly Regex WaitFor = new(@"^\s*WAITFOR\s*\(\s*RECEIVE\b.*?\bFROM\s+\[((?:[^\]]|\]\])+)\].*?\)\s*,\s*TIMEOUT\s+(\d+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly string[] BrokerColumns = ["message_type_name", "message_body", "message_enqueue_time"];
    static readonly object[] BrokerTypes = ["", Array.Empty<byte>(), DateTime.MinValue];

    sealed record Reply(Regex Pattern, string[] Columns, object[][] Rows, (int Number, string Message)? Error);

    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly List<TcpClient> clients = new();
    readonly List<SqlStatement> statements = new();
    readonly List<SqlSubscription> subscriptions = new();
    readonly List<Reply> replies = new();
    readonly Dictionary<string, List<object[]>> queues = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> services = new(StringComparer.OrdinalIgnoreCase);
    TaskCompletionSource queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
    long transactions;

    public SqlServerStub(string database = "StubDb") { Database = database; listener.Start(); _ = AcceptAsync(); }

    public string Database { get; }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>SQL login (any user/password is accepted); Encrypt=False is required, Pooling=False keeps no connection past a test.</summary>
    public string ConnectionString => $"Data Source=127.0.0.1,{Port};Initial Catalog={Database};User ID=sa;Password=stub;Encrypt=False;Pooling=False";

    public IReadOnlyList<SqlStatement> Statements { get { lock (statements) return statements.ToArray(); } }
    public IReadOnlyList<SqlSubscription> Subscriptions { get { lock (subscriptions) return subscriptions.ToArray(); } }

    /// <summary>Statements matching the regex (any statement kind, case-insensitive; the latest registration wins) return these rows.</summary>
    public void Answer(string pattern, string[] columns, params object[][] rows) => Add(new(Rx(pattern), columns, rows, null));
    /// <summary>Statements matching the regex fail with a SQL error (class 16).</summary>
    public void Fail(string pattern, int number, string message) => Add(new(Rx(pattern), null, [], (number, message)));
    /// <summary>Like CREATE SERVICE [service] ON QUEUE [queue]: notifications for the service go to that queue (else to a queue of the service's name).</summary>
    public void BindService(string service, string queue) { lock (queues) services[service] = queue; }

    /// <summary>Puts a broker message (message_type_name, message_body, enqueue time now) on a queue.</summary>
    public void Enqueue(string queue, string messageType, byte[] body)
    {
        lock (queues)
        {
            if (!queues.TryGetValue(queue, out var list)) queues[queue] = list = new();
            list.Add([messageType, body, DateTime.Now]);
            queued.SetResult(); queued = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>Fires (and removes) every subscription whose SQL names the table; returns how many fired.</summary>
    public int Change(string table, string info = "insert", string type = "change", string source = "data")
    {
        var names = new Regex(@"(?<!\w)" + Regex.Escape(table.Replace("[", "").Replace("]", "")) + @"(?!\w)", RegexOptions.IgnoreCase);
        SqlSubscription[] fired;
        lock (subscriptions) subscriptions.RemoveAll((fired = subscriptions.Where(s => names.IsMatch(s.Sql.Replace("[", "").Replace("]", ""))).ToArray()).Contains);
        XNamespace qn = QueryNotificationType;
        foreach (var s in fired)
        {
            var xml = new XElement(qn + "QueryNotification", new XAttribute(XNamespace.Xmlns + "qn", qn), new XAttribute("id", 0),
                new XAttribute("type", type), new XAttribute("source", source), new XAttribute("info", info), new XElement(qn + "Message", s.Id));
            string service = Regex.Match(s.Options, @"service=([^;]*)", RegexOptions.IgnoreCase).Groups[1].Value, queue;
            lock (queues) queue = services.GetValueOrDefault(service, service);
            Enqueue(queue, QueryNotificationType, [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(xml.ToString(SaveOptions.DisableFormatting))]);
        }
        return fired.Length;
    }

    public void Dispose() { listener.Stop(); lock (clients) foreach (var c in clients.ToArray()) c.Dispose(); }

    void Add(Reply reply) { lock (replies) replies.Add(reply); }
    static Regex Rx(string pattern) => new(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

    async Task AcceptAsync()
    {
        try { while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync()); } catch (Exception) { } // the listener was stopped
    }

    async Task ServeAsync(TcpClient client)
    {
        lock (clients) clients.Add(client);
        var s = client.GetStream(); client.NoDelay = true;
        int size = 4096; string db = "master"; byte[] tx = [];
        try
        {
            var next = ReadAsync(s);
            while (await next is { } m)
            {
                next = ReadAsync(s);
                var r = new BinaryReader(new MemoryStream(m.Data));
                var w = new BinaryWriter(new MemoryStream());
                int sendSize = size;
                switch (m.Type)
                {
                    case 0x12: // PRELOGIN: VERSION 16.0.1000, ENCRYPTION NOT_SUP, INSTOPT "", MARS off
                        w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 3, 0xE8, 0, 0, 2, 0, 0 }); break;
                    case 0x10: // LOGIN7: requested packet size at 8, database offset/length at 68
                        r.BaseStream.Position = 8; int want = r.ReadInt32();
                        r.BaseStream.Position = 68; int at = r.ReadUInt16(), chars = r.ReadUInt16();
                        db = chars == 0 ? "master" : Encoding.Unicode.GetString(m.Data, at, chars * 2);
                        size = want == 0 ? 4096 : Math.Clamp(want, 512, 32767);
                        Env(w, 1, B(db), B("master"));
                        Env(w, 7, [5, .. Collation], [0]);
                        w.Write((byte)0xAD); w.Write((ushort)(9 + B("SqlServerStub").Length)); w.Write((byte)1); // LOGINACK: SQL_TSQL, TDS 7.4, name, 16.0.1000
                        w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write(B("SqlServerStub")); w.Write(new byte[] { 16, 0, 3, 0xE8 });
                        Env(w, 4, B(size.ToString(CultureInfo.InvariantCulture)), B("4096")); Done(w, 0xFD, 0, 0); break;
                    case 0x0E: // transaction manager: 5 begin, 7 commit, 8 rollback
                        Headers(r); int request = r.ReadUInt16();
                        Record(db, request switch { 5 => "BEGIN TRANSACTION", 7 => "COMMIT TRANSACTION", 8 => "ROLLBACK TRANSACTION", _ => "TRANSACTION REQUEST " + request }, new());
                        if (request == 5) Env(w, 8, [8, .. tx = BitConverter.GetBytes(Interlocked.Increment(ref transactions))], [0]);
                        else if (request is 7 or 8 && tx.Length > 0) { Env(w, (byte)(request + 2), [0], [8, .. tx]); tx = []; }
                        Done(w, 0xFD, 0, 0); break;
                    case 0x01: // SQL batch
                        var notify = Headers(r); int from = (int)r.BaseStream.Position;
                        if (!await ExecuteAsync(w, db, Encoding.Unicode.GetString(m.Data, from, m.Data.Length - from), new(), notify, false, next)) continue; break;
                    case 0x03: // RPC: sp_executesql (proc id 10) with @stmt, @params, values
                        notify = Headers(r); r.ReadBytes(6); // 0xFFFF, proc id, option flags
                        var values = new List<(string Name, object Value)>();
                        while (r.BaseStream.Position < m.Data.Length && m.Data[r.BaseStream.Position] is not (0xFF or 0x80))
                        { string name = Str(r, r.ReadByte()); r.ReadByte(); values.Add((name, Value(r))); } // name, status flags, value
                        var ps = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
                        if (!await ExecuteAsync(w, db, (string)values[0].Value, ps, notify, true, next)) continue; break;
                    case 0x06: Done(w, 0xFD, 0x20, 0); break; // attention: acknowledge
                    default: return;
                }
                await SendAsync(s, ((MemoryStream)w.BaseStream).ToArray(), sendSize);
            }
        }
        catch (Exception) { } // a broken connection ends its session
        finally { lock (clients) clients.Remove(client); client.Dispose(); }
    }

    /// <summary>Writes the answer; false when an attention (client cancel) came first, which is then acknowledged.</summary>
    async Task<bool> ExecuteAsync(BinaryWriter w, string db, string sql, Dictionary<string, object> ps, (string Id, string Options)? notify, bool rpc, Task next)
    {
        Record(db, sql, ps);
        if (notify is { } n) lock (subscriptions) subscriptions.Add(new(n.Id, n.Options, sql));
        long count = 1; ushort status = 0x10;
        var wait = WaitFor.Match(sql);
        Reply reply; lock (replies) reply = wait.Success ? null : replies.LastOrDefault(a => a.Pattern.IsMatch(sql));
        if (wait.Success)
        {
            var rows = await ReceiveAsync(wait.Groups[1].Value.Replace("]]", "]"), int.Parse(wait.Groups[2].Value, CultureInfo.InvariantCulture), next);
            if (rows is null) return false;
            count = Result(w, BrokerColumns, rows, BrokerTypes);
        }
        else if (reply?.Error is { } e)
        {
            byte[] text = [.. BitConverter.GetBytes((ushort)e.Message.Length), .. Encoding.Unicode.GetBytes(e.Message), .. B("SqlServerStub"), 0, 1, 0, 0, 0];
            w.Write((byte)0xAA); w.Write((ushort)(6 + text.Length)); w.Write(e.Number); w.Write((byte)1); w.Write((byte)16); w.Write(text); // state 1, class 16, line 1
            (count, status) = (0, 2);
        }
        else if (reply?.Columns is { } columns) count = Result(w, columns, reply.Rows);
        else if (Regex.IsMatch(sql, @"^\s*SELECT\b", RegexOptions.IgnoreCase)) count = Result(w, [""], []);
        if (rpc) { Done(w, 0xFF, status, count); w.Write((byte)0x79); w.Write(0); Done(w, 0xFE, (ushort)(status & 2), 0); }
        else Done(w, 0xFD, status, count);
        return true;
    }

    async Task<object[][]> ReceiveAsync(string queue, int timeout, Task next)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeout);
        while (true)
        {
            Task signal;
            lock (queues) if (queues.Remove(queue, out var list)) return list.ToArray(); else signal = queued.Task;
            int left = (int)Math.Ceiling((until - DateTime.UtcNow).TotalMilliseconds);
            if (left <= 0) return [];
            if (await Task.WhenAny(signal, next, Task.Delay(left)) == next) return null;
        }
    }

    void Record(string db, string sql, Dictionary<string, object> ps) { lock (statements) statements.Add(new(db, sql, ps)); }

    static long Result(BinaryWriter w, string[] columns, object[][] rows, object[] types = null)
    {
        var samples = columns.Select((_, c) => rows.Select(x => x[c]).FirstOrDefault(v => v is not null) ?? types?[c]).ToArray();
        w.Write((byte)0x81); w.Write((ushort)columns.Length);
        for (int c = 0; c < columns.Length; c++)
        {
            w.Write(0); w.Write((ushort)1); // user type, flags: nullable
            w.Write(samples[c] switch
            {
                int => [0x26, 4], long => [0x26, 8], DateTime => [0x2A, 7],
                byte[] => [0xA5, 0xFF, 0xFF], _ => (byte[])[0xE7, 0xFF, 0xFF, .. Collation], // (n)varchar(max) go as PLP
            }); w.Write(B(columns[c]));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int c = 0; c < columns.Length; c++)
            {
                object v = row[c], t = samples[c];
                if (t is null or string or byte[])
                {
                    if (v is null) { w.Write(ulong.MaxValue); continue; }
                    var b = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    w.Write((ulong)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0); // PLP: total, chunk, end
                }
                else if (v is null) w.Write((byte)0);
                else
                {
                    byte[] d = t switch
                    {
                        int => BitConverter.GetBytes(Convert.ToInt32(v)), long => BitConverter.GetBytes(Convert.ToInt64(v)),
                        _ => DateTime2(Convert.ToDateTime(v).Ticks),
                    };
                    w.Write((byte)d.Length); w.Write(d);
                }
            }
        }
        return rows.Length;
    }

    static byte[] DateTime2(long ticks) => [.. BitConverter.GetBytes(ticks % TimeSpan.TicksPerDay)[..5], .. BitConverter.GetBytes(ticks / TimeSpan.TicksPerDay)[..3]];

    /// <summary>An RPC parameter value (TYPE_INFO then data): nvarchar, varbinary, int/bigint, bit, datetime, datetimeoffset.</summary>
    static object Value(BinaryReader r)
    {
        byte t = r.ReadByte();
        if (t is 0xE7 or 0xA5) // nvarchar, varbinary
        {
            int max = r.ReadUInt16();
            if (t == 0xE7) r.ReadBytes(5); // collation
            byte[] b = max == 0xFFFF ? Plp(r) : r.ReadUInt16() is var length && length == 0xFFFF ? null : r.ReadBytes(length);
            return b is null || t == 0xA5 ? b : Encoding.Unicode.GetString(b);
        }
        int scale = r.ReadByte(); // the maximum length, or the scale of a datetimeoffset
        int n = r.ReadByte(); var d = r.ReadBytes(n);
        if (n == 0) return null;
        long Le(int at, int count) { long v = 0; for (int i = count - 1; i >= 0; i--) v = v << 8 | d[at + i]; return v; }
        return t switch
        {
            0x26 => n == 4 ? (int)Le(0, 4) : (object)Le(0, 8),
            0x68 => d[0] != 0,
            0x6F => new DateTime(1900, 1, 1).AddDays((int)Le(0, 4)).AddTicks(Le(4, 4) * 100000 / 3),
            0x2B => new DateTimeOffset(new DateTime(Le(n - 5, 3) * TimeSpan.TicksPerDay + Le(0, n - 5) * (long)Math.Pow(10, 7 - scale)).AddMinutes((short)Le(n - 2, 2)), TimeSpan.FromMinutes((short)Le(n - 2, 2))),
            _ => throw new NotSupportedException($"TDS type 0x{t:X2}"),
        };
    }

    static byte[] Plp(BinaryReader r) // total length (all ones: null), chunks, zero
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var m = new MemoryStream(); for (uint n; (n = r.ReadUInt32()) > 0;) m.Write(r.ReadBytes((int)n)); return m.ToArray();
    }

    /// <summary>ALL_HEADERS; returns the query-notification header (type 1) if present.</summary>
    static (string Id, string Options)? Headers(BinaryReader r)
    {
        long end = r.ReadUInt32(); (string, string)? notify = null;
        while (r.BaseStream.Position < end)
        {
            long next = r.BaseStream.Position + r.ReadUInt32();
            if (r.ReadUInt16() == 1) notify = (Str(r, r.ReadUInt16() / 2), Str(r, r.ReadUInt16() / 2));
            r.BaseStream.Position = next;
        }
        return notify;
    }

    static string Str(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
    static byte[] B(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
    static void Env(BinaryWriter w, byte type, byte[] value, byte[] old) { w.Write((byte)0xE3); w.Write((ushort)(1 + value.Length + old.Length)); w.Write(type); w.Write(value); w.Write(old); }
    static void Done(BinaryWriter w, byte token, ushort status, long count) { w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(count); }

    static async Task<(byte Type, byte[] Data)?> ReadAsync(Stream s)
    {
        var data = new MemoryStream(); var h = new byte[8];
        try
        {
            do // packets: type, status (1 = end of message), length (big-endian, with the header), spid, id, window
            {
                await s.ReadExactlyAsync(h);
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                await s.ReadExactlyAsync(body); data.Write(body);
            } while ((h[1] & 1) == 0);
            return (h[0], data.ToArray());
        }
        catch (Exception) { return null; }
    }

    static async Task SendAsync(Stream s, byte[] data, int size)
    {
        int at = 0; byte id = 1;
        do
        {
            int n = Math.Min(size - 8, data.Length - at);
            await s.WriteAsync((byte[])[4, (byte)(at + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0, .. data.AsSpan(at, n)]);
            at += n;
        } while (at < data.Length);
    }
}
