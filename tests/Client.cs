using System.Text;
using AldaNix;

namespace AldaNix.Tests;

/// <summary>
/// Does a controlling client's part: writes a configuration, creates the emulator from it, sends
/// command lines and waits for the replies raised through DataReceived. Status and connection
/// events are written into the same transcript, in brackets.
/// </summary>
internal sealed class Client
{
    private readonly StringBuilder _received = new();

    public Client(string json = JobTests.Config)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        Emulator = new TesiraEmulator(path);
        Emulator.SetMessageDelay(0);
        Emulator.DataReceived += (_, e) => Record(e.Data);
        Emulator.StatusChanged += (_, e) => Record($"[{e.Status}]");
        Emulator.ConnectionChanged += (_, e) => Record($"[connected {e.IsConnected}]");
    }

    private void Record(string text)
    {
        lock (_received) _received.Append(text);
    }

    public TesiraEmulator Emulator { get; }

    public string Received
    {
        get { lock (_received) return _received.ToString(); }
    }

    /// <summary>
    /// Sends one command line and returns what arrives after it, once each expected text is there.
    /// </summary>
    public string Ask(string line, params string[] expected)
    {
        var start = Received.Length;
        Emulator.Send(line + "\n");
        return WaitFor(start, expected);
    }

    public string WaitFor(int start, params string[] expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string text;
        while (!expected.All((text = Received[start..]).Contains) && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        foreach (var e in expected)
            Assert.Contains(e, text);
        return text;
    }
}
