// Stand-in for the Eye Tribe tracker's server, for machines with no tracker: it answers what
// EyeTribeTCP sends (the push request and heartbeats) on 127.0.0.1:6555 and pushes the gaze typed on
// standard input, one line each "X Y FIX STATE" (e.g. "960 540 true 7"). It ends at the end of input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

static class EyeTribeServer
{
    // push を要求したクライアントの送信先
    static readonly List<StreamWriter> pushed = new List<StreamWriter>();

    static void Main()
    {
        var listener = new TcpListener(IPAddress.Loopback, 6555);
        listener.Start();
        var accept = new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                var serve = new Thread(() => Serve(client));
                serve.IsBackground = true;
                serve.Start();
            }
        });
        accept.IsBackground = true;
        accept.Start();
        Console.Error.WriteLine("EyeTribeServer: 127.0.0.1:6555, type X Y FIX STATE");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 4
                || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !bool.TryParse(p[2], out var fix)
                || !int.TryParse(p[3], out var state))
            {
                Console.Error.WriteLine("expected: X Y FIX STATE, e.g. 960 540 true 7");
                continue;
            }
            string frame = string.Format(CultureInfo.InvariantCulture,
                "{{\"category\":\"tracker\",\"request\":\"get\",\"statuscode\":200,\"values\":{{\"frame\":" +
                "{{\"avg\":{{\"x\":{0},\"y\":{1}}},\"fix\":{2},\"state\":{3}}}}}}}",
                x, y, fix ? "true" : "false", state);
            lock (pushed)
                foreach (var w in pushed.ToArray())
                    Write(w, frame);
        }
    }

    /// <summary>
    /// Reads one client's requests line by line and answers each, until it disconnects.
    /// </summary>
    static void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        var reader = new StreamReader(stream);
        var writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
        string line;
        try
        {
            while ((line = reader.ReadLine()) != null)
            {
                using var request = JsonDocument.Parse(line);
                var root = request.RootElement;
                string category = root.TryGetProperty("category", out var c) ? c.GetString() : null;
                if (category == "heartbeat")
                {
                    lock (pushed) Write(writer, "{\"category\":\"heartbeat\",\"statuscode\":200}");
                }
                else if (category == "tracker" && root.TryGetProperty("request", out var r) && r.GetString() == "set")
                {
                    lock (pushed)
                    {
                        Write(writer, "{\"category\":\"tracker\",\"request\":\"set\",\"statuscode\":200}");
                        if (root.TryGetProperty("values", out var v) && v.TryGetProperty("push", out var push)
                            && push.ValueKind == JsonValueKind.True && !pushed.Contains(writer))
                            pushed.Add(writer);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            Console.Error.WriteLine("EyeTribeServer: client dropped: " + ex.Message);
        }
        lock (pushed) pushed.Remove(writer);
        client.Close();
    }

    // Writes one line; a client that is gone is dropped from the push list.
    static void Write(StreamWriter writer, string line)
    {
        try { writer.WriteLine(line); }
        catch (IOException) { pushed.Remove(writer); }
    }
}
