using System;

namespace Selridor.BareMachineRecovery.Helpers
{
  public static class IcaclsHelper
  {
    public static void RestoreFileAccessPermisions(string path, string WorkingDir, string accessControlFileName)
    {
      Console.WriteLine("Start Restore File Access Permisions");

      // Unlike save, the path is not quoted here, so a path with spaces splits into several
      // arguments.
      string args = path + " /restore " + accessControlFileName + " /t /c /q /l";

      var console = GetConsole(WorkingDir);

      console.StartInfo.Arguments = args;
      console.Start();
      // All output is read before WaitForExit; waiting first could block once the redirected
      // output buffer fills.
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

      string args = "\"" + path + "\" /save " + accessControlFileName + " /t /c /q /l";

      var console = GetConsole(WorkingDir);

      console.StartInfo.Arguments = args;
      console.Start();
      using (var consOutput = console.StandardOutput)
      {
        Console.WriteLine(consOutput.ReadToEnd());
      }
      console.WaitForExit();
      Console.WriteLine("Finish Saving File Access Permisions");
    }

    /// <summary>
    /// Standard error is not redirected, so icacls errors go straight to this process's console;
    /// only standard output is captured and echoed.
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
