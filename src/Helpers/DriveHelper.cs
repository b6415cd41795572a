/*
 * Manages Windows volume drive letters and formatting for restore work. Letter operations go
 * through Win32 volume mount point calls in NativeMethods, which take letters in "X:\" form, and
 * FormatDriveLetter turns any string starting with a letter into that form. Formatting finds the
 * volume among WMI Win32_Volume objects by its DeviceID. It tries the WMI Format method and falls
 * back to running the format command when WMI reports code 18 or the volume has no capacity.
 * SetDriveLetter combines these to give a restored volume its backed-up letter, asking the user on
 * the console to move or remove whichever volume already holds it.
 */
using Selridor.BareMachineRecovery.DTO;
using Selridor.BareMachineRecovery.Infrastructure;
using System;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Selridor.BareMachineRecovery.Helpers
{
  public static class DriveHelper
  {
    /// <summary>
    /// Matches a string made only of ASCII letters; it is applied to a single character, so it
    /// checks that a drive letter starts with A–Z or a–z.
    /// </summary>
    private const string _letterPattern = "^[a-zA-Z]+$";
    /// <summary>
    /// Buffer size for volume GUID paths, the Win32 MAX_PATH value.
    /// </summary>
    private const int MAX_PATH = 260;
    /// <summary>
    /// Mounts the volume named by its GUID path at newDiskLetter, which must end in a backslash as
    /// SetVolumeMountPoint requires (CmdFormat passes "E:\"). A failure is raised as an exception
    /// built from the last Win32 error, whereas ChangeDriveLetter reports false.
    /// </summary>
    public static void AssigneDriveLetter(string volumeGuidPath, string newDiskLetter)
    {
      StringBuilder sb = new StringBuilder(volumeGuidPath, MAX_PATH);
      if (!NativeMethods.SetVolumeMountPoint(newDiskLetter, sb.ToString()))
      {
        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
      }
    }

    /// <summary>
    /// Moves a volume from one letter to another, both given as "X:\". The GUID path is read before
    /// the old mount point is deleted, because afterwards the old letter no longer resolves to the
    /// volume. Each failing Win32 step becomes an exception from its last error, which is caught,
    /// printed and reported as false.
    /// </summary>
    public static bool ChangeDriveLetter(string currentDiskLetter, string newDiskLetter)
    {
      try
      {
        StringBuilder sb = new StringBuilder(MAX_PATH);
        if (!NativeMethods.GetVolumeNameForVolumeMountPoint(currentDiskLetter, sb, MAX_PATH))
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        if (!NativeMethods.DeleteVolumeMountPoint(currentDiskLetter))
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        if (!NativeMethods.SetVolumeMountPoint(newDiskLetter, sb.ToString()))
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Reformats the matching volume with its current file system, cluster size, label and
    /// compression flag; true only when the volume was found and WMI's Format returned 0.
    /// </summary>
    public static bool FormatDrive(string volumeGuidPath)
    {

      ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
      var volumes = q.Get();
      foreach (ManagementObject volume in volumes)
      {
        if (volume["DeviceID"].ToString().Equals(volumeGuidPath, StringComparison.InvariantCultureIgnoreCase))
        {
          var fileSystem = volume["FileSystem"].ToString();
          bool quickFormat = true;
          // WMI returns BlockSize as UInt64, so it is unboxed as that type before narrowing to int
          // for the Format call; quick format is always used.
          int clusterSize = (int)((UInt64)volume["BlockSize"]);
          string label = "";
          // A volume with no label yields null here, and an empty string is passed to Format
          // instead.
          if (volume["Label"] != null)
          {
            label = volume["Label"].ToString();
          }
          bool enableCompression = (bool)volume["Compressed"];

          UInt32 result = (UInt32)volume.InvokeMethod(
            "Format",
            new object[] { fileSystem, quickFormat, clusterSize, label, enableCompression }
            );
          return result == 0;
        }
      }
      return false;
    }

    /// <summary>
    /// Formats the volume with the given settings. It defaults to NTFS when fileSystem is null or
    /// empty, to 4096-byte clusters when clusterSize is 0, and to an empty label for null. Volumes
    /// with a Capacity above zero go through WmiFormat and others go to CmdFormat. It prints a
    /// message and returns false when no volume's DeviceID matches.
    /// </summary>
    public static bool FormatDrive(string targetVolumeGuidPath, string fileSystem, int clusterSize, string volumeLabel, bool compressed)
    {
      if (string.IsNullOrEmpty(fileSystem)) fileSystem = "NTFS";
      bool quickFormat = true;

      if (clusterSize == 0) clusterSize = 4096;

      string labelToSet = "";
      if (volumeLabel != null) labelToSet = volumeLabel;

      ManagementObjectSearcher q = new ManagementObjectSearcher("SELECT * FROM Win32_Volume");
      var volumes = q.Get();
      foreach (ManagementObject v in volumes)
      {
        string volGuid = v["DeviceID"].ToString();
        if (volGuid.Equals(targetVolumeGuidPath, StringComparison.InvariantCultureIgnoreCase))
        {
          bool result = false;

          if ((v["Capacity"] != null) && ((UInt64)v["Capacity"] > 0))
          {
            result = WmiFormat(v, fileSystem, clusterSize, quickFormat, labelToSet, compressed);
          }
          else
          {
            result = CmdFormat(v, fileSystem, clusterSize, quickFormat, labelToSet, compressed);
          }
          // The result is what the caller gets; it also decides whether IsReady is called on the
          // refreshed volume info.
          if (result)
          {
            // After a successful format the volume list is read again to find the entry with the
            // same DeviceID; true is returned whether or not that entry is found.
            var volInfo = PhysicalDriveInfoHelper.GetVolumeInfo().FirstOrDefault(
              (x) => x.DeviceID != null && x.DeviceID.Equals(volGuid, StringComparison.InvariantCultureIgnoreCase)
              );
            if (volInfo != null)
            {
              volInfo.IsReady();
              return true;
            }
          }
          return result;
        }
      }
      Console.WriteLine("Volume not found");
      return false;
    }

    /// <summary>
    /// Returns the first letter, in "E:" form without a backslash, that no volume reported by
    /// GetVolumeInfo holds, trying Z down to B, so A is never returned. For example, with Z: and Y:
    /// taken the result is "X:". Throws ArgumentException when every tried letter is in use.
    /// </summary>
    public static string GetFreeDiskLetter()
    {
      var volumes = PhysicalDriveInfoHelper.GetVolumeInfo();

      for (int i = 'Z'; i > 'A'; i--)
      {
        char letter = (char)i;
        string diskLetter = letter + ":";
        if (volumes.FirstOrDefault((v) =>
            v.DriveLetter != null &&
            v.DriveLetter.Equals(diskLetter, StringComparison.InvariantCultureIgnoreCase)
            ) == null)
        {
          return diskLetter;
        }
      }
      throw new ArgumentException("All letter are assigned");
    }

    /// <summary>
    /// Returns the volume GUID path mounted at diskLetter, or null when the Win32 lookup fails for
    /// any reason.
    /// </summary>
    public static string GetVolumeGuidPathFromLetter(string diskLetter)
    {
      StringBuilder sb = new StringBuilder(MAX_PATH);
      if (!NativeMethods.GetVolumeNameForVolumeMountPoint(diskLetter, sb, MAX_PATH))
      {
        return null;
      }
      return sb.ToString();
    }

    /// <summary>
    /// True when the letter resolves to a volume; any lookup failure, including malformed input,
    /// counts as unassigned.
    /// </summary>
    public static bool IsDriveLetterAssigned(string diskLetter)
    {
      StringBuilder sb = new StringBuilder(MAX_PATH);
      if (!NativeMethods.GetVolumeNameForVolumeMountPoint(diskLetter, sb, MAX_PATH))
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Uses the same lookup and delete steps as ChangeDriveLetter but mounts nothing afterwards.
    /// The lookup makes a letter that names no volume fail before deletion is tried.
    /// </summary>
    public static bool RemoveDriveLetter(string currentDiskLetter)
    {
      try
      {
        StringBuilder sb = new StringBuilder(MAX_PATH);
        if (!NativeMethods.GetVolumeNameForVolumeMountPoint(currentDiskLetter, sb, MAX_PATH))
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        if (!NativeMethods.DeleteVolumeMountPoint(currentDiskLetter))
        {
          Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Gives targetVolume the letter recorded for backupedVolume, doing nothing when no letter was
    /// recorded or the target already has it. Each pass of the loop reads the current volumes. If
    /// another volume holds the wanted letter, the user picks a new letter for it or types remove.
    /// An empty answer, an invalid letter or a failed change asks again, and the loop ends only
    /// once the wanted letter is mounted on the target.
    /// </summary>
    public static void SetDriveLetter(WmiVolumeInfo backupedVolume, WmiVolumeInfo targetVolume)
    {
      if (string.IsNullOrEmpty(backupedVolume.DriveLetter))
      {
        return;
      }
      if (!backupedVolume.DriveLetter.Equals(targetVolume.DriveLetter, StringComparison.InvariantCultureIgnoreCase))
      {
        bool busy = true;
        while (busy)
        {
          var DiskWithTargetLetter = PhysicalDriveInfoHelper.GetVolumeInfo().FirstOrDefault(
                                (v) => !string.IsNullOrEmpty(v.DriveLetter) &&
                                v.DriveLetter.Equals(backupedVolume.DriveLetter, StringComparison.InvariantCultureIgnoreCase)
                                );
          if (DiskWithTargetLetter != null)
          {
            Console.WriteLine("Select new letter for volume or type \"remove\" to remove disk letter " + DiskWithTargetLetter.DriveLetter);
            string letterToSet = Console.ReadLine();
            if (string.IsNullOrEmpty(letterToSet)) continue;
            if (letterToSet.Equals("remove", StringComparison.InvariantCultureIgnoreCase))
            {
              if (!RemoveDriveLetter(FormatDriveLetter(DiskWithTargetLetter.DriveLetter))) continue;
            }
            else
            {
              // Only the first character of the answer is used, so "Fx" becomes "F:\";
              // FormatDriveLetter throws for a non-letter, which is printed and asked again.
              string newLetter = letterToSet[0].ToString();
              try
              {
                newLetter = FormatDriveLetter(newLetter);
              }
              catch (Exception e)
              {
                Console.WriteLine(e.Message);
                continue;
              }
              if (!ChangeDriveLetter(FormatDriveLetter(DiskWithTargetLetter.DriveLetter), newLetter))
              {
                continue;
              }
            }
          }

          var backupFormatedLetter = FormatDriveLetter(backupedVolume.DriveLetter);

          // A target with no letter has nothing to change, so the backed-up letter is mounted on it.
          bool letterSet = string.IsNullOrEmpty(targetVolume.DriveLetter)
            ? NativeMethods.SetVolumeMountPoint(backupFormatedLetter, targetVolume.DeviceID)
            : ChangeDriveLetter(FormatDriveLetter(targetVolume.DriveLetter), backupFormatedLetter);
          if (letterSet)
          {
            // Refreshes the target's info after the change; the updated value stays local to this
            // method.
            targetVolume = PhysicalDriveInfoHelper.GetVolumeInfo().FirstOrDefault((v) =>
                                  v.DeviceID.Equals(targetVolume.DeviceID, StringComparison.InvariantCultureIgnoreCase)
                                  );
            busy = false;
          }
        }
      }
    }

    /// <summary>
    /// Sets the label on the volume given by its GUID path. The last Win32 error is read right
    /// after the call, before other calls can replace it. On failure, false and that code are
    /// printed and no exception is thrown.
    /// </summary>
    public static void SetVolumeLabel(string VolumeGuidPath, string newLabel)
    {
      var result = NativeMethods.SetVolumeLabel(VolumeGuidPath, newLabel);
      var lastError = Marshal.GetLastWin32Error();

      if (!result)
      {
        Console.WriteLine(result.ToString() + " " + lastError);
      }
    }

    /// <summary>
    /// Formats by running the format command through cmd.exe. A volume without a letter first gets
    /// a free one so the command has a target, and that letter is removed afterwards. For example,
    /// a volume at E: with NTFS, 4096 bytes, label "Data" and compression gives Format E: /y
    /// /fs:NTFS /A:4096 /V:"Data" /C. Exceptions are printed and reported as false; otherwise it
    /// returns true.
    /// </summary>
    private static bool CmdFormat(ManagementObject wmi_volume, string fileSystem, int clusterSize, bool quickFormat, string label, bool enableCompression)
    {
      try
      {
        var targetDriveGuid = wmi_volume["DeviceID"].ToString();
        string targetDriveLetter = null;
        if (wmi_volume["DriveLetter"] != null) targetDriveLetter = wmi_volume["DriveLetter"].ToString();
        string freeletter = null;
        if (string.IsNullOrEmpty(targetDriveLetter))
        {
          freeletter = GetFreeDiskLetter();
          AssigneDriveLetter(targetDriveGuid, freeletter + "\\");
          targetDriveLetter = freeletter;
        }
        string arg = string.Format("Format {0} /y /fs:{1} /A:{2}", targetDriveLetter, fileSystem, clusterSize);
        // Double quotes are stripped from the label so it cannot end the quoted /V value early.
        if (!string.IsNullOrEmpty(label)) arg += string.Format(" /V:\"{0}\"", label.Replace("\"", ""));
        // The /C switch is added only for NTFS.
        if (fileSystem.Equals("NTFS", StringComparison.InvariantCultureIgnoreCase) && enableCompression) arg += " /C";
        ConsoleCommandExacuter.Execute("cmd.exe", arg);
        if (!string.IsNullOrEmpty(freeletter))
        {
          RemoveDriveLetter(freeletter + "\\");
        }
        return true;
      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
      }
      return false;
    }

    /// <summary>
    /// Prints the message for WMI Format codes 1 to 18; any other code prints nothing.
    /// </summary>
    private static void DisplayWmiFormatError(UInt32 result)
    {
      switch (result)
      {
        case 1:
          Console.WriteLine("Unsupported file system");
          break;

        case 2:
          Console.WriteLine("Incompatible media in drive");
          break;

        case 3:
          Console.WriteLine("Access denied");
          break;

        case 4:
          Console.WriteLine("Call canceled");
          break;

        case 5:
          Console.WriteLine("Call cancellation request too late");
          break;

        case 6:
          Console.WriteLine("Volume write protected");
          break;

        case 7:
          Console.WriteLine("Volume lock failed");
          break;

        case 8:
          Console.WriteLine("Unable to quick format");
          break;

        case 9:
          Console.WriteLine("Input/Output (I/O) error");
          break;

        case 10:
          Console.WriteLine("Invalid volume label");
          break;

        case 11:
          Console.WriteLine("No media in drive");
          break;

        case 12:
          Console.WriteLine("Volume is too small");
          break;

        case 13:
          Console.WriteLine("Volume is too large");
          break;

        case 14:
          Console.WriteLine("Volume is not mounted");
          break;

        case 15:
          Console.WriteLine("Cluster size is too small");
          break;

        case 16:
          Console.WriteLine("Cluster size is too large");
          break;

        case 17:
          Console.WriteLine("Cluster size is beyond 32 bits");
          break;

        case 18:
          Console.WriteLine("Unknown error");
          break;
      }
    }

    /// <summary>
    /// Checks only the first character and returns it as "X:\", the form the mount point calls
    /// take, so "d:" gives "d:\" and "E:\" gives "E:\". Throws ArgumentException when that
    /// character is not a letter; an empty string throws from indexing.
    /// </summary>
    private static string FormatDriveLetter(string input)
    {
      string sourceLetterFirstChar = input[0].ToString();
      if (!Regex.IsMatch(sourceLetterFirstChar, _letterPattern)) throw new ArgumentException("input is not drive letter");
      return sourceLetterFirstChar + ":\\";
    }

    /// <summary>
    /// Calls the WMI Format method, where 0 means success and 18 retries through CmdFormat with the
    /// same settings. Other codes are printed through DisplayWmiFormatError and give false, and so
    /// do exceptions.
    /// </summary>
    private static bool WmiFormat(ManagementObject wmi_volume, string fileSystem, int clusterSize, bool quickFormat, string label, bool enableCompression)
    {
      try
      {
        UInt32 result = (UInt32)wmi_volume.InvokeMethod(
          "Format",
          new object[] { fileSystem, quickFormat, clusterSize, label, enableCompression }
          );

        if (result == 0)
        {
          return true;
        }

        if (result == 18)
        {
          return CmdFormat(wmi_volume, fileSystem, clusterSize, quickFormat, label, enableCompression);
        }

        DisplayWmiFormatError(result);

      }
      catch (Exception e)
      {
        Console.WriteLine(e.Message);
      }
      return false;
    }


  }
}
