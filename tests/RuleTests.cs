/*
 * Checks the limits the emulator enforces, each through a fresh Client, so values start at 0 and
 * the configured block sizes apply. Gains clamp to a fixed range and to the current max or min.
 * Missing or unparsable values are refused with a parse error and store nothing. Indexes outside a
 * block's range get an INVALID_PARAMETER error.
 */
namespace AldaNix.Tests;

/// <summary>
/// The rules that the jobs rest on: gain clamping, value parsing and index ranges.
/// </summary>
public class RuleTests
{
    [Fact]
    public void GainsClampToTheirRangeAndToALoweredMax()
    {
        var client = new Client();

        client.Ask("Level1 set maxLevel 1 20", "+OK\r\n");
        // 20 comes back as 12, and below, -150 comes back as -100 for both minLevel and level.
        client.Ask("Level1 get maxLevel 1", "+OK \"value\":12\r\n");
        client.Ask("Level1 set minLevel 1 -150", "+OK\r\n");
        client.Ask("Level1 get minLevel 1", "+OK \"value\":-100\r\n");
        client.Ask("Level1 set level 1 -150", "+OK\r\n");
        client.Ask("Level1 get level 1", "+OK \"value\":-100\r\n");
        // Once maxLevel is lowered to -20, a later level of 5 is capped at -20. The current max
        // bounds the level, not only the fixed 12.
        client.Ask("Level1 set maxLevel 1 -20", "+OK\r\n");
        client.Ask("Level1 set level 1 5", "+OK\r\n");
        client.Ask("Level1 get level 1", "+OK \"value\":-20\r\n");
        client.Ask("Src1 set sourceLevel 1 30", "+OK\r\n");
        client.Ask("Src1 get sourceLevel 1", "+OK \"value\":12\r\n");
        // The same holds at the bottom: with outputMinLevel at -10, an outputLevel of -60 reads
        // back as -10.
        client.Ask("Src1 set outputMinLevel -10", "+OK\r\n");
        client.Ask("Src1 set outputLevel -60", "+OK\r\n");
        client.Ask("Src1 get outputLevel", "+OK \"value\":-10\r\n");
    }

    [Fact]
    public void MissingOrUnparsableValuesAreRefusedAndNothingIsStored()
    {
        var client = new Client();
        const string missing = "-ERR Parse error at 22: not enough parameters supplied";
        const string unparsable = "-ERR Parse error at 16: could not parse value";

        Assert.Equal(missing, client.Ask("Level1 set level 1", missing));
        Assert.Equal(unparsable, client.Ask("Src1 set outputLevel high", unparsable));
        Assert.Equal(missing, client.Ask("Src1 set outputMute", missing));
        Assert.Equal(missing, client.Ask("Logic1 set state 1", missing));
        client.Ask("Src1 set sourceSelection", missing);
        // None of the refused sets changed anything, so each value still reads its starting 0.
        client.Ask("Level1 get level 1", "+OK \"value\":0\r\n");
        client.Ask("Src1 get outputLevel", "+OK \"value\":0\r\n");
        client.Ask("Src1 get sourceSelection", "+OK \"value\":0\r\n");
    }

    [Fact]
    public void IndexesOutOfRangeAreRefused()
    {
        var client = new Client();

        // Src1 has 3 inputs, so the range is 1 to 3, and the error echoes -1 as received.
        Assert.Equal("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:3 received:-1",
            client.Ask("Src1 get sourceLevel -1", "received:-1"));
        // Router indexes range over its 2 outputs, not its 4 inputs.
        Assert.Equal("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:2 received:3",
            client.Ask("Router1 get input 3", "received:3"));
        client.Ask("Router1 set input 3 1", "received:3");
        client.Ask("Router1 set input 1", "-ERR Parse error at 22: not enough parameters supplied");
        // Neither the bad index nor the missing value changed output 1, which still reads 0.
        client.Ask("Router1 get input 1", "+OK \"value\":0\r\n");
    }
}
