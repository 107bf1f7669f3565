/*
 * Holds one logic channel's flag, its label and its publish token; an empty token means nothing is
 * published.
 */
using System;

namespace AldaNix
{
    internal class State
    {
        internal State(int channel, String label)
        {
            Channel = channel;
            Label = label;
        }

        internal int Channel { get; private set; }
        internal bool IsSet { get; set; }

        internal String Label { get; set; }

        internal String SubscribeIndex { get; set; } = "";

    }

}
