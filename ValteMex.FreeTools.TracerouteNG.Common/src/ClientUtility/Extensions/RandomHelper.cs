using System;

namespace ValteMex.NetPath.Client.Utility.Extensions
{
    public static class RandomHelper
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// A random number over the whole uint range.
        /// </summary>
        public static uint GetRandomNumber()
        {
            lock (Random)
            {
                return (uint)Random.Next() << 1 ^ (uint)Random.Next(2);
            }
        }
    }
}
