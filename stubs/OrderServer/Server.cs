/*
 * Stand-in for the order server (not to be had): listens on 127.0.0.1, one task a client, and
 * answers every message the client's own code sends (see the protocol the client speaks): login
 * against its user table, the client's SQL run as given on SQLite, stock (SANG JG), packing check
 * (ORD USPN), loading (ORD OBNO), picture download (R, FR, FW) and upload (F), and the
 * server-started END, WHO and PULL. Frames are STX + payload + ETX; every frame it sends is
 * encrypted with the client's Calriren and the key the client decodes. Pictures are files under
 * the data folder. It prints one line a request.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MauiOrder;
using Microsoft.Data.Sqlite;

namespace OrderServer;

public sealed class Server : IAsyncDisposable
{
    /// <summary>The key, as the client's Client constructor decodes it.</summary>
    public static readonly string Key = Calriren.FromBase64("MQAyADMANAA=");

    private const byte STX = 2, ETX = 3;
    private static readonly char cx = Calriren.cx, cx2 = Calriren.cx2, cx3 = Calriren.cx3;

    private readonly TcpListener _listener;
    private readonly List<Session> _sessions = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly object _dbLock = new();
    private readonly SqliteConnection _db;

    public string DataDir { get; }
    public string FilesDir { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public Action<string> Log { get; set; } = Console.WriteLine;

    private Server(string dataDir, int port)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        DataDir = Path.GetFullPath(dataDir);
        FilesDir = Path.Combine(DataDir, "files");
        string dbPath = Path.Combine(DataDir, "order.db");
        bool isNew = !File.Exists(dbPath);
        Directory.CreateDirectory(FilesDir);
        _db = new SqliteConnection($"Data Source={dbPath}");
        _db.Open();
        if (isNew)
        {
            string here = AppContext.BaseDirectory;
            Execute(File.ReadAllText(Path.Combine(here, "schema.sql")));
            Execute(File.ReadAllText(Path.Combine(here, "sample.sql")));
            foreach (var file in Directory.GetFiles(Path.Combine(here, "sample")))
                File.Copy(file, Path.Combine(FilesDir, Path.GetFileName(file)));
        }
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public static Server Start(string dataDir, int port = 55501, Action<string>? log = null)
    {
        var server = new Server(dataDir, port);
        if (log != null) server.Log = log;
        server._listener.Start();
        _ = server.AcceptLoop();
        server.Log($"listening on 127.0.0.1:{server.Port}, data {server.DataDir}");
        return server;
    }

    /// <summary>Runs statements of the stand-in's own (schema, sample, tests' rows) with parameters.</summary>
    public int Execute(string sql, params (string Name, object? Value)[] args)
    {
        lock (_dbLock)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>The first column of the first row.</summary>
    public object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        lock (_dbLock)
        {
            using var cmd = Command(sql, args);
            return cmd.ExecuteScalar();
        }
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    // ── server-started commands ─────────────────────────────

    public void End() => Broadcast("END" + cx + "CLOSE");
    public void Who() => Broadcast("NAME" + cx + "who" + cx + "USER");
    public void Pull(string kind, string code, string gu) =>
        Broadcast("FILE" + cx + "pull" + cx + "R" + cx + kind + cx + code + cx + gu);

    private void Broadcast(string text)
    {
        Log("all <== " + text.Replace(cx, ' '));
        Session[] sessions;
        lock (_sessions) sessions = _sessions.ToArray();
        foreach (var s in sessions) _ = s.SendAsync(text);
    }

    private async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            var session = new Session(this, tcp);
            lock (_sessions) _sessions.Add(session);
            _ = session.RunAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        Session[] sessions;
        lock (_sessions) sessions = _sessions.ToArray();
        foreach (var s in sessions) s.Close();
        await Task.Delay(50);
        lock (_dbLock) _db.Dispose();
    }

    // ── SQL ─────────────────────────────────────────────────

    /// <summary>Runs a select as given; returns the row count and the rows as the client reads them.</summary>
    private (int Count, string Data) Query(string sql, params (string Name, object? Value)[] args)
    {
        lock (_dbLock)
        {
            using var cmd = Command(sql, args);
            using var reader = cmd.ExecuteReader();
            var sb = new StringBuilder();
            sb.AppendJoin(cx2, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
            int count = 0;
            while (reader.Read())
            {
                count++;
                sb.Append(cx3);
                sb.AppendJoin(cx2, Enumerable.Range(0, reader.FieldCount).Select(i => Text(reader.GetValue(i))));
            }
            sb.Append(cx3);
            return (count, sb.ToString());
        }
    }

    private static string Text(object value) => value switch
    {
        DBNull => "",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private const string OrderLines =
        " where okey in (select okey from evmelio where xkey = $xkey) and no1 = $no1";

    // ── one connected client ────────────────────────────────

    private sealed class Session(Server server, TcpClient tcp)
    {
        private readonly NetworkStream _stream = tcp.GetStream();
        private readonly SemaphoreSlim _send = new(1, 1);
        private readonly List<byte> _buffer = new();
        private readonly string _peer = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
        /// <summary>Held from a download's F answer until the client's FW, so nothing else goes out.</summary>
        private TaskCompletionSource? _downloading;

        public void Close()
        {
            try { tcp.Close(); } catch { }
        }

        public async Task SendAsync(string text)
        {
            var wait = _downloading?.Task;
            if (wait != null) await wait;
            await SendFrameAsync(text);
        }

        private async Task SendFrameAsync(string text)
        {
            byte[] frame = Encoding.UTF8.GetBytes((char)STX + "*" + Calriren.Encrypt(text, Key) + (char)ETX);
            await _send.WaitAsync();
            try { await _stream.WriteAsync(frame); }
            catch { }
            finally { _send.Release(); }
        }

        private async Task<bool> FillAsync()
        {
            var buf = new byte[8192];
            int n;
            try { n = await _stream.ReadAsync(buf); }
            catch { return false; }
            if (n == 0) return false;
            _buffer.AddRange(buf.AsSpan(0, n).ToArray());
            return true;
        }

        private async Task<string?> ReadFrameAsync()
        {
            while (true)
            {
                int start = _buffer.IndexOf(STX);
                int end = start < 0 ? -1 : _buffer.IndexOf(ETX, start);
                if (end >= 0)
                {
                    string payload = Encoding.UTF8.GetString(_buffer.GetRange(start + 1, end - start - 1).ToArray());
                    _buffer.RemoveRange(0, end + 1);
                    return payload.StartsWith('*') ? Calriren.Decrypt(payload[1..], Key) : payload;
                }
                if (!await FillAsync()) return null;
            }
        }

        private async Task<byte[]?> ReadRawAsync(long size)
        {
            while (_buffer.Count < size)
                if (!await FillAsync()) return null;
            byte[] data = _buffer.GetRange(0, (int)size).ToArray();
            _buffer.RemoveRange(0, (int)size);
            return data;
        }

        public async Task RunAsync()
        {
            server.Log($"{_peer} connected");
            try
            {
                string? text;
                while ((text = await ReadFrameAsync()) != null)
                {
                    try { await HandleAsync(text.Split(cx)); }
                    catch (Exception ex) { server.Log($"{_peer} error: {ex.Message}"); }
                }
            }
            finally
            {
                lock (server._sessions) server._sessions.Remove(this);
                _downloading?.TrySetResult();
                Close();
                server.Log($"{_peer} closed");
            }
        }

        private void Log(string what) => server.Log($"{_peer} {what}");

        private async Task HandleAsync(string[] f)
        {
            string rc = f.ElementAtOrDefault(1) ?? "";
            switch (f[0])
            {
                case "NAME" when f.ElementAtOrDefault(3) == "LOGIN":
                    await LoginAsync(rc, f);
                    break;
                case "NAME":
                    Log("WHO: " + string.Join(' ', f.Skip(2)));
                    break;
                case "EXEC" when f.ElementAtOrDefault(2) == "SQL":
                    await SqlAsync(rc, f[3]);
                    break;
                case "EXEC" when f.ElementAtOrDefault(2) == "A":
                    await StatementAsync(rc, f[3]);
                    break;
                case "SANG" when f.ElementAtOrDefault(2) == "JG":
                    await StockAsync(rc, f[3]);
                    break;
                case "ORD" when f.ElementAtOrDefault(2) == "USPN":
                    await PackingAsync(rc, f[3]);
                    break;
                case "ORD" when f.ElementAtOrDefault(2) == "OBNO":
                    await LoadingAsync(rc, f[3]);
                    break;
                case "FILE":
                    await FileAsync(f);
                    break;
                default:
                    Log("unknown: " + string.Join(' ', f));
                    break;
            }
        }

        private async Task LoginAsync(string rc, string[] f)
        {
            string id = f.ElementAtOrDefault(5) ?? "", pw = f.ElementAtOrDefault(6) ?? "";
            int company = Calriren.Int32(f.ElementAtOrDefault(7) ?? ""), storage = Calriren.Int32(f.ElementAtOrDefault(8) ?? "");
            var (count, data) = server.Query(
                "select u.code, u.name, u.gu, c.name, s.name from users u" +
                " left join company c on c.code = $company left join storage s on s.code = $storage" +
                " where u.id = $id and u.password = $pw",
                ("$id", id), ("$pw", pw), ("$company", company), ("$storage", storage));
            if (count == 0)
            {
                Log($"LOGIN {id}: ERR");
                await SendAsync(string.Join(cx, "NAME", rc, "STORAGE", "ERR"));
                return;
            }
            var u = data.Split(cx3)[1].Split(cx2);
            Log($"LOGIN {id}: OK");
            await SendAsync(string.Join(cx, "NAME", rc, "STORAGE", "OK", id, u[0], u[1], u[2],
                company.ToString(), u[3], storage.ToString(), u[4]));
        }

        private async Task SqlAsync(string rc, string sql)
        {
            try
            {
                var (count, data) = server.Query(sql);
                Log($"SQL {rc}: {count} rows");
                await SendAsync(string.Join(cx, "EXEC", rc, "RET", count.ToString(), data));
            }
            catch (SqliteException ex)
            {
                Log($"SQL {rc}: ERR {ex.Message}");
                await SendAsync(string.Join(cx, "EXEC", rc, "ERR", ex.Message));
            }
        }

        private async Task StatementAsync(string rc, string body)
        {
            // <message> cx3 <table> cx2 <statement> cx2
            var msgRest = body.Split(cx3, 2);
            var parts = msgRest.ElementAtOrDefault(1)?.Split(cx2) ?? [];
            string sql = parts.ElementAtOrDefault(1) ?? "";
            try
            {
                int n = server.Execute(sql);
                Log($"EXEC {rc} [{msgRest[0]}]: {n} rows");
                await SendAsync(string.Join(cx, "EXEC", rc, "A", "OK", n.ToString()));
            }
            catch (SqliteException ex)
            {
                Log($"EXEC {rc}: ERR {ex.Message}");
                await SendAsync(string.Join(cx, "EXEC", rc, "A", "ERR", ex.Message));
            }
        }

        private async Task StockAsync(string rc, string body)
        {
            // <scode> cx3 <storage> cx3 <quantity> cx3 0 cx3 0 cx2
            var p = body.TrimEnd(cx2).Split(cx3);
            var args = new (string, object?)[]
            {
                ("$scode", Calriren.Int32(p[0])), ("$cno", Calriren.Int32(p[1])), ("$qty", Calriren.CalrirenVal(p[2])),
            };
            int n = server.Execute("update sangc set cjg = $qty where scode = $scode and cno = $cno", args);
            if (n == 0)
                n = server.Execute("insert into sangc (scode, cno, cbo, cjg, cjj) values ($scode, $cno, '', $qty, 0)", args);
            Log($"SANG JG {p[0]} storage {p[1]} = {p[2]}");
            await SendAsync(string.Join(cx, "SANG", rc, "JG", "OK"));
        }

        private async Task PackingAsync(string rc, string body)
        {
            // <xkey> cx3 <no1> cx3 <scode> cx3 <pck> cx3 <source> cx2 <update statement> cx2
            var parts = body.Split(cx2);
            var p = parts[0].Split(cx3);
            int n = server.Execute(parts[1] + OrderLines + " and ksc = $scode",
                ("$xkey", p[0]), ("$no1", Calriren.Int32(p[1])), ("$scode", Calriren.Int32(p[2])));
            Log($"ORD USPN {p[0]} no1 {p[1]} scode {p[2]} ({p.ElementAtOrDefault(4)}): {n} rows");
            await SendAsync(string.Join(cx, "ORD", rc, "USPN", "OK", n.ToString()));
        }

        private async Task LoadingAsync(string rc, string body)
        {
            // Xkey cx3 Okey cx3 <waybill> cx3 Sn cx3 <pck> cx3 <source> cx2 <select> cx2
            var parts = body.Split(cx2);
            var p = parts[0].Split(cx3);
            int pck = Calriren.Int32(p.ElementAtOrDefault(4) ?? "");
            var (count, data) = server.Query(parts[1]);
            var rows = data.Split(cx3);
            int changed = 0;
            for (int i = 1; i < rows.Length - 1; i++)
            {
                var r = rows[i].Split(cx2);
                changed += server.Execute("update osp set pck = $pck" + OrderLines,
                    ("$pck", pck), ("$xkey", r[0]), ("$no1", Calriren.Int32(r[1])));
            }
            Log($"ORD OBNO {p.ElementAtOrDefault(2)} pck {pck}: {count} waybills, {changed} lines");
            await SendAsync(string.Join(cx, "ORD", rc, "OBNO", count.ToString(), data));
        }

        private static string StoredName(string kind, string code, string gu) => kind switch
        {
            "SANG" => $"s{code}_{gu}.jpg",
            "GERE" => $"g{code}_{gu}.jpg",
            _ => $"map{code}.jpg",
        };

        private async Task FileAsync(string[] f)
        {
            string rc = f.ElementAtOrDefault(1) ?? "";
            // The client's ready message carries no tag: FILE FR <server path> <size> <text>
            switch (rc == "FR" ? "FR" : f.ElementAtOrDefault(2))
            {
                case "R":
                {
                    // FILE rc R <SANG|MAP> <code> <gu>: send the stored file
                    string kind = f[3], code = f[4], gu = f.ElementAtOrDefault(5) ?? "";
                    string name = kind == "SANG" ? $"s{Calriren.Int32(code):00000}_{gu}.jpg" : $"map{code}.jpg";
                    string path = Path.Combine(server.FilesDir, name);
                    if (!File.Exists(path))
                    {
                        Log($"FILE R {name}: missing");
                        await SendAsync(string.Join(cx, "FILE", rc, "E", kind, code, gu, "파일 없음: " + name));
                        return;
                    }
                    long size = new FileInfo(path).Length;
                    Log($"FILE R {name}: {size} bytes");
                    _downloading = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    await SendFrameAsync(string.Join(cx, "FILE", rc, "F", kind, path, size.ToString(), code, gu));
                    break;
                }
                case "FR":
                {
                    // FILE FR <server path> <size> <text>: the client is ready, stream the raw bytes
                    byte[] bytes = await File.ReadAllBytesAsync(f[2]);
                    await _send.WaitAsync();
                    try { await _stream.WriteAsync(bytes); }
                    finally { _send.Release(); }
                    Log($"FILE FR {Path.GetFileName(f[2])}: sent {bytes.Length} bytes");
                    break;
                }
                case "FW":
                    Log($"FILE FW {f.ElementAtOrDefault(3)}: {f.ElementAtOrDefault(5)}");
                    _downloading?.TrySetResult();
                    _downloading = null;
                    break;
                case "F":
                {
                    // FILE rc F <SANG|GERE|MAP> <client path> <size> <code> <gu>: receive the file
                    string kind = f[3], clientPath = f[4], size = f[5], code = f[6], gu = f.ElementAtOrDefault(7) ?? "";
                    await SendFrameAsync(string.Join(cx, "FILE", rc, "FR", clientPath, size));
                    byte[]? data = await ReadRawAsync(long.Parse(size));
                    if (data == null) return;
                    string name = StoredName(kind, code, gu);
                    await File.WriteAllBytesAsync(Path.Combine(server.FilesDir, name), data);
                    Log($"FILE F {name}: stored {data.Length} bytes");
                    await SendFrameAsync(string.Join(cx, "FILE", rc, "FW", clientPath, size));
                    break;
                }
                case "E":
                    Log("FILE E " + string.Join(' ', f.Skip(3)));
                    break;
            }
        }
    }
}
