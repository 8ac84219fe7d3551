/*
 * Builds a modded copy of a Java client installed in a room folder and launches it. GenMod unpacks
 * the room's jars into a temp tree under the tool folder, then hands the repacking to zipper.
 * StartClient copies the rebuilt resources.jar and client jar from temp back into the room, writes
 * starton.bat and runs it. Both steps choose the client jar through AutoDetectObfusc, so they work
 * on the same highest-numbered jar as long as the room folder does not change between them.
 */
using log4net;
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;

namespace ongLoader
{
  public class modder
  {
    private static readonly ILog logger = LogManager.GetLogger(typeof(modder));
    private string path;

    /// <summary>
    /// The greedy .+ makes the last underscore, digits and dot run count as the version: for
    /// x_12_57.jar the group is 57.
    /// </summary>
    private static readonly Regex versionRe = new Regex(@".+_(?<version>\d+)\.");
    private string flatten;    

    public modder(string path, string flatten)
    {
      this.path = path;
      this.flatten = flatten;
    }

    private void ensureSubdir(string dir)
    {
      string fullPath = Path.Combine(path, dir);
      if (!Directory.Exists(fullPath))
      {
        Directory.CreateDirectory(fullPath);
      }

    }

    /// <summary>
    /// The jars are copied before the checks, so a missing temp jar is skipped and the room keeps
    /// its current file. A bare Exception is thrown when no client jar or start batch is found, or
    /// when the batch exits with a nonzero code.
    /// </summary>
    public void StartClient(string roomPath, string pokerClientName)
    {
      if (File.Exists(path + "\\temp\\resources.jar"))
      {
        string sourceFile = path + "\\temp\\resources.jar";
        string destinationFile = roomPath + "\\" + "resources.jar";
        File.Copy(sourceFile, destinationFile, true);
      }
      logger.Info("copy new jar if it's exists");
      string lastObfusc = AutoDetectObfusc(roomPath);
      logger.Info("lastObfusc " + lastObfusc);
      if (File.Exists(path + "\\temp\\" + lastObfusc))
      {
        string sourceFile = path + "\\temp\\" + lastObfusc;
        string destinationFile = roomPath + "\\" + lastObfusc;
        File.Copy(sourceFile, destinationFile, true);
      }

      if (string.IsNullOrEmpty(lastObfusc))
      {
        logger.Fatal("lastObfusc empty");
        throw new Exception();
      }

      string startFile = AutoDetectStartFile(roomPath);
      if (string.IsNullOrEmpty(startFile))
      {
        logger.Fatal("startFile empty");
        throw new Exception();
      }
      logger.Info("start file " + startFile);

      // These paths are relative to %CD%, which is the room folder because the process below uses
      // it as its working directory.
      string setPath = "set PATH=%CD%\\arch\\win32\\jre\\bin;%CD%\\arch\\win32\\jre\\bin\\client;%PATH%";
      string setJava = "set JAVA_HOME=%CD%\\arch\\win32\\jre";

      string firstPart = "start \"\" \"";

      // The classpath is built in three pieces: this part, then the chosen client jar name, then
      // thirdPart.
      string secondPart = "\" -classpath DJNativeSwing-SWT.jar;DJNativeSwing.jar;bjava.jar;jna-3.0.7.jar;jna_WindowsUtils.jar;";

      // Quotes and percent signs are removed so the name can neither close the quoted -brand
      // argument nor be expanded by cmd as a variable.
      string brandName = (pokerClientName ?? "").Replace("\"", "").Replace("%", "");
      string thirdPart = ";resources.jar;swt.jar -classname testdriver.application.PokerFrame -dir . -lang en -brand \"" + brandName + " modded by OngLoader\" ";

      FileStream script = File.Create(roomPath + "\\starton.bat");
      script.Close();
      // cmd reads batch files in the console's OEM code page, so the script is written in that
      // encoding.
      StreamWriter SW = new StreamWriter(roomPath + "\\starton.bat", false, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
      SW.WriteLine(setPath);
      SW.WriteLine(setJava);
      SW.WriteLine(firstPart + startFile + secondPart + lastObfusc + thirdPart);
      SW.Flush();
      SW.Close();
      Process p = new Process();
      p.StartInfo.FileName = "starton.bat";
      p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
      p.StartInfo.ErrorDialog = false;
      p.StartInfo.WorkingDirectory = roomPath;
      p.Start();
      // The start command returns without waiting for the client, so this waits only for the
      // batch, and ExitCode is cmd's, not the client's.
      p.WaitForExit();
      if (p.ExitCode != 0)
        throw new Exception();
    }

    /// <summary>
    /// Extraction runs before the resources.jar check below, and zipper's extract methods log
    /// failures instead of throwing, so a missing jar shows up only as the message box.
    /// </summary>
    public void GenMod(string roomPath)
    {
      this.ensureSubdir("temp");
      this.ensureSubdir("temp\\res");
      this.ensureSubdir("temp\\obfus");
      string lastObfus = AutoDetectObfusc(roomPath);
      // Only entries whose names contain these folder names are extracted, and they keep their
      // paths under temp\obfus for the later jar update.
      zipper.ExtractDirectory(roomPath + "\\" + lastObfus, path + "\\temp\\obfus", "davinciconfig");
      zipper.ExtractDirectory(roomPath + "\\" + lastObfus, path + "\\temp\\obfus", "sounds");
      zipper.ExtractZipFile(roomPath + "\\resources.jar", path + "\\temp\\res");
      zipper.ExtractZipFile(path + "\\temp\\res\\config.zip", path + "\\temp\\res\\conf");
      // config.zip is deleted after unpacking into conf so that ChangeMod can rebuild it from conf
      // with the user's resources layered on top.
      File.Delete(path + "\\temp\\res\\config.zip");
      logger.Info("start gen mod");

      if (File.Exists(roomPath + "\\" + "resources.jar"))
      {
        logger.Info("old jar copied");
        // roomPath must be set before ChangeMod, because ChangeMod searches that folder for the
        // bundled Java runtime.
        zipper z = new zipper(path, flatten);
        logger.Info("Zipper init complite");
        z.roomPath = roomPath;
        z.ChangeMod(lastObfus);
      }
      else
      {
        MessageBox.Show("Room path not exists", "Error");
      }
    }

    /// <summary>
    /// Returns only the file name, not the full path; callers combine it with the room or temp
    /// folder.
    /// </summary>
    public static string AutoDetectObfusc(string path)
    {
      var jarFiles = Directory.GetFiles(path, "*.jar")
          .Where(p => p.Contains("obfuscated"))
          .ToList();

      var lastVersion = jarFiles.Where(file => versionRe.Match(file).Success)
          .Select(file => int.Parse(versionRe.Match(file).Groups["version"].Value))
          .Max()
          .ToString();

      // The winning number is matched as a substring of the whole path, and the first such file in
      // directory order is returned.
      return jarFiles
          .Where(p => p.Contains(lastVersion))
          .Select(p => new FileInfo(p).Name)
          .FirstOrDefault();
    }

    /// <summary>
    /// Reads every .bat file in the folder and returns the first quoted file name from the first
    /// batch that mentions both JAVA_HOME and start. Returns an empty string if none qualifies and
    /// null for a missing folder.
    /// </summary>
    public static string AutoDetectStartFile(string path)
    {
      if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
      {
        return null;
      }
      string[] files = Directory.GetFiles(path, "*.bat");
      string startClientFile = "";
      foreach (var file in files)
      {
        var sr = new StreamReader(file);
        string data = sr.ReadToEnd();
        if (data.Contains("JAVA_HOME") && data.Contains("start"))
        {
          // Matches a quoted name made of word characters, spaces and dots that ends in an
          // extension. In start "" "java.exe" -cp, the empty quotes and the quoted space both
          // fail, so the name is java.exe.
          const string startRx = "\\\"(?<name>[\\w\\s.]+\\.\\w+)\\\"";
          var collection = Regex.Matches(data, startRx, RegexOptions.Singleline);
          if (collection.Count > 0)
          {
            startClientFile = collection[0].Groups["name"].Value;
            if (startClientFile != "")
            {
              // The reader is closed here because break skips the Close at the end of the loop
              // body.
              sr.Close();
              break;
            }
          }
        }
        sr.Close();


      }
      return startClientFile;
    }
  }
}
