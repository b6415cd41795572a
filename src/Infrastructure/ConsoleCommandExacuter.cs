using System;
using System.Diagnostics;

namespace Selridor.BareMachineRecovery.Infrastructure
{
    public static class ConsoleCommandExacuter
    {
        /// <summary>
        /// Starts the console program and types the command line into it, then "exit"; its output
        /// is echoed to this console.
        /// </summary>
        public static void Execute(string fileName, string command)
        {
            using var process = new Process()
            {
                StartInfo =
                {
                    FileName = fileName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
            process.Start();
            using (var input = process.StandardInput)
            {
                input.WriteLine(command);
                input.WriteLine("exit");
            }
            Console.WriteLine(process.StandardOutput.ReadToEnd());
            process.WaitForExit();
        }
    }
}
