using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNix
{
    /// <summary>
    /// One router with a fixed input count and one selected input per output. Output numbers are
    /// 1-based in the protocol.
    /// </summary>
    internal class Router
    {
        internal Router(string instanceTag, int inputs, int outputs, TesiraEmulator emulator)
        {
            InstanceTag = instanceTag;
            Emulator = emulator;
            RouterInputs = inputs;
            RouterOutputs = new RouterOutput[outputs];
            for (int i = 0; i < outputs; i++)
            {
                RouterOutputs[i] = new RouterOutput();
            }
        }

        /// <summary>
        /// Gets the emulator.
        /// </summary>
        /// <value>
        /// Tesira Emulator for this router
        /// </value>
        internal TesiraEmulator Emulator { get; }

        /// <summary>
        /// Process get commands for routers
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Get(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            string attribute = tokens[2];
            switch (attribute)
            {
                case "numInputs":
                    await Emulator.Reply("+OK \"value\":" + RouterInputs + "\r\n");
                    break;

                case "numOutputs":
                    // The output count comes from the array length rather than a stored number.
                    await Emulator.Reply("+OK \"value\":" + RouterOutputs.Length + "\r\n");
                    break;

                case "input":
                    // GetOutput sends its own error reply, so an out-of-range output only needs
                    // to be ignored here.
                    int output = Functions.GetOutput(RouterOutputs, Emulator, tokens);
                    if (output < 1 || output > RouterOutputs.Length)
                        return;
                    await Emulator.Reply("+OK \"value\":" + RouterOutputs[output - 1].SelectedInput + "\r\n");
                    break;
            }
        }
        /// <summary>
        /// Parse command for routers
        /// </summary>
        /// <param name="tokens"></param>
        internal async Task Parse(string[] tokens)
        {
            if (tokens.Length < 2)
                return; //bail out without reply
            var token = tokens[1].ToLower();

            switch (token)
            {
                case "get":
                    await Get(tokens);
                    break;
                case "set":
                    await Set(tokens);
                    break;
            }
        }

        /// <summary>
        /// Process set commands for routers
        /// </summary>
        /// <param name="tokens"></param>
        /// <returns></returns>
        private async Task Set(IReadOnlyList<string> tokens)
        {
            if (tokens.Count < 3)
                return; //bail out without reply
            var attribute = tokens[2];
            // Both indices are parsed before the attribute is known, so any set with bad indices
            // sends error replies, even when the attribute is not "input".
            var input = Functions.GetInput(RouterInputs, Emulator, tokens);
            var output = Functions.GetOutput(RouterOutputs, Emulator, tokens);

            switch (attribute)
            {
                case "input":
                    // Input -2 marks a missing or unparsable token. Other out-of-range inputs,
                    // such as -1 or values above the count, are still stored after GetInput has
                    // sent its error.
                    if (output < 1 || output > RouterOutputs.Length || input == -2) return;
                    RouterOutputs[output - 1].SelectedInput = input;
                    await Emulator.Reply("+OK\r\n");
                    break;
            }
        }

        /// <summary>
        /// Gets or sets the Instance tag.
        /// </summary>
        /// <value>
        /// Tesira Router Instance Tag
        /// </value>
        internal string InstanceTag { get; private set; }

        /// <summary>
        /// Gets the inputs.
        /// </summary>
        /// <value>
        /// Number of router inputs to this Tesira Router
        /// </value>
        internal int RouterInputs { get; }

        /// <summary>
        /// Gets the outputs.
        /// </summary>
        /// <value>
        /// Number of router outputs to this Tesira Router
        /// </value>
        internal RouterOutput[] RouterOutputs { get; }
    }

    /// <summary>
    /// The state of one router output. SelectedInput starts at 0.
    /// </summary>
    internal class RouterOutput
    {
        /// <summary>
        /// Gets or sets the Selected Input.
        /// </summary>
        /// <value>
        /// Gets or sets the Selected Input to this Tesira Router Output
        /// </value>
        internal int SelectedInput { get; set; }
        /// <summary>
        /// Gets or sets the subscribe index.
        /// </summary>
        /// <value>
        /// The Tesira Router subscription index
        /// </value>
        internal String SubscribeIndex { get; set; } = "";
    }
}
