/*
 * Serves a level block whose gains, mutes and labels sit in parallel arrays, where channel n uses
 * slot n-1. Parse picks a handler from the lowercased verb in tokens[1]. Get, Set, Subscribe and
 * Unsubscribe match the attribute in tokens[2] case-sensitively, read a 1-based channel from
 * tokens[3] and read a value or token from tokens[4]. The Functions parsers send their own error
 * replies, so the handlers just return when a parse fails. A change to a subscribed level or mute
 * sends +OK, then a publish line with the new value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNix
{
    internal class Level
    {
        /// <summary>
        /// Level Constructor
        /// </summary>
        /// <param name="instanceTag"></param>
        /// <param name="channels"></param>
        /// <param name="labels"></param>
        /// <param name="emulator"></param>
        internal Level(string instanceTag, int channels, string[] labels, TesiraEmulator emulator)
        {
            InstanceTag = instanceTag;
            Channels = channels;
            Emulator = emulator;
            Gains = new Gain[channels];
            Mutes = new Mute[channels];
            Labels = new string[channels];
            // A null label list is treated as empty, so every channel falls back to a default
            // label.
            if (labels == null)
                labels = Array.Empty<string>();
            for ( int i = 0; i< channels; i++)
            {
                // Each Gain and Mute records its 0-based slot, one less than the channel number
                // used in commands.
                Gains[i] = new Gain(i);
                Mutes[i] = new Mute(i);
                // Missing labels get a 1-based default: with three channels and labels ["A"], the
                // labels become A, Chan-2 and Chan-3.
                Labels[i] = i < labels.Length ? labels[i] : String.Format("Chan-{0}",(i + 1));
            }
        }
        /// <summary>
        /// Gets the emulator.
        /// </summary>
        /// <value>
        /// The emulator.
        /// </value>
        private TesiraEmulator Emulator { get; }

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
            int channel;
            switch (attribute)
            {
                // numChannels needs no channel token, so it replies before any channel parsing.
                case "numChannels":
                    await Emulator.Reply("+OK \"value\":" + Channels + "\r\n");
                    break;
                case "maxLevel":
                    // GetChannel returns 0 for a missing or out-of-range channel after it has sent
                    // an error reply, so the handler returns without another.
                    channel = Functions.GetChannel(Channels, Emulator, tokens);
                    if (channel == 0)
                        return;
                    // Channel 2, for example, reads Gains[1].
                    await Emulator.Reply("+OK \"value\":" + Gains[channel - 1].Max + "\r\n");
                    break;
                case "minLevel":
                    channel = Functions.GetChannel(Channels, Emulator, tokens);
                    if (channel == 0)
                        return;
                    await Emulator.Reply("+OK \"value\":" + Gains[channel - 1].Min + "\r\n");
                    break;
                case "label":
                    channel = Functions.GetChannel(Channels, Emulator, tokens);
                    if (channel == 0)
                        return;
                    // The label is wrapped in quotes, unlike the numeric values.
                    await Emulator.Reply("+OK \"value\":\"" + Labels[channel - 1] + "\"\r\n");
                    break;
                case "level":
                    channel = Functions.GetChannel(Channels, Emulator, tokens);
                    if (channel == 0)
                        return;
                    await Emulator.Reply("+OK \"value\":" + Gains[channel - 1].Value + "\r\n");
                    break;
                case "mute":
                    channel = Functions.GetChannel(Channels, Emulator, tokens);
                    if (channel == 0)
                        return;
                    // bool.ToString gives True or False, which is lowered to true or false for the
                    // reply.
                    await Emulator.Reply("+OK \"value\":" + Mutes[channel - 1].IsMuted.ToString().ToLower() + "\r\n");
                    break;
            }
        }
        /// <summary>
        /// Parse command for levels
        /// </summary>
        /// <param name="tokens"></param>
        internal async Task Parse(string[] tokens)
        {
            if (tokens.Length < 2)
                return; //bail out without reply
            // Only the verb is lowercased here; an unrecognised verb gets no reply.
            var token = tokens[1].ToLower();

            switch (token)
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
        /// Process set commands for levels
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Set(IReadOnlyList<string> tokens)
        {
            // At least the attribute and channel tokens must be present; value tokens are checked
            // by the parsers below.
            if (tokens.Count < 4)
                return; //bail out without reply
            var attribute = tokens[2];
            // The channel is parsed before the attribute is matched, so an unknown attribute with
            // a bad channel still gets an error reply, while one with a good channel gets none.
            int channel = Functions.GetChannel(Channels, Emulator, tokens);
            decimal value;

            switch (attribute)
            {
                case "maxLevel":
                    if (channel == 0)
                        return;
                    value = Functions.GetValue(Emulator, tokens);
                    // GetValue returns -999 or -998 after its error reply, so any value under -200
                    // is dropped; a parsed value such as -300 is dropped as well, with no reply.
                    if (value < -200 )
                        return;

                    // The Max setter clamps into -100..12, so a value of 20 is stored as 12 and
                    // the reply is still +OK.
                    Gains[channel - 1].Max = value;
                    await Emulator.Reply("+OK\r\n");

                    break;
                case "minLevel":
                    if (channel == 0)
                        return;
                    value = Functions.GetValue(Emulator, tokens);
                    if (value < -200)
                        return;
                    // Moving Min or Max does not move a gain value that is already outside the new
                    // limits.
                    Gains[channel - 1].Min = value;
                    await Emulator.Reply("+OK\r\n");

                    break;
                case "label":
                    if (channel == 0)
                        return;
                    string label = Functions.GetLabel(tokens);
                    // A missing label token gives an empty string, and the command ends with no
                    // reply, since GetLabel sends nothing itself.
                    if (string.IsNullOrEmpty(label))
                        return;

                    Labels[channel - 1] = label;
                    await Emulator.Reply("+OK\r\n");

                    break;
                case "level":
                    if (channel == 0)
                        return;
                    value = Functions.GetValue(Emulator, tokens);
                    if (value < -200)
                        return;
                    // The Value setter clamps to this channel's Min and Max, so the publish shows
                    // the clamped value: with the default limits, 20 becomes 12.
                    Gains[channel - 1].Value = value;
                    await Emulator.Reply("+OK\r\n");
                    // An empty SubscribeIndex means no subscriber; otherwise the publish line
                    // follows the +OK.
                    if (Gains[channel - 1].SubscribeIndex != "")
                    {
                        await Emulator.Reply("! \"publishToken\":\"" + Gains[channel - 1].SubscribeIndex + "\" \"value\":" + Gains[channel - 1].Value + "\r\n");
                    }
                    break;
                case "mute":
                    if (channel == 0)
                        return;
                    // GetState returns tokens[4], or err after sending its error when that token
                    // is absent.
                    var booleanState = Functions.GetState( Emulator, tokens );
                    if (booleanState == "err")
                        return;
                    // Only the exact text true mutes; any other word, including TRUE or 1,
                    // unmutes.
                    Mutes[channel - 1].IsMuted = booleanState == "true";
                    await Emulator.Reply("+OK\r\n");
                    if (Mutes[channel - 1].SubscribeIndex  != "")
                    {
                        await Emulator.Reply("! \"publishToken\":\"" + Mutes[channel - 1].SubscribeIndex + "\" \"value\":" + Mutes[channel - 1].IsMuted.ToString().ToLower() + "\r\n");
                    }
                    break;
            }
        }
        /// <summary>
        /// Subscribe
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Subscribe(IReadOnlyList<string> tokens)
        {
            // The publish token comes from tokens[4] and is stored for each channel and attribute,
            // and a repeat subscribe replaces it.
            if (tokens.Count < 6)
                return; //bail out without reply
            var attribute = tokens[2];
            var channel = Functions.GetChannel( Channels, Emulator, tokens);
            var index = tokens[4];

            switch (attribute)
            {
                case "level":
                    if (channel == 0)
                        return;
                    // Subscribing answers +OK and then publishes the current value at once, so the
                    // subscriber starts with the present state.
                    Gains[channel - 1].SubscribeIndex = index;
                    await Emulator.Reply("+OK\r\n");
                    await Emulator.Reply("! \"publishToken\":\"" + index + "\" \"value\":" + Gains[channel - 1].Value +
                                         "\r\n");
                    break;
                case "mute":
                    if (channel == 0)
                        return;
                    Mutes[channel - 1].SubscribeIndex = index;
                    await Emulator.Reply("+OK\r\n");
                    await Emulator.Reply("! \"publishToken\":\"" + index + "\" \"value\":" + Mutes[channel - 1].IsMuted.ToString().ToLower() + "\r\n");
                    break;
            }
        }

        /// <summary>
        /// Toggle
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Toggle(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            // Unlike Get and Set, this attribute is matched case-insensitively, and only mute can
            // be toggled.
            if (tokens[2].ToLower() != "mute")
                return; //bail out without reply
            var channel = Functions.GetChannel(Channels, Emulator, tokens);
            if (channel == 0)
                return;
            // The mute flag is flipped in place, and a subscribed channel then receives the new
            // value after +OK.
            Mutes[channel - 1].IsMuted = !Mutes[channel - 1].IsMuted;
            await Emulator.Reply("+OK\r\n");
            if (Mutes[channel - 1].SubscribeIndex != "")
            {
                await Emulator.Reply("! \"publishToken\":\"" + Mutes[channel - 1].SubscribeIndex + "\" \"value\":" + Mutes[channel - 1].IsMuted.ToString().ToLower() + "\r\n");
            }
        }

        /// <summary>
        /// UnSubscribe
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Unsubscribe(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 5)
                return; //bail out without reply
            var attribute = tokens[2];
            var channel = Functions.GetChannel(Channels, Emulator, tokens);
            switch (attribute)
            {
                case "level":
                    if (channel == 0)
                        return;
                    // Clearing SubscribeIndex to empty stops the publish lines that Set and Toggle
                    // send for this channel.
                    Gains[channel - 1].SubscribeIndex = "";
                    await Emulator.Reply("+OK\r\n");

                    break;
                case "mute":
                    if (channel == 0)
                        return;
                    Mutes[channel - 1].SubscribeIndex = "";
                    await Emulator.Reply("+OK\r\n");

                    break;
            }
        }

        /// <summary>
        /// Gets the channels.
        /// </summary>
        /// <value>
        /// The Tesira level channels
        /// </value>
        private int Channels { get; }
        /// <summary>
        /// Gets the gains.
        /// </summary>
        /// <value>
        /// The Tesira level gains
        /// </value>
        private Gain[] Gains { get; }
        /// <summary>
        /// Gets or sets the Instance tag.
        /// </summary>
        /// <value>
        /// The Tesira level instance tag
        /// </value>
        private String InstanceTag { get; set; }
        /// <summary>
        /// Gets the labels.
        /// </summary>
        /// <value>
        /// The Tesira level gain labels
        /// </value>
        private String[] Labels { get; }
        /// <summary>
        /// Gets the mutes.
        /// </summary>
        /// <value>
        /// The Tesira level Mutes
        /// </value>
        private Mute[] Mutes { get; }
    }
}
