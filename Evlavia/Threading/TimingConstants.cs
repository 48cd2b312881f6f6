/*
 * Names common durations as nested static classes read like a path, such as
 * TimingConstants.Minutes.Two.AsTimeSpan. Each gives a TimeSpan, a millisecond count for APIs
 * taking an int, or both.
 */
using System;

namespace Evlavia.Threading
{
    public static class TimingConstants
    {
        public static class Seconds
        {
            public static class Quarter
            {
                /// <summary>
                /// A quarter of a second is 250 milliseconds.
                /// </summary>
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 0, 0, 0, 250);
            }

            public static class One
            {
                /// <summary>
                /// Int constants are compile-time values copied into the calling code, while
                /// AsTimeSpan fields are read at run time.
                /// </summary>
                public const int InMilliseconds = 1000;
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 0, 1);
            }
            public static class Two
            {
                public const int InMilliseconds = 2000;
            }
            public static class Five
            {
                public const int InMilliseconds = 5000;
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 0, 5);
            }

            public static class Ten
            {
                public const int InMilliseconds = 10000;
            }
        }

        public static class Minutes
        {
            public static class One
            {
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 1, 0);
            }

            public static class Two
            {
                /// <summary>
                /// Two minutes expressed in whole seconds.
                /// </summary>
                public const int Seconds = 120;
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 2, 0);
            }

            public static class Ten
            {
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 10, 0);
            }
        }

        public static class Hours
        {
            public static class One
            {
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(1, 0, 0);
            }

            public static class Quarter
            {
                /// <summary>
                /// A quarter of an hour, fifteen minutes, the same span as fifteen times
                /// Minutes.One.AsTimeSpan.
                /// </summary>
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(0, 15, 0);
            }

            public static class Six
            {
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(6, 0, 0);
            }
        }

        public static class Days
        {
            public static class One
            {
                /// <summary>
                /// Built with the days, hours, minutes, seconds overload, so it spans exactly 24
                /// hours.
                /// </summary>
                public static readonly TimeSpan AsTimeSpan = new TimeSpan(1, 0, 0, 0);
            }
        }
    }
}
