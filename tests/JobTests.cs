/*
 * Drives the emulator end to end through the Client helper, one fact per job. Each test builds a
 * fresh Client, which writes Config to a temp file and loads it, so no state carries between
 * tests. Within a test the order of Ask calls matters, because later gets read what earlier sets
 * stored. WaitFor matches replies by substring only, so an Assert.Equal on its returned text is
 * what pins down an exact reply and rules out extra output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Dorrorel_Core.Communication;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace AldaNix.Tests;

/// <summary>
/// One test for each job in shared/jobs.md, through TesiraEmulator as a client uses it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Holds deliberate edge cases: a Level with an empty InstanceTag, a second Level reusing
    /// Level1 with 5 channels, a router with zero inputs, a logic block with zero channels, and
    /// Labels lists shorter than their channel counts.
    /// </summary>
    internal const string Config = """
        {
          "Levels": [ { "InstanceTag": "Level1", "Channels": 2, "Labels": [ "Mic 1" ] },
                      { "InstanceTag": "", "Channels": 2 },
                      { "InstanceTag": "Level1", "Channels": 5 } ],
          "Routers": [ { "InstanceTag": "Router1", "RouterInputs": 4, "RouterOutputs": 2 },
                       { "InstanceTag": "Router0", "RouterInputs": 0, "RouterOutputs": 2 } ],
          "SourceSelectors": [ { "InstanceTag": "Src1", "RouterInputs": 3, "Labels": [ "PC" ] } ],
          "LogicStates": [ { "InstanceTag": "Logic1", "Channels": 2, "Labels": [ "Lights" ] },
                           { "InstanceTag": "Logic0", "Channels": 0, "Labels": [] } ]
        }
        """;

    [Fact]
    public void LoadsConfigurationAndAnswersSessionCommands()
    {
        var client = new Client();

        // Aliases are expected in configuration order with DEVICE last. The empty-tag,
        // repeated-tag and zero-sized blocks must not appear.
        client.Ask("SESSION get aliases", "+OK \"list\":[\"Level1\" \"Router1\" \"Src1\" \"Logic1\" \"DEVICE\"]\r\n");
        // The value 2, not 5, shows that the first Level1 entry wins over the later duplicate.
        client.Ask("Level1 get numChannels", "+OK \"value\":2\r\n");
        client.Ask("SESSION set verbose true", "+OK\r\n");
        client.Ask("SESSION set detailedResponse true", "+OK\r\n");
    }

    [Fact]
    public void LoadingThrowsForMissingOrUnreadableFile()
    {
        Assert.Throws<FileNotFoundException>(() => new TesiraEmulator(Path.Combine(Path.GetTempPath(), "no-such-config.json")));

        var path = Path.GetTempFileName();
        // The Levels value is valid JSON of the wrong shape. Assert.Throws demands exactly
        // Exception, not a subtype, and the message must begin with the fixed prefix.
        File.WriteAllText(path, "{ \"Levels\": 7 }");
        var ex = Assert.Throws<Exception>(() => new TesiraEmulator(path));
        Assert.StartsWith("Could not create Tesira Project from File: ", ex.Message);
    }

    [Fact]
    public void ConnectSendsLoginSequence()
    {
        var client = new Client();

        client.Emulator.Connect();

        // WaitFor from 0 returns the whole transcript, so the Equal below checks the exact order:
        // the Waiting status, a login line, the Connected status, the connection event, and then
        // the welcome text.
        var text = client.WaitFor(0, "Welcome to the Tesira Text Protocol Server...\r\n");
        Assert.Equal("[Waiting]Last login: Wed May 17 16:18:50 2023 from 192.168.0.135\r\r\n[Connected][connected True]" +
                     "\r\n\r\nWelcome to the Tesira Text Protocol Server...\r\n", text);
        Assert.True(client.Emulator.IsConnected);
        Assert.Equal(StatusCodes.Connected, client.Emulator.Status);
    }

    [Fact]
    public void DisconnectClosesTheConnection()
    {
        var client = new Client();
        client.Emulator.Connect();
        // The test waits for the connection event first, so the disconnect events cannot
        // interleave with the connect sequence. The start taken next marks where they begin.
        client.WaitFor(0, "[connected True]");
        var start = client.Received.Length;

        client.Emulator.Disconnect();

        // Expected order is Closing, then Closed, then the connection event reporting false.
        client.WaitFor(start, "[Closing][Closed][connected False]");
        Assert.False(client.Emulator.IsConnected);
        Assert.Equal(StatusCodes.Closed, client.Emulator.Status);
    }

    [Fact]
    public void LevelBlockGetsSetsAndToggles()
    {
        var client = new Client();

        client.Ask("Level1 get label 1", "+OK \"value\":\"Mic 1\"\r\n");
        // Channel 2 has no entry in Labels, so it reads the default label Chan-2.
        client.Ask("Level1 get label 2", "+OK \"value\":\"Chan-2\"\r\n");
        client.Ask("Level1 set label 2 Desk", "+OK\r\n");
        client.Ask("Level1 get label 2", "+OK \"value\":\"Desk\"\r\n");
        client.Ask("Level1 set maxLevel 2 6", "+OK\r\n");
        client.Ask("Level1 get maxLevel 2", "+OK \"value\":6\r\n");
        client.Ask("Level1 set minLevel 2 -40", "+OK\r\n");
        client.Ask("Level1 get minLevel 2", "+OK \"value\":-40\r\n");
        // The fraction in -12.5 must come back unchanged.
        client.Ask("Level1 set level 2 -12.5", "+OK\r\n");
        client.Ask("Level1 get level 2", "+OK \"value\":-12.5\r\n");
        client.Ask("Level1 set mute 2 true", "+OK\r\n");
        client.Ask("Level1 get mute 2", "+OK \"value\":true\r\n");
        // Toggle flips the true set above, so the next get reads false.
        client.Ask("Level1 toggle mute 2", "+OK\r\n");
        client.Ask("Level1 get mute 2", "+OK \"value\":false\r\n");
    }

    [Fact]
    public void RouterBlockRoutesInputs()
    {
        var client = new Client();

        client.Ask("Router1 get numInputs", "+OK \"value\":4\r\n");
        client.Ask("Router1 get numOutputs", "+OK \"value\":2\r\n");
        // An output reads 0 before anything is routed to it.
        client.Ask("Router1 get input 2", "+OK \"value\":0\r\n");
        // The index after input ranges over the 2 outputs, as the max:2 error in RuleTests shows.
        // The value is an input number, here 3 of 4.
        client.Ask("Router1 set input 2 3", "+OK\r\n");
        client.Ask("Router1 get input 2", "+OK \"value\":3\r\n");
    }

    [Fact]
    public void SourceSelectorBlockGetsSetsAndToggles()
    {
        var client = new Client();

        client.Ask("Src1 get numInputs", "+OK \"value\":3\r\n");
        // A source selector reports its RouterInputs as both numInputs and numSources, and it
        // reports one output.
        client.Ask("Src1 get numOutputs", "+OK \"value\":1\r\n");
        client.Ask("Src1 get numSources", "+OK \"value\":3\r\n");
        // With no label configured, the default here is Source2, unlike the Chan- default of Level
        // and LogicState blocks.
        client.Ask("Src1 get label 2", "+OK \"value\":\"Source2\"\r\n");
        client.Ask("Src1 set label 2 Laptop", "+OK\r\n");
        client.Ask("Src1 get label 2", "+OK \"value\":\"Laptop\"\r\n");
        client.Ask("Src1 set sourceMaxLevel 2 3", "+OK\r\n");
        client.Ask("Src1 get sourceMaxLevel 2", "+OK \"value\":3\r\n");
        client.Ask("Src1 set sourceMinLevel 2 -30", "+OK\r\n");
        client.Ask("Src1 get sourceMinLevel 2", "+OK \"value\":-30\r\n");
        client.Ask("Src1 set sourceLevel 2 -6", "+OK\r\n");
        client.Ask("Src1 get sourceLevel 2", "+OK \"value\":-6\r\n");
        // sourceSelection and the output properties below take no index, only a value.
        client.Ask("Src1 set sourceSelection 2", "+OK\r\n");
        client.Ask("Src1 get sourceSelection", "+OK \"value\":2\r\n");
        client.Ask("Src1 set outputMaxLevel 4", "+OK\r\n");
        client.Ask("Src1 get outputMaxLevel", "+OK \"value\":4\r\n");
        client.Ask("Src1 set outputMinLevel -50", "+OK\r\n");
        client.Ask("Src1 get outputMinLevel", "+OK \"value\":-50\r\n");
        client.Ask("Src1 set outputLevel -3", "+OK\r\n");
        client.Ask("Src1 get outputLevel", "+OK \"value\":-3\r\n");
        client.Ask("Src1 set outputMute true", "+OK\r\n");
        // Only the final get is checked: true, then toggled, reads false.
        client.Ask("Src1 toggle outputMute", "+OK\r\n");
        client.Ask("Src1 get outputMute", "+OK \"value\":false\r\n");
    }

    [Fact]
    public void LogicStateBlockGetsSetsAndToggles()
    {
        var client = new Client();

        client.Ask("Logic1 get label 1", "+OK \"value\":\"Lights\"\r\n");
        // The missing label falls back to the same Chan- pattern as Level blocks.
        client.Ask("Logic1 get label 2", "+OK \"value\":\"Chan-2\"\r\n");
        client.Ask("Logic1 set label 2 Screen", "+OK\r\n");
        client.Ask("Logic1 get label 2", "+OK \"value\":\"Screen\"\r\n");
        client.Ask("Logic1 set state 2 true", "+OK\r\n");
        client.Ask("Logic1 get state 2", "+OK \"value\":true\r\n");
        client.Ask("Logic1 toggle state 2", "+OK\r\n");
        client.Ask("Logic1 get state 2", "+OK \"value\":false\r\n");
    }

    [Fact]
    public void SubscriptionsPublishChangesUntilUnsubscribed()
    {
        var client = new Client();

        // Each subscribe reply is +OK followed at once by a publish line carrying the token and
        // the current value. A subscriber therefore sees the starting state without a separate
        // get.
        client.Ask("Level1 subscribe level 1 lv 100", "+OK\r\n! \"publishToken\":\"lv\" \"value\":0\r\n");
        client.Ask("Level1 subscribe mute 1 mt 100", "+OK\r\n! \"publishToken\":\"mt\" \"value\":false\r\n");
        client.Ask("Src1 subscribe sourceSelection ss 100", "+OK\r\n! \"publishToken\":\"ss\" \"value\":0\r\n");
        client.Ask("Src1 subscribe outputLevel ol 100", "+OK\r\n! \"publishToken\":\"ol\" \"value\":0\r\n");
        client.Ask("Src1 subscribe outputMute om 100", "+OK\r\n! \"publishToken\":\"om\" \"value\":false\r\n");
        client.Ask("Src1 subscribe sourceLevel 3 sl 100", "+OK\r\n! \"publishToken\":\"sl\" \"value\":0\r\n");

        // After a change, the publish line for the affected token follows the +OK within the text
        // the Ask waits for.
        client.Ask("Level1 set level 1 -7", "+OK\r\n! \"publishToken\":\"lv\" \"value\":-7\r\n");
        client.Ask("Level1 toggle mute 1", "+OK\r\n! \"publishToken\":\"mt\" \"value\":true\r\n");
        client.Ask("Src1 set sourceSelection 1", "+OK\r\n! \"publishToken\":\"ss\" \"value\":1\r\n");
        client.Ask("Src1 set outputLevel -2", "+OK\r\n! \"publishToken\":\"ol\" \"value\":-2\r\n");
        client.Ask("Src1 toggle outputMute", "+OK\r\n! \"publishToken\":\"om\" \"value\":true\r\n");
        client.Ask("Src1 set sourceLevel 3 -4", "+OK\r\n! \"publishToken\":\"sl\" \"value\":-4\r\n");

        // Level unsubscribes end at the token, while Src1 unsubscribes repeat the trailing 100.
        // Both forms are expected to answer +OK.
        client.Ask("Level1 unsubscribe level 1 lv", "+OK\r\n");
        client.Ask("Level1 unsubscribe mute 1 mt", "+OK\r\n");
        client.Ask("Src1 unsubscribe sourceSelection ss 100", "+OK\r\n");
        client.Ask("Src1 unsubscribe outputLevel ol 100", "+OK\r\n");
        client.Ask("Src1 unsubscribe outputMute om 100", "+OK\r\n");
        client.Ask("Src1 unsubscribe sourceLevel 3 sl 100", "+OK\r\n");
        var start = client.Received.Length;
        client.Ask("Level1 set level 1 -8", "+OK\r\n");
        client.Ask("Level1 set mute 1 false", "+OK\r\n");
        client.Ask("Src1 set sourceSelection 3", "+OK\r\n");
        client.Ask("Src1 set outputLevel -1", "+OK\r\n");
        client.Ask("Src1 set outputMute false", "+OK\r\n");
        client.Ask("Src1 set sourceLevel 3 -5", "+OK\r\n");
        // This Ask works as a barrier. Once its reply is in, every earlier reply is in the
        // transcript, so the DoesNotContain check sees all of them.
        client.Ask("SESSION get aliases", "DEVICE");
        Assert.DoesNotContain("publishToken", client.Received[start..]);
    }

    [Fact]
    public void ErrorsAreRepliedAndUnknownCommandsIgnored()
    {
        var client = new Client();

        // The error reply carries no CRLF, so Ask waits on its tail. The Equal then confirms
        // nothing else arrived. Level1 has 2 channels, so channel 3 is refused.
        Assert.Equal("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:2 received:3",
            client.Ask("Level1 get level 3", "received:3"));
        // Too few parameters and a value that cannot be parsed get distinct parse errors, each
        // also without a line ending.
        Assert.Equal("-ERR Parse error at 22: not enough parameters supplied",
            client.Ask("Level1 get level", "-ERR Parse error at 22: not enough parameters supplied"));
        Assert.Equal("-ERR Parse error at 16: could not parse value",
            client.Ask("Level1 set level 1 loud", "-ERR Parse error at 16: could not parse value"));

        var start = client.Received.Length;
        // An unknown block, an unknown property and an unknown session setting get no reply at
        // all. The transcript after start holds only the numChannels answer sent after them.
        client.Emulator.Send("Nobody get level 1\n");
        client.Emulator.Send("Level1 get volume 1\n");
        client.Emulator.Send("SESSION set colour blue\n");
        client.Ask("Level1 get numChannels", "+OK \"value\":2\r\n");
        Assert.Equal("+OK \"value\":2\r\n", client.Received[start..]);
        // An error reply comes before the reply to the command sent after it.
        start = client.Received.Length;
        // Because the error has no line ending, it runs straight into the +OK of the next command.
        client.Emulator.Send("Level1 get level 3\n");
        client.Emulator.Send("Level1 get numChannels\n");
        Assert.Equal("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:2 received:3+OK \"value\":2\r\n",
            client.WaitFor(start, "+OK \"value\":2\r\n"));
    }

    [Fact]
    public void MessagesArePacedAndBytesReadAsLatin1()
    {
        var client = new Client();
        var chunks = new ConcurrentQueue<string>();
        // This handler keeps each DataReceived chunk separate, whereas Client joins them into one
        // transcript.
        client.Emulator.DataReceived += (_, e) => chunks.Enqueue(e.Data);
        client.Emulator.SetMessageSize(5);
        client.Emulator.SetMessageDelay(300);

        var start = client.Received.Length;
        var clock = Stopwatch.StartNew();
        // The é is sent as one Latin-1 byte. Reading Café back shows the bytes are decoded as
        // Latin-1, not as UTF-8.
        client.Emulator.Send(Encoding.Latin1.GetBytes("Level1 set label 1 Café\n"));
        client.WaitFor(start, "+OK\r\n");
        // At least one 300 ms delay passes before the first reply arrives.
        Assert.True(clock.ElapsedMilliseconds >= 300);

        Assert.Equal("+OK \"value\":\"Café\"\r\n", client.Ask("Level1 get label 1", "\"Café\"\r\n"));
        // Worked split at size 5: +OK\r\n is 5 characters and goes out whole. The 20-character get
        // reply is cut into four 5-character chunks, with é counted as one.
        Assert.Equal(["+OK\r\n", "+OK \"", "value", "\":\"Ca", "fé\"\r\n"], chunks);

        // Commands sent together are handled one at a time, in the order sent.
        client.Emulator.SetMessageSize(1024);
        // These settings restore a large chunk size and a short delay, so the 40 replies arrive
        // quickly and unsplit.
        client.Emulator.SetMessageDelay(5);
        start = client.Received.Length;
        var expected = new StringBuilder();
        // Twenty set/get pairs are sent without waiting. The exact expected text proves each get
        // sees the set just before it, and no reply is dropped or reordered.
        for (var i = 1; i <= 20; i++)
        {
            client.Emulator.Send($"Level1 set level 1 -{i}\n");
            client.Emulator.Send("Level1 get level 1\n");
            expected.Append($"+OK\r\n+OK \"value\":-{i}\r\n");
        }
        Assert.Equal(expected.ToString(), client.WaitFor(start, "-20\r\n"));
    }

    [Fact]
    public void TrafficIsLoggedWithEscapes()
    {
        var client = new Client();
        var sink = new Sink();
        // The logger is attached after construction. The Debug minimum level is needed for the
        // traffic events to reach the sink.
        client.Emulator.ClassLogger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(sink).CreateLogger();

        client.Ask("Level1 get numChannels", "+OK \"value\":2\r\n");

        // Sent text shows the newline as \x0A and replies show \x0D\x0A, the escaping done by
        // TextFunctions.ByteArrayToMixAscii.
        Assert.Contains("Level1 get numChannels\\x0A", sink.Messages);
        Assert.Contains("+OK \"value\":2\\x0D\\x0A", sink.Messages);
    }

    private sealed class Sink : ILogEventSink
    {
        /// <summary>
        /// A concurrent collection lets Emit add messages while the test reads them, with no lock.
        /// </summary>
        public readonly ConcurrentBag<string> Messages = new();

        public void Emit(LogEvent logEvent)
        {
            // Only events that carry a string Message property are kept. Contains then needs an
            // exact match against one whole logged message.
            if (logEvent.Properties.TryGetValue("Message", out var value) && value is ScalarValue { Value: string text })
                Messages.Add(text);
        }
    }
}
