/*
 * Turns uptime text such as "3w 2d 15:30:16" into a TimeSpan. ConvertUpTime removes spaces and
 * peels off each number-and-unit-letter prefix in turn. It then parses whatever is left as a clock
 * time. All of this runs under one shared static lock, and any exception yields a zero TimeSpan.
 */
using System;
using System.Collections.Generic;

namespace RaldeNo.Integration.Service.Mikrotik
{
    public class MikrotikUtils
    {
        /// <summary>
        /// Shared monitor for all ConvertUpTime calls; the inner lock re-enters it on the same
        /// thread.
        /// </summary>
        private static object _lock = new object();
        #region ConvertUpTime

        private static int SecondsInAWeek = 604800;
        private static int SecondsInADay = 86400;
        private static int SecondsInAHour = 3600;
        private static int SecondsInAMinutes = 60;

        public static TimeSpan ConvertUpTime(string upTime)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(upTime))
                    return new TimeSpan();
                try
                {
                    // Maps each unit letter to its seconds; a letter counts only when it is not
                    // the first character of the remaining text.
                    Dictionary<string, int> unitToSeconds = new Dictionary<string, int> {
                                                                                            { "w", SecondsInAWeek   }
                                                                                        , { "d", SecondsInADay      }
                                                                                        , { "h", SecondsInAHour     }
                                                                                        , { "m", SecondsInAMinutes  }
                                                                                        , { "s", 1                  }
                                                                                       };

                    lock (_lock)
                    {
                        int upTimeInSeconds = 0;
                        upTime = upTime.Replace(" ", "");
                        foreach (var unitToSecondTuple in unitToSeconds)
                        {
                            // Only the first occurrence counts, and the text before it must
                            // convert to Int32, or the catch returns zero.
                            int timeUnitPosition = upTime.IndexOf(unitToSecondTuple.Key);

                            if (timeUnitPosition > 0)
                            {
                                string amount = upTime.Substring(0, timeUnitPosition);

                                upTimeInSeconds += Convert.ToInt32(amount) * unitToSecondTuple.Value;

                                // Drops the consumed prefix, e.g. "3w2d15:30:16" becomes
                                // "2d15:30:16" after adding 3*604800 = 1814400 seconds.
                                upTime = upTime.Substring(timeUnitPosition + 1, upTime.Length - timeUnitPosition - 1);
                            }
                        }

                        TimeSpan remainingPart = new TimeSpan();

                        // A remainder of "15:30:16" adds 55816 seconds; an empty remainder fails
                        // to parse and adds nothing.
                        if (TimeSpan.TryParse(upTime, out remainingPart))
                        {
                            upTimeInSeconds += Convert.ToInt32(remainingPart.TotalSeconds);
                        }
                        return new TimeSpan(0, 0, upTimeInSeconds);
                    }
                }
                catch (Exception)
                {
                    return new TimeSpan();
                }
            }
        }

        /// <summary>
        /// Calls the week-day-clock form and the plain clock form; the results are discarded.
        /// </summary>
        public static void TestConvertUpTime()
        {
            MikrotikUtils.ConvertUpTime("3w 2d 15:30:16");
            MikrotikUtils.ConvertUpTime("05:30:05");
        }
        #endregion

    }
}
