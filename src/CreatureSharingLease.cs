using System;

namespace MapTracker
{
    internal static class CreatureSharingLease
    {
        internal const int Minimum = 30;
        internal const int Maximum = 180;

        internal static int Seconds(int creatures, int recipients)
        {
            // Cap the combined send rate across recipients. A larger population receives a
            // longer lease rather than a faster refresh cadence.
            double rate = Math.Min(2048d, 8192d / Math.Max(1, recipients));
            // 10 recipients give a rate of 819.2; 100 creatures then need 15 + ceil(62.5) = 78 s.
            // One recipient (rate 2048) gives 15 + 25 = 40 s. The result is kept within 30–180 s.
            int scaled = 15 + (int)Math.Ceiling(Math.Max(0, creatures) * 512d / rate);
            return Math.Max(Minimum, Math.Min(Maximum, scaled));
        }

        internal static int Clamp(int seconds)
        {
            return Math.Max(Minimum, Math.Min(Maximum, seconds));
        }
    }
}
