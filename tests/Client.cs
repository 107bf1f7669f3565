using System.Text;

namespace AldaNix.Tests;

/// <summary>
/// Does a controlling client's part: writes a configuration, creates the emulator from it, sends
/// command lines and waits for the replies raised through DataReceived. Status and connection
/// events are written into the same transcript, in brackets.
/// </summary>
internal sealed class Client
{
    private readonly StringBuilder _received = new();

    public Client()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, JobTests.Config);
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
    /// Sends one command line and returns what arrives after it, once the expected text is there.
    /// </summary>
    public string Ask(string line, string expected)
    {
        var start = Received.Length;
        Emulator.Send(line + "\n");
        return WaitFor(start, expected);
    }

    public string WaitFor(int start, string expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string text;
        while (!(text = Received[start..]).Contains(expected) && DateTime.UtcNow < deadline)
            Thread.Sleep(10);
        Assert.Contains(expected, text);
        return text;
    }
}
