using log4net.Config;
using System;
using System.Windows.Forms;

namespace ongLoader
{
  /// <summary>
  /// Builds the mod for a room folder and starts its client with a brand.
  /// </summary>
  public static class Program
  {
    [STAThread]
    public static int Main(string[] args)
    {
      if (args.Length < 1)
      {
        Console.Error.WriteLine("usage: loader ROOM_FOLDER BRAND");
        return 1;
      }
      BasicConfigurator.Configure();
      string room = args[0];
      UseRoom(room);
      modder m = new modder(Application.StartupPath, "flattened-config.xml");
      m.GenMod(room);
      m.StartClient(room, args.Length > 1 ? args[1] : null);
      return 0;
    }

    /// <summary>
    /// Points the settings that zipper.Merge reads at the room and its newest obfuscated jar.
    /// </summary>
    internal static void UseRoom(string room)
    {
      Properties.Settings.Default.rp = room;
      Properties.Settings.Default.obf = room + "\\" + modder.AutoDetectObfusc(room);
    }
  }
}
