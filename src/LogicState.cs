using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNix
{
    /// <summary>
    /// Holds the boolean states of one logic block and answers get, set and toggle for it. Channel
    /// numbers in the protocol are 1-based, while the States array is 0-based.
    /// </summary>
    internal class LogicState
    {
        /// <summary>
        /// Logic State constructor
        /// </summary>
        /// <param name="instanceTag"></param>
        /// <param name="channels"></param>
        /// <param name="labels"></param>
        /// <param name="emulator"></param>
        internal LogicState(string instanceTag, int channels, string[] labels, TesiraEmulator emulator)
        {
            InstanceTag = instanceTag;
            Emulator = emulator;
            Channels = channels;
            States = new State[channels];
            for (int i = 0; i < channels; i++)
            {
                // Labels must not be null here, because there is no null check as in Level. With 3
                // channels and labels ["A"], the result is "A", "Chan-2", "Chan-3".
                String label = i < labels.Length ? labels[i] : String.Format("Chan-{0}", (i + 1));
                States[i] = new State(i, label);
            }
        }
        
        internal TesiraEmulator Emulator { get; }

        /// <summary>
        /// Process Get commands
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Get(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            var attribute = tokens[2];
            // The channel is parsed before the attribute is checked, so an unknown attribute can
            // still trigger a channel error reply.
            var channel = Functions.GetChannel(Channels, Emulator, tokens);
            switch (attribute)
            {
                case "state":
                {
                    // GetChannel returns 0 after it has already sent an error reply, so
                    // returning without a reply avoids a second response.
                    if (channel == 0)
                        return;
                    await Emulator.Reply("+OK \"value\":" + States[channel - 1].IsSet.ToString().ToLower() + "\r\n");
                    break;
                }
                case "label":
                {
                    if (channel == 0)
                        return;
                    await Emulator.Reply("+OK \"value\":\"" + States[channel - 1].Label + "\"\r\n");
                    break;
                }
            }
        }

        /// <summary>
        /// Parse command for logic states
        /// </summary>
        /// <param name="tokens"></param>
        internal async Task Parse(string[] tokens)
        {
            if (tokens.Length < 2)
                return; //bail out without reply
            // Only the verb is matched case-insensitively. The attribute names in the handlers are
            // matched case-sensitively.
            var token = tokens[1].ToLower();
            switch (token)
            {
                case "get":
                {
                    await Get(tokens);
                    break;
                }
                case "set":
                {
                    await Set(tokens);
                    break;
                }
                case "toggle":
                {
                    await Toggle(tokens);
                    break;
                }
            }
        }
        /// <summary>
        /// Send toggle command from emulator to controller
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Toggle(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            // Toggle applies only to "state", and this attribute check does ignore case.
            if (tokens[2].ToLower() !=  "state")
                return; //bail out without reply
            var channel = Functions.GetChannel(Channels, Emulator, tokens);
            if (channel == 0)
                return;
            // The change is confirmed with +OK before any publish notice is sent, and the notice
            // is sent only while a subscription token is held.
            States[channel - 1].IsSet = !States[channel - 1].IsSet;
            await Emulator.Reply("+OK\r\n");
            if (States[channel-1].SubscribeIndex != "")
            {
                await Emulator.Reply("! \"publishToken\":\"" + States[channel - 1].SubscribeIndex + "\" \"value\":" + States[channel - 1].IsSet.ToString().ToLower() + "\r\n");
            }
        }

        /// <summary>
        /// Process set commands for logic state
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Set(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            var attribute = tokens[2];
            var channel = Functions.GetChannel(Channels, Emulator, tokens);

            switch (attribute)
            {
                case "label":
                {
                    if (channel == 0)
                        return;
                    // An absent label token gives "", which is stored as it is. Level rejects an
                    // empty label instead.
                    States[channel - 1].Label = Functions.GetLabel(tokens);
                    await Emulator.Reply("+OK\r\n");
                    break;
                }
                case "state":
                {
                    if (channel == 0)
                        return;
                    var booleanState = Functions.GetState(Emulator, tokens);
                    // GetState has already sent the error reply when it returns "err".
                    if (booleanState == "err")
                        return;
                    // Any value other than exactly "true" clears the state.
                    States[channel - 1].IsSet = booleanState == "true";
                    await Emulator.Reply("+OK\r\n");

                    break;
                }
            }
        }

        /// <summary>
        /// Gets or sets the Instance tag.
        /// </summary>
        /// <value>
        /// The Tesira logic state instance tag
        /// </value>
        internal string InstanceTag { get; private set; }

        /// <summary>
        /// Gets the number of channels.
        /// </summary>
        /// <value>
        /// The Tesira Logic State number of channels
        /// </value>
        internal int Channels { get; }

        /// <summary>
        /// Gets the states for this logic state object
        /// </summary>
        /// <values>
        /// The states for this logic state object.
        /// </values>
        internal State[] States { get; }
    }
}
