using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using InstrumentStudio.Core;

namespace InstrumentStudio.Tests;

[Collection("process-wide")]
public class DebugHubTests
{
    static JsonElement Next(StreamReader reader, string ev)
    {
        while (true)
        {
            var line = reader.ReadLine() ?? throw new EndOfStreamException("the hub closed the connection");
            var message = JsonDocument.Parse(line).RootElement;
            if (message.GetProperty("ev").GetString() == ev) return message;
        }
    }

    // VS Code's adapter connects, sets a breakpoint, and the instrument's Lua stops there.
    [Fact]
    public async Task TheDebuggerStopsAtABreakpointAnswersEvalAndContinues()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var free = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        if (!LuaDebugHub.IsListening) LuaDebugHub.PreferredPort = free;
        LuaDebugHub.Start();
        Assert.True(LuaDebugHub.IsListening);

        using var temp = new TempFolder();
        var lib = "probe_" + Guid.NewGuid().ToString("N")[..8] + ".lua";
        var root = TempFolder.Instrument(temp, "dbg", "after = probe_value + 1\n");
        var libFile = temp.Write("dbg/lib/" + lib, "local speed = 120\nprobe_value = speed\n");

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, LuaDebugHub.Port);
        using var stream = client.GetStream();
        stream.ReadTimeout = 10000;
        using var reader = new StreamReader(stream);
        using var writer = new StreamWriter(stream) { AutoFlush = true };
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!LuaDebugHub.IsClientConnected && DateTime.UtcNow < until) await Task.Delay(10);

        await writer.WriteLineAsync("""{"cmd":"eval","id":7,"expr":"speed"}""");
        var early = Next(reader, "eval");
        Assert.Equal((7, false, "not paused"), (early.GetProperty("id").GetInt32(), early.GetProperty("ok").GetBoolean(), early.GetProperty("value").GetString()));

        await writer.WriteLineAsync(JsonSerializer.Serialize(new { cmd = "breakpoints", path = libFile, lines = new[] { 2 } }));
        await writer.WriteLineAsync("""{"cmd":"ready"}""");
        until = DateTime.UtcNow.AddSeconds(5);
        while (!LuaDebugHub.IsSessionReady && DateTime.UtcNow < until) await Task.Delay(10);

        // A Lua state runs on the thread that made it: the instrument's own thread, as in the studio.
        var load = Task.Run(() =>
        {
            using var host = new LuaInstrumentHost(PackageLoader.ReadInfo(PackageLoader.Open(root)), new SimBus());
            host.Load();
            return host.Script.Globals.Get("after").Number;
        });
        try
        {
            var stopped = Next(reader, "stopped");
            Assert.Equal(("breakpoint", 2), (stopped.GetProperty("reason").GetString(), stopped.GetProperty("line").GetInt32()));
            Assert.EndsWith(lib, stopped.GetProperty("file").GetString());
            Assert.Contains(stopped.GetProperty("locals").EnumerateArray(), v => v.GetProperty("name").GetString() == "speed");

            await writer.WriteLineAsync("""{"cmd":"eval","id":8,"expr":"speed"}""");
            var eval = Next(reader, "eval");
            Assert.True(eval.GetProperty("ok").GetBoolean());
            Assert.Contains("120", eval.GetProperty("value").GetString());
        }
        finally
        {
            await writer.WriteLineAsync(JsonSerializer.Serialize(new { cmd = "breakpoints", path = libFile, lines = Array.Empty<int>() }));
            await writer.WriteLineAsync("""{"cmd":"continue"}""");
        }
        Assert.Equal(121, await load.WaitAsync(TimeSpan.FromSeconds(10)));

        client.Close();
        until = DateTime.UtcNow.AddSeconds(5);
        while (LuaDebugHub.IsClientConnected && DateTime.UtcNow < until) await Task.Delay(10);
        Assert.False(LuaDebugHub.IsClientConnected);
    }
}
