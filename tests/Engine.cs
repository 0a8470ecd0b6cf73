using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;

namespace PririRio.Capture.Tests;

/// <summary>
/// The built program as a process over a desktop file of the test's own, as a desktop app drives it:
/// commands on standard input, events read back from standard output.
/// </summary>
sealed class Engine : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("capture-").FullName;
    readonly Process process;
    readonly BlockingCollection<JsonElement> events = new();
    readonly HashSet<int> taken = new();
    public readonly List<JsonElement> Seen = new();

    public Engine(string desktop)
    {
        File.WriteAllText(Path.Combine(folder, "desktop.txt"), desktop);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Capture.dll"))
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["CAPTURE_DESKTOP"] = Path.Combine(folder, "desktop.txt");
        process = Process.Start(start)!;
        new Thread(() =>
        {
            for (string? line; (line = process.StandardOutput.ReadLine()) != null;) events.Add(JsonDocument.Parse(line).RootElement);
            events.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public string Recording => Path.Combine(folder, "rec.mp4");
    public string[] Listing => File.ReadAllLines(Recording);
    public double[] Timing => File.ReadAllBytes(Path.ChangeExtension(Recording, ".timing")).Chunk(8).Select(b => BitConverter.ToDouble(b)).ToArray();
    public string Log => File.ReadAllText(Path.ChangeExtension(Recording, ".engine.log"));

    public void Send(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Sends start with the recording file and the given members, and returns the ready event.
    /// </summary>
    public JsonElement Start(string members = "")
    {
        Send($$"""{"command":"start","file":{{JsonSerializer.Serialize(Recording)}}{{(members == "" ? "" : "," + members)}}}""");
        return Next("ready");
    }

    /// <summary>
    /// The first event of that name that no call has returned yet, in the order the program sent them.
    /// </summary>
    public JsonElement Next(string name)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        for (int at = 0; ; at++)
        {
            while (at == Seen.Count)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !events.TryTake(out var message, left))
                    throw new TimeoutException($"no {name} event; seen: {string.Join(" ", Seen)}");
                Seen.Add(message);
            }
            if (Seen[at].GetProperty("event").GetString() == name && taken.Add(at)) return Seen[at];
        }
    }

    public int Exit(bool closeInput = true)
    {
        if (closeInput) process.StandardInput.Close();
        Assert.True(process.WaitForExit(30000), "the program did not exit");
        return process.ExitCode;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        Directory.Delete(folder, true);
    }

    public static (int Width, int Height, byte[] Rgba) DecodePng(byte[] png)
    {
        int Int(int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
        int width = Int(16), height = Int(20), at = 8;
        using var data = new MemoryStream();
        for (; at < png.Length; at += 12 + Int(at))
        {
            Assert.Equal(System.IO.Hashing.Crc32.HashToUInt32(png.AsSpan(at + 4, 4 + Int(at))), (uint)Int(at + 8 + Int(at)));
            if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") data.Write(png, at + 8, Int(at));
        }
        data.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(raw);
        // Every row starts with filter byte 0, which Png.Encode always writes.
        var rows = raw.ToArray().Chunk(width * 4 + 1).ToArray();
        Assert.Equal(height, rows.Length);
        Assert.All(rows, row => Assert.Equal(0, row[0]));
        return (width, height, rows.SelectMany(row => row.Skip(1)).ToArray());
    }
}
