/*
 * Saves and restores file access permissions by running icacls.exe in a hidden window with the
 * given working directory, so a relative accessControlFileName is resolved there. Both methods use
 * the same flags: /t for all files and subfolders, /c to continue after errors, /q to suppress
 * success messages and /l to act on symbolic links themselves. Standard output is read to its end
 * and echoed before WaitForExit, so a full pipe cannot block the child; standard error is not
 * redirected.
 */
using System;

namespace Selridor.BareMachineRecovery.Helpers
{
  public static class IcaclsHelper
  {
    public static void RestoreFileAccessPermisions(string path, string WorkingDir, string accessControlFileName)
    {
      Console.WriteLine("Start Restore File Access Permisions");

      // Each argument is passed on its own, so a path with spaces stays one argument.
      string[] args = { path, "/restore", accessControlFileName, "/t", "/c", "/q", "/l" };

      using var console = GetConsole(WorkingDir);

      foreach (var arg in args)
      {
        console.StartInfo.ArgumentList.Add(arg);
      }
      console.Start();
      using (var consOutput = console.StandardOutput)
      {
        Console.WriteLine(consOutput.ReadToEnd());
      }
      console.WaitForExit();
      Console.WriteLine("Finish Restoring File Access Permisions");
    }

    public static void SaveFileAccessPermisions(string path, string WorkingDir, string accessControlFileName)
    {
      Console.WriteLine("Start Save File Access Permisions");

      string[] args = { path, "/save", accessControlFileName, "/t", "/c", "/q", "/l" };

      using var console = GetConsole(WorkingDir);

      foreach (var arg in args)
      {
        console.StartInfo.ArgumentList.Add(arg);
      }
      console.Start();
      using (var consOutput = console.StandardOutput)
      {
        Console.WriteLine(consOutput.ReadToEnd());
      }
      console.WaitForExit();
      Console.WriteLine("Finish Saving File Access Permisions");
    }

    /// <summary>
    /// Builds the process without starting it; callers add the arguments, start it and dispose it.
    /// </summary>
    private static System.Diagnostics.Process GetConsole(string WorkingDir)
    {
      return new System.Diagnostics.Process()
      {
        StartInfo =
        {
          WorkingDirectory = WorkingDir,
          FileName = "icacls.exe",
          WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
          UseShellExecute = false,
          CreateNoWindow = true,
          RedirectStandardInput = true,
          RedirectStandardOutput = true,
          RedirectStandardError = false
        }
      };
    }
  }
}
