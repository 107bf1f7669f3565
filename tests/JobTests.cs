namespace AldaNix.Tests;

public class JobTests
{
    private const string Config = """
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
        var client = new Client(Config);

        client.Ask("SESSION get aliases", "+OK \"list\":[\"Level1\" \"Router1\" \"Src1\" \"Logic1\" \"DEVICE\"]\r\n");
        client.Ask("Level1 get numChannels", "+OK \"value\":2\r\n");
        client.Ask("SESSION set verbose true", "+OK\r\n");
        client.Ask("SESSION set detailedResponse true", "+OK\r\n");
    }
}
