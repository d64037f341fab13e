using System;

namespace FENLERIO.Tests
{
    /// <summary>
    /// The stand-in device's signal: physical channel c carries 0.25·(c+1)·sin(2π·10·n/rate) V.
    /// </summary>
    internal static class Signal
    {
        public static double Volts(int channel, long n, double rate)
        {
            return 0.25 * (channel + 1) * Math.Sin(2 * Math.PI * 10 * n / rate);
        }

        public static int Code(int channel, long n, double rate, double span)
        {
            return (int)Math.Round(Volts(channel, n, rate) / span * 16777216);
        }
    }
}
