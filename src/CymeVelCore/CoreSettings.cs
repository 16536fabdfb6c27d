/*
 * Holds the process-wide data folder, by default under local application data, and the profiles
 * file path derived from it.
 */
using System;
using System.IO;

namespace CymeVelCore
{
  public static class CoreSettings
  {
    private static string sharedDataDirectory = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiddleLayerSubsystems");

    public static string SharedDataDirectory
    {
      get
      {
        // Created on each read, so callers may write into it directly; setting a value creates
        // nothing.
        Directory.CreateDirectory(sharedDataDirectory);
        return sharedDataDirectory;
      }
      set { sharedDataDirectory = value; }
    }

    public static string ProfilesFilePath
    {
      get { return Path.Combine(SharedDataDirectory, "Profiles.dat"); }
    }
  }
}
