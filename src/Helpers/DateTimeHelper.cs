using System;

namespace Selridor.BareMachineRecovery.Helpers
{
    public static class DateTimeHelper
    {
        public static long DateTimeToUnixSecond(DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The way back, as local time.
        /// </summary>
        public static DateTime UnixSecondToDateTime(long unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
        }
    }
}
