// ReSharper disable InconsistentNaming
namespace AldaNix;

/// <summary>
/// Holds the state of one selector block, a gain and a label per input plus one output gain, one
/// output mute and the selected input, and answers the text commands the emulator routes to it.
/// Every acknowledgement, value and publish line goes out through Emulator.Reply.
/// </summary>
internal class SourceSelector
{
    /// <summary>
    /// inputs fixes the length of both InputGains and Labels. A null labels array is treated as
    /// empty, and inputs with no given label get a one-based default: inputs 3 with labels ["Mic"]
    /// gives "Mic", "Source2", "Source3". Labels beyond inputs are ignored.
    /// </summary>
    internal SourceSelector(string instanceTag, int inputs, string[] labels, TesiraEmulator emulator)
    {
        InstanceTag = instanceTag;
        Emulator = emulator;
        RouterInputs = inputs;
        RouterOutput = new RouterOutput();
        InputGains = new Gain[inputs];
        Labels = new string[inputs];
        labels ??= Array.Empty<string>();
        for (var i = 0; i < inputs; i++)
        {
            // Each input gets its own Gain, so level, limits and subscriber token are tracked per
            // input.
            InputGains[i] = new Gain(i);
            Labels[i] = i < labels.Length ? labels[i] : $"Source{i + 1}";
        }

        OutputGain = new Gain(1);
        OutputMute = new Mute(1);
    }

    internal TesiraEmulator Emulator { get; }

    /// <summary>
    /// Handles get requests. tokens[2] names the attribute and is matched case-sensitively; a line
    /// with fewer than three tokens or an unknown attribute gets no reply from here.
    /// </summary>
    private async Task Get(IReadOnlyList<string> tokens)
    {
        if (tokens.Count < 3)
        {
            return;
        }

        switch (tokens[2])
        {
            case "numInputs":
                await Emulator.Reply($"+OK \"value\":{RouterInputs}\r\n");
                break;
            case "numOutputs":
                // The block has exactly one output, so this count is fixed at 1.
                await Emulator.Reply($"+OK \"value\":{1}\r\n");
                break;
            case "numSources":
                await Emulator.Reply($"+OK \"value\":{RouterInputs}\r\n");
                break;
            case "label":
            {
                // A result of 0 means no usable channel and the branch returns without replying
                // here. Any other result is one-based, hence the channel - 1 index.
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                await Emulator.Reply($"+OK \"value\":\"{Labels[channel - 1]}\"\r\n");
                break;
            }
            case "outputLevel":
                await Emulator.Reply($"+OK \"value\":{OutputGain.Value}\r\n");
                break;
            case "outputMaxLevel":
                await Emulator.Reply($"+OK \"value\":{OutputGain.Max}\r\n");
                break;
            case "outputMinLevel":
                await Emulator.Reply($"+OK \"value\":{OutputGain.Min}\r\n");
                break;
            case "outputMute":
                // bool.ToString gives True or False, which is lowered to true or false for the
                // protocol.
                await Emulator.Reply($"+OK \"value\":{OutputMute.IsMuted.ToString().ToLower()}\r\n");
                break;
            case "sourceLevel":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                await Emulator.Reply($"+OK \"value\":{InputGains[channel - 1].Value}\r\n");
                break;
            }
            case "sourceMaxLevel":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                await Emulator.Reply($"+OK \"value\":{InputGains[channel - 1].Max}\r\n");
                break;
            }
            case "sourceMinLevel":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                await Emulator.Reply($"+OK \"value\":{InputGains[channel - 1].Min}\r\n");
                break;
            }
            case "sourceSelection":
                // Reports the SelectedInput stored by the last accepted sourceSelection set.
                await Emulator.Reply($"+OK \"value\":{RouterOutput.SelectedInput}\r\n");
                break;
        }
    }

    /// <summary>
    /// Entry point from the emulator. tokens[0] is the instance tag already used to find this
    /// block; tokens[1] is the verb, matched case-insensitively. Lines with fewer than two tokens
    /// or an unknown verb are ignored without a reply.
    /// </summary>
    internal async Task Parse(string[] tokens)
    {
        if (tokens.Length < 2)
        {
            return;
        }

        switch (tokens[1].ToLower())
        {
            case "get":
                await Get(tokens);
                break;
            case "set":
                await Set(tokens);
                break;
            case "toggle":
                await Toggle(tokens);
                break;
            case "subscribe":
                await Subscribe(tokens);
                break;
            case "unsubscribe":
                await Unsubscribe(tokens);
                break;
        }
    }

    /// <summary>
    /// Handles set requests. Each branch validates channel and value first and returns without
    /// replying here when one is rejected, so state changes only when the whole request parsed. On
    /// success +OK is sent, and for subscribable attributes a publish line follows it.
    /// </summary>
    private async Task Set(IReadOnlyList<string> tokens)
    {
        if (tokens.Count < 3)
        {
            return;
        }

        switch (tokens[2])
        {
            case "label":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                // An empty string is the rejection result, so a label can never be set to empty.
                var label = Functions.GetLabel(tokens);
                if (label == "")
                {
                    return;
                }

                Labels[channel - 1] = label;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "outputMaxLevel":
            {
                var value = Functions.GetOutputValue(Emulator, tokens);
                // Only results below -200 are rejected, so -200 itself is accepted and stored.
                if (value < -200)
                {
                    return;
                }

                OutputGain.Max = value;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "outputMinLevel":
            {
                var value = Functions.GetOutputValue(Emulator, tokens);
                if (value < -200)
                {
                    return;
                }

                OutputGain.Min = value;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "outputLevel":
            {
                var value = Functions.GetOutputValue(Emulator, tokens);
                if (value < -200)
                {
                    return;
                }

                OutputGain.Value = value;
                await Emulator.Reply("+OK\r\n");
                // An empty SubscribeIndex means no subscriber. The publish line follows +OK so the
                // acknowledgement arrives first, and it carries the value read back after the
                // assignment.
                if (OutputGain.SubscribeIndex != "")
                {
                    await Emulator.Reply($"! \"publishToken\":\"{OutputGain.SubscribeIndex}\" \"value\":{OutputGain.Value}\r\n");
                }

                break;
            }
            case "outputMute":
            {
                var value = Functions.GetOutputState(Emulator, tokens);
                if (value == "err")
                {
                    return;
                }

                // Any accepted state other than the string true unmutes.
                OutputMute.IsMuted = value == "true";
                await Emulator.Reply("+OK\r\n");
                if (OutputMute.SubscribeIndex != "")
                {
                    await Emulator.Reply(
                        $"! \"publishToken\":\"{OutputMute.SubscribeIndex}\" \"value\":{OutputMute.IsMuted.ToString().ToLower()}\r\n");
                }

                break;
            }
            case "sourceMaxLevel":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                // The channel is checked before the value, so a request with a bad channel returns
                // before its value is parsed.
                var value = Functions.GetValue(Emulator, tokens);
                if (value < -200)
                {
                    return;
                }

                InputGains[channel - 1].Max = value;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "sourceMinLevel":
            {
                var channel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channel == 0)
                {
                    return;
                }

                var value = Functions.GetValue(Emulator, tokens);
                if (value < -200)
                {
                    return;
                }

                InputGains[channel - 1].Min = value;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "sourceLevel":
            {
                var channelLevel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channelLevel == 0)
                {
                    return;
                }

                var value = Functions.GetValue(Emulator, tokens);
                if (value < -200)
                {
                    return;
                }

                InputGains[channelLevel - 1].Value = value;
                await Emulator.Reply("+OK\r\n");
                // Only the addressed input's subscriber is notified; each input keeps its own
                // SubscribeIndex.
                if (InputGains[channelLevel - 1].SubscribeIndex != "")
                {
                    await Emulator.Reply(
                        $"! \"publishToken\":\"{InputGains[channelLevel - 1].SubscribeIndex}\" \"value\":{InputGains[channelLevel - 1].Value}\r\n");
                }

                break;
            }
            case "sourceSelection":
            {
                // -2 is the only rejection result checked here; any other number returned is
                // stored as the selection and published.
                var selection = Functions.GetSelection(RouterInputs, Emulator, tokens);
                if (selection == -2)
                {
                    return;
                }

                RouterOutput.SelectedInput = selection;
                await Emulator.Reply("+OK\r\n");
                if (RouterOutput.SubscribeIndex != "")
                {
                    await Emulator.Reply(
                        $"! \"publishToken\":\"{RouterOutput.SubscribeIndex}\" \"value\":{RouterOutput.SelectedInput}\r\n");
                }
                break;
            }
        }
    }

    /// <summary>
    /// Handles subscribe requests: stores the publish token on the matching state object, replies
    /// +OK and at once publishes the current value. A second subscribe on the same attribute
    /// replaces the stored token. Five tokens are required even for attributes that read only
    /// tokens[3]; an unknown attribute gets no reply.
    /// </summary>
    private async Task Subscribe(IReadOnlyList<string> tokens)
    {
        if (tokens.Count < 5)
        {
            return;
        }

        var index = "";
        switch (tokens[2])
        {
            case "sourceSelection":
            {
                index = tokens[3];
                RouterOutput.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                await Emulator.Reply($"! \"publishToken\":\"{index}\" \"value\":{RouterOutput.SelectedInput}\r\n");
                break;
            }
            case "sourceLevel":
            {
                var channelLevel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channelLevel == 0)
                {
                    return;
                }

                // For sourceLevel the publish token is taken from tokens[4], while the other
                // attributes take it from tokens[3].
                index = tokens[4];
                InputGains[channelLevel - 1].SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                await Emulator.Reply($"! \"publishToken\":\"{index}\" \"value\":{InputGains[channelLevel - 1].Value}\r\n");
                break;
            }
            case "outputLevel":
            {
                index = tokens[3];
                OutputGain.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                await Emulator.Reply($"! \"publishToken\":\"{index}\" \"value\":{OutputGain.Value}\r\n");
                break;
            }
            case "outputMute":
            {
                index = tokens[3];
                OutputMute.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                await Emulator.Reply($"! \"publishToken\":\"{index}\" \"value\":{OutputMute.IsMuted.ToString().ToLower()}\r\n");
                break;
            }
        }
    }

    /// <summary>
    /// Only outputMute can be toggled; other attributes are ignored without a reply. The flipped
    /// state is published to a subscriber after +OK, as in Set.
    /// </summary>
    private async Task Toggle(IReadOnlyList<string> tokens)
    {
        if (tokens.Count < 3)
        {
            return;
        }

        switch (tokens[2])
        {
            case "outputMute":
                OutputMute.IsMuted = !OutputMute.IsMuted;
                await Emulator.Reply("+OK\r\n");
                if (OutputMute.SubscribeIndex != "")
                {
                    await Emulator.Reply(
                        $"! \"publishToken\":\"{OutputMute.SubscribeIndex}\" \"value\":{OutputMute.IsMuted.ToString().ToLower()}\r\n");
                }

                break;
        }
    }

    /// <summary>
    /// Handles unsubscribe requests by resetting the stored token to an empty string, the value Set
    /// and Toggle treat as no subscriber. The token given in the request is not compared with the
    /// stored one, and the five-token minimum matches Subscribe.
    /// </summary>
    private async Task Unsubscribe(IReadOnlyList<string> tokens)
    {
        if (tokens.Count < 5)
        {
            return;
        }

        var index = "";
        switch (tokens[2])
        {
            case "sourceSelection":
                RouterOutput.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                break;
            case "sourceLevel":
            {
                var channelLevel = Functions.GetChannel(RouterInputs, Emulator, tokens);
                if (channelLevel == 0)
                {
                    return;
                }

                InputGains[channelLevel - 1].SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                break;
            }
            case "outputLevel":
                OutputGain.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                break;
            case "outputMute":
                OutputMute.SubscribeIndex = index;
                await Emulator.Reply("+OK\r\n");
                break;
        }
    }

    /// <summary>
    /// Assigned only in the constructor.
    /// </summary>
    internal string InstanceTag { get; private set; }
    internal int RouterInputs { get; }

    /// <summary>
    /// Shared by get, set, subscribe and unsubscribe of sourceSelection; it holds both the selected
    /// input and its subscriber token.
    /// </summary>
    internal RouterOutput RouterOutput { get; }

    internal Gain[] InputGains { get; }

    internal string[] Labels { get; }
    /// <summary>
    /// Output level state with its limits and subscriber token, shared by the outputLevel,
    /// outputMaxLevel and outputMinLevel requests.
    /// </summary>
    internal Gain OutputGain { get; }
    /// <summary>
    /// Output mute state and its subscriber token, changed by both set and toggle.
    /// </summary>
    internal Mute OutputMute { get; }
}
