/*
 * Rebuilds a client's resource and config jars from files unpacked into a temp tree and the user's
 * mod folders under the tool path. ChangeMod drives the sequence. It layers the resource folder
 * over the unpacked conf, zips conf back into config.zip and deletes conf. It then calls Merge,
 * which overlays images and sounds and merges attribute values into flattened-config.xml. Last, it
 * writes jar.bat beside the room's Java runtime and runs it to produce temp\resources.jar and to
 * update the temp copy of the client jar. roomPath must be set before ChangeMod, because the
 * runtime search reads it. The static extract helpers are called by modder before any instance
 * exists.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using log4net;

namespace ongLoader
{
internal class zipper
{
  private static readonly ILog logger = LogManager.GetLogger(typeof (zipper));
  /// <summary>
  /// Tool folder that holds the user's resource and mod sources plus the temp work tree.
  /// </summary>
  private string path;
  public string roomPath;
  private string flatten;
  private Dictionary<string, string> fonts;

  public zipper(string path, string flatten)
  {
    this.path = path;
    this.flatten = flatten;
  }

  /// <summary>
  /// True for any character above 255, outside the single-byte range; used to refuse paths that the
  /// batch file would not carry intact.
  /// </summary>
  private bool ContainsUnicodeCharacter(string input)
  {
    return input.ToCharArray().Any(c => c > byte.MaxValue);
  }

  /// <summary>
  /// When the settings file is missing, only a warning is logged and temp\obfus is not changed, so
  /// the later jar uf still uses the unmerged files.
  /// </summary>
  public void Merge(string lastObfus)
  {
    if (!File.Exists(Properties.Settings.Default.obf))
    {
      zipper.logger.Warn("jpc5_obfuscated_xxxx.jar not present");
    }
    else
    {
      // Copies the room's jar into temp; the later jar uf updates this copy, not the room's file.
      File.Copy(Properties.Settings.Default.rp + "\\" + lastObfus, this.path + "\\temp\\" + lastObfus, true);
      // User images and sounds overwrite same-named files unpacked by GenMod, and unpacked files
      // without a counterpart stay.
      this.CopyAll(new DirectoryInfo(this.path + "\\obfuscated\\davinciconfig\\assets\\images\\common"), new DirectoryInfo(this.path + "\\temp\\obfus\\davinciconfig\\assets\\images\\common"));
      this.CopyAll(new DirectoryInfo(this.path + "\\obfuscated\\sounds"), new DirectoryInfo(this.path + "\\temp\\obfus\\sounds"));
      string configName = "flattened-config.xml";
      XmlDocument customConfig = new XmlDocument();
      customConfig.Load(this.path + "\\obfuscated\\davinciconfig\\" + configName);
      XmlDocument extractedConfig = new XmlDocument();
      extractedConfig.Load(this.path + "\\temp\\obfus\\davinciconfig\\" + configName);
      // Walks every element of the client's config, but only elements with an id are merged,
      // because GetXPath pins each id on the way down.
      foreach (XmlNode node in extractedConfig.SelectNodes("//*"))
      {
        if (node.Attributes.Count > 0 && node.Attributes["id"] != null)
        {
          string xpath = this.GetXPath(node, "");
          XmlNodeList customNodes = customConfig.SelectNodes(xpath);
          if (customNodes != null && customNodes.Count > 0)
          {
            foreach (XmlAttribute attribute in node.Attributes)
            {
              // Shared attributes other than id take the custom value, and attributes that the
              // custom node lacks are kept; only the first custom match is used.
              if (attribute.Name != "id" && customNodes[0].Attributes.GetNamedItem(attribute.Name) != null)
                node.Attributes[attribute.Name].Value = customNodes[0].Attributes[attribute.Name].Value;
            }
            // Example: extracted <item id="bg" color="1"/> and custom <item id="bg" color="2"
            // alpha="5"/> give color 2, and then 2 < 3 causes alpha="5" to be appended.
            if (node.Attributes.Count < customNodes[0].Attributes.Count)
            {
              foreach (string name in this.AddedAttr(node.Attributes, customNodes[0].Attributes))
              {
                XmlAttribute attribute = node.OwnerDocument.CreateAttribute(name);
                attribute.Value = customNodes[0].Attributes[name].Value;
                node.Attributes.Append(attribute);
              }
            }
          }
        }
      }
      extractedConfig.Save(this.path + "\\temp\\obfus\\davinciconfig\\flattened-config.xml");
    }
  }

  /// <summary>
  /// Each failing step logs a warning and returns, leaving the temp tree as it is; StartClient then
  /// copies only the jars that exist in temp.
  /// </summary>
  public void ChangeMod(string latestObfus)
  {
    this.CopyAll(new DirectoryInfo(this.path + "\\resource"), new DirectoryInfo(this.path + "\\temp\\res\\conf"));
    try
    {
      this.CreateZip(this.path + "\\temp\\res\\config.zip", this.path + "\\temp\\res\\conf\\");
    }
    catch (Exception ex)
    {
      zipper.logger.Warn("error zipping files \\temp\\res\\conf\\ " + ex.Message);
      return;
    }
    if (!File.Exists(this.path + "\\temp\\res\\config.zip"))
    {
      zipper.logger.Warn("error config.zip not created");
    }
    else
    {
      try
      {
        // conf is deleted so the jar built from temp\res contains config.zip rather than a loose
        // copy of its contents.
        Directory.Delete(this.path + "\\temp\\res\\conf\\", true);
      }
      catch (Exception ex)
      {
        zipper.logger.Warn("error deleting \\temp\\res\\conf\\ " + ex.Message);
        return;
      }
      this.Merge(latestObfus);
      zipper.logger.Info("create new zip");
      // The runtime folder that holds java.dll serves as both the location of jar.exe and the
      // working directory of the batch.
      string javaPath = this.FindJavaPath();
      if (javaPath == "")
      {
        zipper.logger.Warn("error javapath not found");
      }
      else
      {
        try
        {
          // jar.exe from the tool folder is copied next to the runtime so that the batch's bare
          // jar command resolves in the working directory.
          File.Copy(this.path + "\\jar.exe", javaPath + "\\jar.exe", true);
        }
        catch (Exception ex)
        {
          zipper.logger.Warn("error coping files jar.exe " + ex.Message);
          return;
        }
        try
        {
          string batPath = javaPath + "\\jar.bat";
          // cvf creates temp\resources.jar from everything under temp\res; -C switches into that
          // folder so entry paths are relative to it.
          string resourcesCommand = "jar cvf \"" + this.path + "\\temp\\resources.jar\" -C \"" + this.path + "\\temp\\res\" .";
          // uf adds or replaces entries in the temp copy of the client jar with the trees under
          // temp\obfus, matching the paths GenMod extracted.
          string obfuscatedCommand = "jar uf \"" + this.path + "\\temp\\" + latestObfus + "\" -C \"" + this.path + "\\temp\\obfus\" .";
          // Only the resources line is checked; the batch file is written in the console's (OEM)
          // code page, which cmd reads it in, so chars above 255 in the path would not survive.
          if (this.ContainsUnicodeCharacter(resourcesCommand))
          {
            MessageBox.Show("Mod not generated!!! You need to change installation folder to folder without unicode chars(ex c:\\poker\\ongLoader or d:\\OngLoader)", "Error");
            // The whole temp tree is removed so StartClient finds no partial jars to copy.
            Directory.Delete(this.path + "\\temp\\", true);
            return;
          }
          StreamWriter streamWriter = new StreamWriter(batPath, false, Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
          streamWriter.WriteLine(resourcesCommand);
          streamWriter.WriteLine(obfuscatedCommand);
          streamWriter.Close();
        }
        catch (Exception ex)
        {
          zipper.logger.Warn("error creating file jar.bat " + ex.Message);
          return;
        }
        Process process = new Process();
        process.StartInfo.FileName = "jar.bat";
        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
        process.StartInfo.ErrorDialog = false;
        process.StartInfo.WorkingDirectory = javaPath;
        zipper.logger.Info("java working dir " + process.StartInfo.WorkingDirectory);
        process.Start();
        // The exit code is not read; the result shows only in the jars StartClient finds in temp.
        process.WaitForExit();
        zipper.logger.Info("create jar");
      }
    }
  }

  /// <summary>
  /// C# shifts bind tighter than |, so R, G and B pack into one 24-bit value printed in lowercase
  /// hex without padding: Color(0,16,255) gives 4096 + 255 = 4351, written 0x10ff.
  /// </summary>
  private string ColorToHex(Color c)
  {
    return string.Format("0x{0:x}", c.R << 16 | c.G << 8 | c.B);
  }

  private Color HexToColor(string hex)
  {
    // ColorTranslator.FromHtml accepts #rrggbb strings and named HTML colors.
    return ColorTranslator.FromHtml(hex);
  }

  /// <summary>
  /// Keeps the names that contain the font's family name, then prefers a name matching its style.
  /// Bold italic tries both words, then Bold, then Italic. Bold or italic alone tries its own word.
  /// Each case falls back to the first candidate, and null is returned when no name contains the
  /// family.
  /// </summary>
  private string FontToRegName(Font f, string[] names)
  {
    List<string> list = names.Where(t => t.Contains(f.Name)).ToList();
    if (f.Bold && f.Italic)
    {
      foreach (string key in list)
      {
        if (key.Contains("Bold") && key.Contains("Italic"))
          return key;
      }
      foreach (string key in list)
      {
        if (key.Contains("Bold"))
          return key;
      }
      foreach (string key in list)
      {
        if (key.Contains("Italic"))
          return key;
      }
      return list.FirstOrDefault();
    }
    if (f.Bold)
    {
      foreach (string key in list)
      {
        if (key.Contains("Bold"))
          return key;
      }
      return list.FirstOrDefault();
    }
    if (!f.Italic)
      return list.FirstOrDefault();
    foreach (string key in list)
    {
      if (key.Contains("Italic"))
        return key;
    }
    return list.FirstOrDefault();
  }

  private string GetXPath(XmlNode nod, string str)
  {
    if (nod.Name != "config")
      return nod.Attributes["id"] != null ? this.GetXPath(nod.ParentNode, str) + "/" + nod.Name + "[@id=\"" + nod.Attributes["id"].Value + "\"]" : this.GetXPath(nod.ParentNode, str) + "/" + nod.Name;
    return "/" + nod.Name;
  }

  /// <summary>
  /// Returns the names of attributes in y that have no same-named attribute in x, in y's order.
  /// </summary>
  private List<string> AddedAttr(XmlAttributeCollection x, XmlAttributeCollection y)
  {
    List<string> stringList = new List<string>();
    foreach (XmlAttribute attribute in y)
    {
      if (x[attribute.Name] == null)
        stringList.Add(attribute.Name);
    }
    return stringList;
  }

  private string ReEncode(
    Encoding fromEncoding,
    Encoding toEncoding,
    string text)
  {
    // Converts the text's bytes into toEncoding, then reads those bytes back as fromEncoding.
    return fromEncoding.GetString(Encoding.Convert(fromEncoding, toEncoding, fromEncoding.GetBytes(text)));
  }

  private string FindJavaPath()
  {
    return zipper.FindJavaPath(this.roomPath);
  }

  /// <summary>
  /// Searches every subfolder of roomPath for java.dll and returns the folder of the first one
  /// found, or an empty string when there is none.
  /// </summary>
  public static string FindJavaPath(string roomPath)
  {
    foreach (FileInfo file in new DirectoryInfo(roomPath).GetFiles("*.dll", SearchOption.AllDirectories))
    {
      if (file.Name == "java.dll")
        return file.DirectoryName;
    }
    return "";
  }

  /// <summary>
  /// Recursively copies files and subfolders, overwriting existing files; files already in target
  /// that are absent from source remain.
  /// </summary>
  private void CopyAll(DirectoryInfo source, DirectoryInfo target)
  {
    // CreateSubdirectory already makes each subfolder, so this check matters only for the top call.
    if (!Directory.Exists(target.FullName))
      Directory.CreateDirectory(target.FullName);
    foreach (FileInfo file in source.GetFiles())
      file.CopyTo(Path.Combine(target.ToString(), file.Name), true);
    foreach (DirectoryInfo directory in source.GetDirectories())
    {
      DirectoryInfo subdirectory = target.CreateSubdirectory(directory.Name);
      this.CopyAll(directory, subdirectory);
    }
  }

  /// <summary>
  /// Strips a prefix from each file path. With include, the cut is at the first occurrence of the
  /// folder's own name, so C:\a\conf\x.xml becomes conf\x.xml. Without include, the whole folder
  /// string is cut, giving \x.xml.
  /// </summary>
  private string[] ChangePath(string[] files, string folder, bool include)
  {
    int num = 0;
    if (include)
    {
      DirectoryInfo directoryInfo = new DirectoryInfo(folder);
      num = folder.IndexOf(directoryInfo.Name);
    }
    else
      num = folder.Length;
    string[] strArray = new string[files.Length];
    for (int index = 0; index < files.Length; ++index)
      strArray[index] = files[index].Substring(num);
    return strArray;
  }

  private void CreateZip(string zipname, string folder)
  {
    // Zip64 is switched off so the archive keeps the classic zip format; recurse is true and the
    // empty filter takes every file.
    new FastZip()
    {
      UseZip64 = UseZip64.Off
    }.CreateZip(zipname, folder, true, "");
  }

  /// <summary>
  /// Writes stored entries (level 0), walking the file list from last to first, and names each
  /// entry through ChangePath.
  /// </summary>
  private void CreateSample(string outPathname, string folderName, bool include)
  {
    FileStream fileStream = File.Create(outPathname);
    ZipOutputStream zipOutputStream = new ZipOutputStream(fileStream);
    zipOutputStream.SetLevel(0);
    string[] files = Directory.GetFiles(folderName, "*.*", SearchOption.AllDirectories);
    string[] strArray = this.ChangePath(files, folderName, include);
    for (int index = files.Length - 1; index >= 0; --index)
    {
      FileInfo fileInfo = new FileInfo(files[index]);
      ZipEntry entry = new ZipEntry(strArray[index]);
      entry.DateTime = fileInfo.LastWriteTime;
      zipOutputStream.UseZip64 = UseZip64.Off;
      // The size is set before PutNextEntry so the entry header carries it.
      entry.Size = fileInfo.Length;
      zipOutputStream.PutNextEntry(entry);
      byte[] buffer = new byte[4096];
      using (FileStream input = File.OpenRead(files[index]))
        StreamUtils.Copy(input, zipOutputStream, buffer);
      zipOutputStream.CloseEntry();
    }
    // IsStreamOwner makes Close also close the underlying FileStream.
    zipOutputStream.IsStreamOwner = true;
    zipOutputStream.Close();
  }

  /// <summary>
  /// Extracts the named entry flat into output under its bare file name, dropping any folders in
  /// the entry path. A missing entry makes GetEntry return null, and the resulting exception is
  /// caught and logged.
  /// </summary>
  public static void ExtractFile(string name, string fileName, string output)
  {
    ZipFile zipFile = null;
    try
    {
      FileStream baseStream = File.OpenRead(name);
      zipFile = new ZipFile(baseStream);
      ZipEntry entry = zipFile.GetEntry(fileName);
      string entryName = entry.Name;
      byte[] buffer = new byte[4096];
      Stream inputStream = zipFile.GetInputStream(entry);
      string path = Path.Combine(output, new FileInfo(entryName).Name);
      string directoryName = Path.GetDirectoryName(path);
      if (directoryName.Length > 0)
        Directory.CreateDirectory(directoryName);
      using (FileStream fileStream = File.Create(path))
        StreamUtils.Copy(inputStream, fileStream, buffer);
    }
    catch (Exception ex)
    {
      if (zipFile != null)
      {
        zipFile.IsStreamOwner = true;
        zipFile.Close();
      }
      zipper.logger.Warn("error extracting data from " + name + "  " + ex.Message);
    }
    if (zipFile == null)
      return;
    zipFile.IsStreamOwner = true;
    zipFile.Close();
  }

  private void ExtractFile(string name, string output)
  {
    ZipFile zipFile = null;
    try
    {
      FileStream baseStream = File.OpenRead(name);
      zipFile = new ZipFile(baseStream);
      // This overload always extracts the same hard-coded config entry.
      ZipEntry entry = zipFile.GetEntry("davinciconfig/flattened-config.xml");
      string entryName = entry.Name;
      byte[] buffer = new byte[4096];
      Stream inputStream = zipFile.GetInputStream(entry);
      string path = Path.Combine(output, new FileInfo(entryName).Name);
      string directoryName = Path.GetDirectoryName(path);
      if (directoryName.Length > 0)
        Directory.CreateDirectory(directoryName);
      using (FileStream fileStream = File.Create(path))
        StreamUtils.Copy(inputStream, fileStream, buffer);
    }
    catch
    {
      if (zipFile != null)
      {
        zipFile.IsStreamOwner = true;
        zipFile.Close();
      }
      zipper.logger.Warn("error extracting data from " + name);
    }
    if (zipFile == null)
      return;
    zipFile.IsStreamOwner = true;
    zipFile.Close();
  }

  /// <summary>
  /// Extracts every file entry with its relative path, creating folders as needed, and logs any
  /// failure instead of throwing.
  /// </summary>
  public static void ExtractZipFile(string archiveFilenameIn, string outFolder)
  {
    ZipFile zipFile = null;
    try
    {
      FileStream baseStream = File.OpenRead(archiveFilenameIn);
      zipFile = new ZipFile(baseStream);
      foreach (ZipEntry zipEntry in zipFile)
      {
        if (zipEntry.IsFile)
        {
          string name = zipEntry.Name;
          string path = Path.Combine(outFolder, name);
          // Example: with outFolder C:\t\res, entry ../x.txt resolves to C:\t\x.txt, which is
          // outside the folder and so is skipped.
          if (!zipper.IsInsideFolder(outFolder, path))
          {
            zipper.logger.Warn("skipping entry outside output folder " + name);
            continue;
          }
          byte[] buffer = new byte[4096];
          Stream inputStream = zipFile.GetInputStream(zipEntry);
          string directoryName = Path.GetDirectoryName(path);
          if (directoryName.Length > 0)
            Directory.CreateDirectory(directoryName);
          using (FileStream fileStream = File.Create(path))
            StreamUtils.Copy(inputStream, fileStream, buffer);
        }
      }
    }
    catch
    {
      if (zipFile != null)
      {
        zipFile.IsStreamOwner = true;
        zipFile.Close();
      }
      zipper.logger.Warn("error extracting data from " + archiveFilenameIn);
    }
    if (zipFile == null)
      return;
    zipFile.IsStreamOwner = true;
    zipFile.Close();
  }

  public static void ExtractDirectory(
    string archiveFilenameIn,
    string outFolder,
    string dirToExtract)
  {
    ZipFile zipFile = null;
    try
    {
      FileStream baseStream = File.OpenRead(archiveFilenameIn);
      zipFile = new ZipFile(baseStream);
      foreach (ZipEntry zipEntry in zipFile)
      {
        // Contains matches the text anywhere in the entry name, so "sounds" also selects a path
        // such as assets/mysounds/a.wav.
        if (zipEntry.Name.Contains(dirToExtract) && zipEntry.IsFile)
        {
          string name = zipEntry.Name;
          string path = Path.Combine(outFolder, name);
          if (!zipper.IsInsideFolder(outFolder, path))
          {
            zipper.logger.Warn("skipping entry outside output folder " + name);
            continue;
          }
          byte[] buffer = new byte[4096];
          Stream inputStream = zipFile.GetInputStream(zipEntry);
          string directoryName = Path.GetDirectoryName(path);
          if (directoryName.Length > 0)
            Directory.CreateDirectory(directoryName);
          using (FileStream fileStream = File.Create(path))
            StreamUtils.Copy(inputStream, fileStream, buffer);
        }
      }
    }
    catch
    {
      if (zipFile != null)
      {
        zipFile.IsStreamOwner = true;
        zipFile.Close();
      }
      zipper.logger.Warn("error extracting data from " + archiveFilenameIn);
    }
    if (zipFile == null)
      return;
    zipFile.IsStreamOwner = true;
    zipFile.Close();
  }

  /// <summary>
  /// The trailing separator on root stops a sibling such as C:\t\res2 from passing for C:\t\res;
  /// comparison ignores case, and an empty folder means the current directory.
  /// </summary>
  private static bool IsInsideFolder(string folder, string path)
  {
    string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
  }
}
}
