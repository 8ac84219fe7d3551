/*
 * Drives the loader on folders under the temp path that are wiped and rebuilt on every run. The
 * make-room program in the stubs folder fills a room, and MakeInstall lays out an install folder
 * with a custom flattened-config.xml and the stub jar.exe. The tests run GenMod, StartClient, both
 * auto-detect helpers, Merge and the extract helpers against these folders, then read the results
 * back out of the jars with SharpZipLib. Program.UseRoom runs before GenMod and Merge because it
 * fills the settings Merge reads.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Xunit;

namespace ongLoader.Tests
{
  /// <summary>
  /// Runs the two jobs on rooms from stubs/make-room, then the rules they rest on. The tests share
  /// the static settings, so they stay in this one class and run one at a time.
  /// </summary>
  public class LoaderTests
  {
    /// <summary>
    /// The stubs folder is found by climbing four levels above the folder the test binaries run
    /// from.
    /// </summary>
    private static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

    private static string NewFolder(string name)
    {
      // Named folders keep digits out of the path, since AutoDetectObfusc matches the version as a
      // substring of it.
      string folder = Path.Combine(Path.GetTempPath(), "loadertests", name);
      // Deleting first stops files from an earlier run, such as a jar with another version, from
      // changing what the auto-detect helpers find.
      if (Directory.Exists(folder))
      {
        Directory.Delete(folder, true);
      }
      Directory.CreateDirectory(folder);
      return folder;
    }

    private static string MakeRoom(string name)
    {
      string room = NewFolder(name);
      // The room path is quoted because the temp path may hold spaces. With shell execution off,
      // the process starts directly, so its exit code can be checked.
      Process p = Process.Start(new ProcessStartInfo(Path.Combine(stubs, "make-room"), "\"" + room + "\"") { UseShellExecute = false });
      p.WaitForExit();
      Assert.Equal(0, p.ExitCode);
      return room;
    }

    private static string MakeInstall(string customConfig)
    {
      // An accented letter, as a user's folder may have, must reach the jar tool through jar.bat.
      string install = NewFolder("instàll");
      Directory.CreateDirectory(Path.Combine(install, "resource"));
      Directory.CreateDirectory(Path.Combine(install, "obfuscated", "davinciconfig", "assets", "images", "common"));
      Directory.CreateDirectory(Path.Combine(install, "obfuscated", "sounds"));
      File.WriteAllText(Path.Combine(install, "obfuscated", "davinciconfig", "flattened-config.xml"), customConfig);
      File.Copy(Path.Combine(stubs, "jar.exe"), Path.Combine(install, "jar.exe"));
      return install;
    }

    /// <summary>
    /// Returns the whole entry as bytes, so an archive stored inside another, like config.zip, can
    /// be reopened from a MemoryStream.
    /// </summary>
    private static byte[] Entry(Stream archive, string name)
    {
      using (ZipFile zip = new ZipFile(archive))
      using (MemoryStream content = new MemoryStream())
      {
        zip.GetInputStream(zip.GetEntry(name)).CopyTo(content);
        return content.ToArray();
      }
    }

    private static string Entry(string archive, string name)
    {
      // Jar text entries are decoded as UTF-8 for string asserts.
      return Encoding.UTF8.GetString(Entry(File.OpenRead(archive), name));
    }

    [Fact]
    public void GenModBuildsBothJarsFromTheInstallFolder()
    {
      string room = MakeRoom("genmod");
      string install = MakeInstall("<config><table id=\"main\" color=\"0xff8000\"/></config>");
      File.WriteAllText(Path.Combine(install, "resource", "table.properties"), "table.font=Tahoma");
      Program.UseRoom(room);
      modder m = new modder(install, "flattened-config.xml");
      m.GenMod(room);

      // config.zip sits inside resources.jar, so it is read out as bytes first and then opened
      // again for each of its entries.
      byte[] config = Entry(File.OpenRead(Path.Combine(install, "temp", "resources.jar")), "config.zip");
      Assert.Equal("table.font=Tahoma", Encoding.UTF8.GetString(Entry(new MemoryStream(config), "table.properties")));
      // The install writes no lobby file, so this entry shows that the room's own properties are
      // kept next to the install's table.properties.
      Assert.Equal("lobby.color=0x336699\n", Encoding.UTF8.GetString(Entry(new MemoryStream(config), "lobby/lobby.properties")));
      string obfuscated = Path.Combine(install, "temp", "jpc5_obfuscated_4200.jar");
      // The custom color wins, and the font attribute, which only the room's config has, is kept.
      Assert.Contains("<table id=\"main\" color=\"0xff8000\" font=\"Arial\">", Entry(obfuscated, "davinciconfig/flattened-config.xml"));

      // A second build over the temp folder of the first carries a changed custom value.
      File.WriteAllText(Path.Combine(install, "obfuscated", "davinciconfig", "flattened-config.xml"), "<config><table id=\"main\" color=\"0x00ff00\"/></config>");
      m.GenMod(room);
      Assert.Contains("color=\"0x00ff00\"", Entry(obfuscated, "davinciconfig/flattened-config.xml"));
    }

    [Fact]
    public void StartClientWritesStartonAndStartsTheClient()
    {
      string room = MakeRoom("startclient");
      // Worked example: the brand Café "Room" 100% comes out as Café Room 100 followed by the
      // fixed suffix. The quotes and the percent sign are dropped, since both would break the
      // batch line.
      new modder(NewFolder("install"), "flattened-config.xml").StartClient(room, "Café \"Room\" 100%");

      // starton.bat is read in the culture's OEM code page, so the é compares the way the batch
      // file stores it.
      string starton = File.ReadAllText(Path.Combine(room, "starton.bat"), Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
      Assert.Contains("start \"\" \"client.exe\" -classpath ", starton);
      Assert.Contains(";jpc5_obfuscated_4200.jar;resources.jar;", starton);
      Assert.Contains("-brand \"Café Room 100 modded by OngLoader\"", starton);
      string log = Path.Combine(room, "client.log");
      // The client starts on its own, so the test polls for client.log up to 50 times, 100 ms
      // apart, which is about five seconds.
      for (int i = 0; i < 50 && !File.Exists(log); i++)
      {
        Thread.Sleep(100);
      }
      // The log shows the arguments after the batch file has run: the quotes are gone and swt.jar
      // closes the classpath.
      Assert.Contains(";jpc5_obfuscated_4200.jar;resources.jar;swt.jar -classname", File.ReadAllText(log));
      Assert.Contains("-brand Café Room 100 modded by OngLoader", File.ReadAllText(log));
    }

    [Fact]
    public void AutoDetectObfuscTakesTheHighestVersion()
    {
      string room = NewFolder("versions");
      // Worked example: a text sort would rank 9 above 10, so getting 10 back shows the versions
      // are compared as numbers. The files are empty because only their names matter.
      foreach (string name in new[] { "jpc5_obfuscated_9.jar", "jpc5_obfuscated_10.jar", "resources.jar" })
      {
        File.WriteAllText(Path.Combine(room, name), "");
      }
      Assert.Equal("jpc5_obfuscated_10.jar", modder.AutoDetectObfusc(room));
    }

    [Fact]
    public void LauncherIsTheFirstQuotedNameInABatWithJavaHomeAndStart()
    {
      string room = NewFolder("launcher");
      File.WriteAllText(Path.Combine(room, "jpc5_obfuscated_1.jar"), "");
      // This batch file has a start line but no JAVA_HOME, so it does not count as a launcher.
      File.WriteAllText(Path.Combine(room, "setup.bat"), "start \"setup.exe\"");
      Assert.Equal("", modder.AutoDetectStartFile(room));
      // With no launcher found, StartClient throws a plain Exception before it writes starton.bat.
      Assert.Throws<Exception>(() => new modder(NewFolder("install"), "flattened-config.xml").StartClient(room, "Brand"));
      Assert.False(File.Exists(Path.Combine(room, "starton.bat")));

      // The empty window title "" is passed over, and client.exe is taken ahead of the later
      // quoted room.name.
      File.WriteAllText(Path.Combine(room, "run.bat"), "set JAVA_HOME=%CD%\\jre\r\nstart \"\" \"client.exe\" -brand \"room.name\"");
      Assert.Equal("client.exe", modder.AutoDetectStartFile(room));
    }

    [Fact]
    public void MergeTakesCustomValuesOnlyForElementsWithTheSameIds()
    {
      string install = MakeInstall(
        "<config>" +
        "<table id=\"main\" color=\"0xff8000\" font=\"Verdana\" extra=\"1\"><seat id=\"1\" x=\"99\"/></table>" +
        "<panel id=\"side\" color=\"0xabcdef\" height=\"7\"/>" +
        "<lobby color=\"0x222222\"/>" +
        "<group id=\"b\"><item id=\"x\" color=\"0xffffff\"/></group>" +
        "</config>");
      // Merge reads the room's config from temp/obfus/davinciconfig, so the test writes it there
      // by hand instead of extracting a jar.
      string extracted = Path.Combine(install, "temp", "obfus", "davinciconfig");
      Directory.CreateDirectory(extracted);
      File.WriteAllText(Path.Combine(extracted, "flattened-config.xml"),
        "<config>" +
        "<table id=\"main\" color=\"0x000000\" font=\"Arial\"><seat id=\"1\" x=\"10\" y=\"20\"/></table>" +
        "<panel id=\"side\" color=\"0x000000\" width=\"5\"/>" +
        "<lobby color=\"0x111111\"/>" +
        "<group id=\"a\"><item id=\"x\" color=\"0x000000\"/></group>" +
        "</config>");
      string room = NewFolder("merge");
      // An empty jar is enough for UseRoom to find a jar name.
      File.WriteAllText(Path.Combine(room, "jpc5_obfuscated_1.jar"), "");
      Program.UseRoom(room);
      new zipper(install, "flattened-config.xml").Merge("jpc5_obfuscated_1.jar");

      XmlDocument merged = new XmlDocument();
      merged.Load(Path.Combine(extracted, "flattened-config.xml"));
      // More custom attributes: shared ones take the custom value and the missing one is added.
      Assert.Equal("<table id=\"main\" color=\"0xff8000\" font=\"Verdana\" extra=\"1\"><seat id=\"1\" x=\"99\" y=\"20\" /></table>", merged.SelectSingleNode("/config/table").OuterXml);
      // As many custom attributes: the shared one is taken, the other name is not added.
      Assert.Equal("<panel id=\"side\" color=\"0xabcdef\" width=\"5\" />", merged.SelectSingleNode("/config/panel").OuterXml);
      // lobby has no id, so the custom color is not applied.
      Assert.Equal("<lobby color=\"0x111111\" />", merged.SelectSingleNode("/config/lobby").OuterXml);
      // The item ids match, but the group ids b and a differ, so the item keeps its color.
      Assert.Equal("<item id=\"x\" color=\"0x000000\" />", merged.SelectSingleNode("/config/group/item").OuterXml);
    }

    [Fact]
    public void ExtractionSkipsEntriesThatLeadOutsideTheOutputFolder()
    {
      string folder = NewFolder("extract");
      string archive = Path.Combine(folder, "bad.jar");
      using (ZipOutputStream zip = new ZipOutputStream(File.Create(archive)))
      {
        foreach (string name in new[] { "sounds/ok.wav", "sounds/../../evil.wav" })
        {
          zip.PutNextEntry(new ZipEntry(name));
          zip.Write(new byte[] { 1 }, 0, 1);
        }
      }
      // Worked example: under folder/all, the entry sounds/../../evil.wav resolves to
      // folder/evil.wav, outside the output folder. The extract under folder/dir resolves to the
      // same place.
      zipper.ExtractZipFile(archive, Path.Combine(folder, "all"));
      zipper.ExtractDirectory(archive, Path.Combine(folder, "dir"), "sounds");

      Assert.True(File.Exists(Path.Combine(folder, "all", "sounds", "ok.wav")));
      Assert.True(File.Exists(Path.Combine(folder, "dir", "sounds", "ok.wav")));
      Assert.False(File.Exists(Path.Combine(folder, "evil.wav")));
    }
  }
}
