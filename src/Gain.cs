/*
 * Holds one level channel's gain, its limits and its publish token. Max and Min each stay within
 * -100 to 12. Value is clamped only when it is set, so narrowing the limits later leaves a stored
 * value as it was.
 */
using System;

namespace AldaNix
{
    internal class Gain
    {
        #region Private backing attributes
        private decimal _max = 12;
        private decimal _min = -100;
        private decimal _value;


        #endregion

        internal Gain(int channel)
        {
            Channel = channel;
        }

        internal int Channel { get; set; }
        internal String SubscribeIndex { get; set; } = "";
        internal decimal Max
        {
            get { return _max; }
            set
            {
                if (value < -100) value = -100;
                if (value > 12) value = 12;
                _max = value;
            }
        }
        internal decimal Min
        {
            get { return _min; }
            set
            {
                if (value < -100) value = -100;
                if (value > 12) value = 12;
                _min = value;
            }
        }
        internal decimal Value
        {
            get { return _value; }
            set
            {
                // When Min exceeds Max the second check wins, so with Min 0 and Max -10 a value of
                // 5 becomes -10.
                if (value < Min) value = Min;
                if (value > Max) value = Max;
                _value = value;
            }
        }
    }
}
