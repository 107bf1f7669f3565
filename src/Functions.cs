using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AldaNix
{
    /// <summary>
    /// Token parsers shared by the command handlers. On bad input they send an error reply and wait
    /// for it, so it comes before any later reply.
    /// </summary>
    internal static class Functions
    {
        /// <summary>
        /// Gets the channel.
        /// </summary>
        /// <param name="channels">The channels.</param>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static int GetChannel(int channels, TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // The channel is read from tokens[3]. Both a missing token and non-numeric text become
            // 0.
            int channel = (tokens.Count > 3 ? int.TryParse(tokens[3], out int temp) ? temp : 0 : 0);
            if (channel == 0)
            {
                // There is no return here, so 0 falls through to the range check and a second
                // error is sent. For example, a missing channel gives "not enough parameters"
                // plus "received:0".
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            // Valid channels are 1..channels, and anything else returns 0 as the failure signal.
            if (channel < 0 || channel > channels)
            {
                tesiraEmulator.Reply("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:" + channels + " received:" + channel).Wait();
                return 0;
            }

            return channel;
        }

        /// <summary>
        /// Gets the input.
        /// </summary>
        /// <param name="routerInputs">The router inputs.</param>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static int GetInput(int routerInputs, TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // The input is read from tokens[4]. -2 marks a missing or unparsable token, and -1
            // passes the range check.
            int routerInput = (tokens.Count > 4 ? int.TryParse(tokens[4], out int temp) ? temp : -2 : -2);
            if (routerInput == -2)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            // The out-of-range value is still returned. The caller must decide whether to reject
            // it.
            if (routerInput < -1 || routerInput > routerInputs)
            {
                tesiraEmulator.Reply("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:" + routerInputs + " received:" + routerInput).Wait();
            }
            return routerInput;
        }


        /// <summary>
        /// Gets the label.
        /// </summary>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static string GetLabel(IReadOnlyList<string> tokens)
        {
            // A missing label token gives "", and the callers differ in whether they accept it.
            return tokens.Count > 4 ? tokens[4] : "";
        }

        /// <summary>
        /// Gets the output.
        /// </summary>
        /// <param name="routerOutputs">The router outputs.</param>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static int GetOutput(RouterOutput[] routerOutputs, TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // -1 marks a missing or unparsable output. It also fails the 1..Length check, so two
            // errors are sent.
            int routerOutput = (tokens.Count > 3 ? int.TryParse(tokens[3], out int temp) ? temp : -1 : -1);
            if (routerOutput == -1)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            if (routerOutput < 1 || routerOutput > routerOutputs.Length)
            {
                tesiraEmulator.Reply("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:" + routerOutputs.Length + " received:" + routerOutput).Wait();
            }

            return routerOutput;
        }

        /// <summary>
        /// Gets the output state.
        /// </summary>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static string GetOutputState(TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // "err" is the failure signal, and the check here is on tokens[3].
            var outputState = (tokens.Count >= 4 ? tokens[3] : "err");
            if (tokens.Count < 4)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            return outputState;
        }

        /// <summary>
        /// Gets the output value.
        /// </summary>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static decimal GetOutputValue(TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // -998 means too few tokens and -999 means unparsable text. A client that sends
            // exactly -999 or -998 gets a parse error.
            var value = tokens.Count > 3 ? decimal.TryParse(tokens[3], out var temp) ? temp : -999 : -998;
            if (value == -999)
            {
                tesiraEmulator.Reply("-ERR Parse error at 16: could not parse value").Wait();
            }
            if (value == -998)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }

            return value;
        }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static string GetState(TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // The state is read from tokens[4]. The text is returned unvalidated, so the caller
            // decides what counts as true.
            var state = (tokens.Count >= 5 ? tokens[4] : "err");
            if (tokens.Count < 5)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            return state;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static decimal GetValue(TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // This follows the same sentinel scheme as GetOutputValue, but reads tokens[4].
            var value = tokens.Count > 4 ? decimal.TryParse(tokens[4], out var temp) ? temp : -999 : -998;
            if (value == -999)
            {
                tesiraEmulator.Reply("-ERR Parse error at 16: could not parse value").Wait();
            }
            if (value == -998)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }

            return value;
        }

        /// <summary>
        /// Gets the selection.
        /// </summary>
        /// <param name="routerInputs">The router inputs.</param>
        /// <param name="tesiraEmulator">The emulator.</param>
        /// <param name="tokens">The tokens.</param>
        /// <returns></returns>
        internal static int GetSelection(int routerInputs, TesiraEmulator tesiraEmulator, IReadOnlyList<string> tokens)
        {
            // Like GetInput, this returns -2 for a missing token, but it reads tokens[3].
            int routerInput = (tokens.Count > 3 ? int.TryParse(tokens[3], out var temp) ? temp : -2 : -2);
            if (routerInput == -2)
            {
                tesiraEmulator.Reply("-ERR Parse error at 22: not enough parameters supplied").Wait();
            }
            if (routerInput < -1 || routerInput > routerInputs)
            {
                tesiraEmulator.Reply("-ERR INVALID_PARAMETER Index out of range:channelIndex min:1 max:" + routerInputs + " received:" + routerInput).Wait();
            }

            return routerInput;
        }
    }
}
