using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AldaNix
{
    /// <summary>
    /// Process session messages
    /// </summary>

    internal class Session
    {
        /// <summary>
        /// Get commands for sessions ie get alias count
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Get(IReadOnlyList<string> tokens, TesiraEmulator emulator)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            string command = tokens[2].ToLower();
            var reply = new StringBuilder();
            // The alias list is built before the command is checked, so it is built even for
            // unknown commands. With aliases A and B, the reply is +OK "list":["A" "B"].
            foreach (var name in emulator.Aliases)
            {
                reply.Append($"\"{name}\" ");
            }

            switch (command)
            {
                case "aliases":
                {
                    await emulator.Reply("+OK " + "\"list\":" + '[' + reply.ToString().Trim() + ']' + "\r\n");
                    break;
                }
            }
        }

        /// <summary>
        /// Parse command for session messages
        /// </summary>
        /// <param name="tokens"></param>
        internal async Task Parse(string[] tokens, TesiraEmulator emulator)
        {
            if (tokens.Length < 2)
                return; //bail out without reply
            var token = tokens[1].ToLower();

            switch (token)
            {
                case "get":
                {
                    await Get(tokens, emulator);
                    break;
                }
                case "set":
                {
                    await Set(tokens, emulator);
                    break;
                }
            }
        }

        /// <summary>
        /// Set commands for sessions ie set verbose true, set detailed resonse true
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Set(IReadOnlyList<string> tokens, TesiraEmulator emulator)
        {
            // Verbose and detailedResponse are acknowledged, but no mode changes. Any other
            // attribute gets no reply.
            if (tokens.Count < 3)
                return; //bail out without reply
            string attribute = tokens[2].ToLower();

            switch (attribute)
            {
                case "verbose":
                {
                    await emulator.Reply("+OK\r\n");
                    break;
                }
                case "detailedresponse":
                {
                    await emulator.Reply("+OK\r\n");
                    break;
                }
            }
        }
    }
}
