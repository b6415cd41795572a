/*
 * Gives each test its own copy of the sample machine tree under the temp folder and points
 * processes at it. BMR_MACHINE is set both in the .NET environment and through libc setenv, and
 * stubs/bin is put first on PATH. Disposing removes the copy. The assembly attribute runs tests
 * one at a time because these settings are process-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selridor.BareMachineRecovery.Tests
{
    /// <summary>
    /// A fresh copy of the sample machine (stubs/machine) in a temporary folder, set as BMR_MACHINE
    /// for the managed stand-ins, the native one and the scripts, with stubs/bin first on PATH.
    /// </summary>
    public sealed class StandInMachine : IDisposable
    {
        /// <summary>
        /// Resolved once per process.
        /// </summary>
        private static readonly string Stubs = FindStubs();

        public StandInMachine()
        {
            Root = Path.Combine(Path.GetTempPath(), "bmr-" + Guid.NewGuid().ToString("N"));
            // cp -a keeps the sample's modes and symbolic links, which the tests inspect.
            Run("cp", "-a", Path.Combine(Stubs, "machine"), Root);
            Environment.SetEnvironmentVariable("BMR_MACHINE", Root);
            // Environment.SetEnvironmentVariable changes only the runtime's own copy of the
            // environment, so setenv makes native code see the same value.
            setenv("BMR_MACHINE", Root, 1);
            string bin = Path.Combine(Stubs, "bin");
            string path = Environment.GetEnvironmentVariable("PATH");
            // The prefix check adds stubs/bin only once when many tests run in one process.
            if (!path.StartsWith(bin))
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            }
        }

        public string Root { get; }

        /// <summary>
        /// For example, machine["C:"] gives Root/C:.
        /// </summary>
        public string this[string relativePath] => Path.Combine(Root, relativePath);

        public static void Run(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file);
            foreach (var a in args)
            {
                start.ArgumentList.Add(a);
            }
            using (var p = Process.Start(start))
            {
                p.WaitForExit();
                // Any nonzero exit code fails the calling test.
                Assert.Equal(0, p.ExitCode);
            }
        }

        public void Dispose()
        {
            Run("rm", "-rf", Root);
        }

        private static string FindStubs()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binary's folder until a folder containing stubs/machine is
            // found.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "machine")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs");
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);
    }
}
