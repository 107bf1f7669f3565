/*
 * Holds one level channel's mute flag and its publish token; an empty token means no subscriber.
 */
using System;

namespace AldaNix
{
    internal class Mute
    {
        internal Mute(int channel)
        {
            Channel = channel;
        }

        internal int Channel { get; private set; }
        internal bool IsMuted { get; set; }

        internal String SubscribeIndex { get; set; } = "";
    }
}
