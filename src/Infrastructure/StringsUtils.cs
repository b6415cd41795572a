using System;

namespace Selridor.BareMachineRecovery.Infrastructure
{
    public static class StringsUtils
    {
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// A byte count as a readable size, for example 1536 gives "1.5 KB".
        /// </summary>
        public static string SizeSuffix(long value)
        {
            if (value < 0)
            {
                return "-" + SizeSuffix(-value);
            }

            int order = 0;
            decimal size = value;
            while (size >= 1024 && order < SizeSuffixes.Length - 1)
            {
                size /= 1024;
                order++;
            }
            return string.Format("{0:0.#} {1}", size, SizeSuffixes[order]);
        }
    }
}
