using System.Configuration;

namespace ongLoader.Properties
{
  /// <summary>
  /// User settings read by zipper.Merge: rp is the room folder, obf the full path of the room's
  /// obfuscated jar.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default
    {
      get { return defaultInstance; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string rp
    {
      get { return (string)this["rp"]; }
      set { this["rp"] = value; }
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string obf
    {
      get { return (string)this["obf"]; }
      set { this["obf"] = value; }
    }
  }
}
