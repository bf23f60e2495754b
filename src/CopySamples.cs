using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using log4net;
using Microsoft.Win32;

namespace TrebuchetCore
{
    public static class CopySamples
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CopySamples));
        private static readonly Regex regexJarUri = new Regex("jar://(.*/)(.*)!/", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// The lazy lead-in means group 1 is the first dotted number of two or more parts that is
        /// still followed by ".jar". For "foo-1.5.2.jar", group 1 is "1.5.2". A bare "foo10.jar"
        /// does not match, because at least one dot is needed.
        /// </summary>
        private static readonly Regex regexVersionNumber = new Regex(@".*?(\d+(\.\d+)+).*\.jar", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private const string REG_BASE = @"Software\Windward Studios\";

        /// <summary>
        /// Samples folder location as set by the user, or an empty string if the user
        /// never set the sample location (or never copied the samples in the first place).
        /// </summary>
        public static string GetSamplesRootFolder(string registryName)
        {
            // A missing key or a missing value both give an empty string, so callers cannot tell
            // "never copied" apart from "copied to the default location".
            using (var key = Registry.CurrentUser.OpenSubKey(REG_BASE + registryName))
                if (key != null)
                {
                    var dir = key.GetValue("sample-root-folder") as string;
                    if (dir != null)
                        return dir;
                }
            return "";
        }
        /// <summary>
        /// Returns true when a copy is needed: the key is missing, the destination folder is gone,
        /// or the stored version differs from this assembly's version. Returns false for a second
        /// instance or a missing source folder.
        /// </summary>
        public static bool NeedToCopyOrUpdate(string registryName, string destFolderName, string srcFolderPath)
        {
            try
            {
                // Check for other instances of Catapult running
                var p = Process.GetCurrentProcess();
                // The result includes this process itself, so every test below also has to rule
                // out its own Id.
                var pr = Process.GetProcessesByName(p.ProcessName);
                if (pr.Length > 0)
                {
                    foreach (var proc in pr)
                    {
                        // Only the earliest-started instance copies the samples. A later one backs
                        // off so that two copies never write into the same folders at once.
                        if (DateTime.Compare(proc.StartTime, p.StartTime) < 0 && proc.Id != p.Id)
                            return false;

                        // Actually, if the start times are exactly the the same, don't do unzip.
                        // Just tell the users to close both and restart again.
                        // Otherwise, can run into a file already exists issue.

                        if (DateTime.Compare(proc.StartTime, p.StartTime) == 0 && proc.Id != p.Id)
                        {
                         MessageBox.Show("There is already an instance of Catapult running\nPlease close both instances and start a single new one\nso that the samples may be built", "Brightvale Catapult",
               MessageBoxButton.OK, MessageBoxImage.Warning);
                            return false;
                        }
                    }
                }

                if (!Directory.Exists(srcFolderPath))
                {
                    MessageBox.Show(string.Format("The samples directory\n{0}\ndoes not exist.", srcFolderPath), "Brightvale Catapult",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // With no registry key at all, the samples were never copied, so the method falls
                // through and returns true.
                using (var key = Registry.CurrentUser.OpenSubKey(REG_BASE + registryName))
                    if (key != null)
                    {
                        var destRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), destFolderName);
                        if (Directory.Exists(destRoot))
                        {
                            // unzip only needed if different
                            var ver = key.GetValue("sample-files-version") as string;
                            // An exact string match against "Major.Minor.Build.Revision". Any
                            // other value, including null, forces a new copy.
                            if (ver == CopySamples.AssmVersion)
                                return false;
                        }
                    }
                return true;
            }
            catch (Exception ex)
            {
                log.Error(string.Format("NeedToCopyOrUpdate({0}, {1}, {2}", registryName, destFolderName, srcFolderPath), ex);
                // The error is logged here and then rethrown, so the caller still decides how to
                // handle it.
                throw;
            }
        }

        /// <summary>
        /// Move the existing samples (like if they had done online unzip) to "Old Example Files" folder
        /// (ready to install fresh).
        /// </summary>
        private static void SaveCurrentSamples(string version, string destRoot)
        {
            // Create the new "Old Example Files" folder
            string oldSamplesRootDir = Path.Combine(destRoot, "Samples From Previous Installation");
            // This is the folder name relative to oldSamplesRootDir, not a full path.
            string oldSamplesDir = null;

            //If we don't know what version they installed before, lets save Assumed Version 1 else name the folder based on their version.
            if (version == null)
            {

                // Find the next "Samples from old version " number not used for saving old samples yet.
                if (!Directory.Exists(oldSamplesRootDir))
                {
                    Directory.CreateDirectory(oldSamplesRootDir);
                    // A new root folder has no numbered folders yet, so numbering starts at 1.
                    oldSamplesDir = "Samples from old version 1";
                }
                else
                {
                    // The next number is one more than the largest numbered folder. Folders whose
                    // suffix is not an integer are ignored. For example, existing "…version 1" and
                    // "…version 3" give "…version 4".
                    int maxNum = 0;
                    foreach (string oldFolder in Directory.GetDirectories(oldSamplesRootDir))
                    {
                        string oldFolderName = Path.GetFileName(oldFolder) ?? "";
                        if (oldFolderName.StartsWith("Samples from old version "))
                        {

                            //Once we have a valid folder lets get the number parsed from its name.
                            string valNum = oldFolderName.Substring("Samples from old version ".Length);
                            int iValNum;

                            if (int.TryParse(valNum, out iValNum) && iValNum > maxNum)
                                maxNum = iValNum;

                        }

                    }
                    // When no folder carries a number, maxNum stays 0 and the result is "Samples
                    // from old version 1".
                    oldSamplesDir = "Samples from old version " + Convert.ToString(maxNum + 1);
                }
            }
            else
            {
                //We have our current version so we can just name our folder this.
                oldSamplesDir = version;
            }

            // Create the "Sample Folder (x)" folder
            Directory.CreateDirectory(Path.Combine(oldSamplesRootDir, oldSamplesDir));

            // Move all existing example folder subdirectories to the new "Samples Folder (x)" folder
            string dest = Path.Combine(oldSamplesRootDir, oldSamplesDir);
            // Every top-level folder under destRoot moves, except the save folder itself. Loose
            // files in destRoot stay where they are.
            foreach (string localFolder in Directory.GetDirectories(destRoot))
            {
                if (localFolder != oldSamplesRootDir)
                {
                    var dir = new DirectoryInfo(localFolder);
                    string moveTo = Path.Combine(dest, dir.Name);
                    try
                    {
                        // Directory.Move throws an IOException when the target already exists, for
                        // example when this version's folder was filled by an earlier save.
                        Directory.Move(localFolder, moveTo);
                    }
                    catch (IOException)
                    {
                        // The retry name adds a count suffix, such as "lib 2". A second failure is
                        // not caught and reaches the caller's log-and-rethrow.
                        Directory.Move(localFolder, moveTo + " " + GetFolderSaveNumber(dest, dir.Name));
                    }
                }
            }
        }

        /// <summary>
        /// If folder exists in old samples dir (because of old naming scheme), returns number next in sequence.
        /// Note: starts at 2, because we return what to append onto folder name.  We don't have to worry about
        /// what is the file date as we've already looped over all old samples.
        /// </summary>
        /// <param name="oldSamplesDir"></param>
        /// <param name="desiredName"></param>
        /// <returns></returns>
        private static int GetFolderSaveNumber(string oldSamplesDir, string desiredName)
        {
            // get all folders w/ path like "e:\Old Samples\My Folder"
            var folders = Directory.GetDirectories(oldSamplesDir, "*" + desiredName + "*");
            // This counts every folder whose name merely contains desiredName, so "lib" also
            // counts "mylib". One existing match gives 2.
            return folders.Length + 1;
        }

        /// <summary>
        /// Copy the sample folders into the samples root folder, unless the installed samples are already current.
        /// </summary>
        public static void Copy(string registryName, string destFolderName, string srcFolderPath)
        {
            try
            {
                if (!Directory.Exists(srcFolderPath))
                {
                    MessageBox.Show(string.Format("The samples directory\n{0}\ndoes not exist.", srcFolderPath), "Brightvale Catapult",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // This stays null when no IDE config or JDK table is found. The project files then
                // keep their JDK names.
                string intellijJdk = null;
                string intellijFolder = IntelliJFolder;

                if (intellijFolder != null && Directory.Exists(intellijFolder))
                {
                    string intellijJdkLoc = Path.Combine(intellijFolder, @"config\options\jdk.table.xml");

                    if (File.Exists(intellijJdkLoc))
                    {
                        XDocument docXml = LoadXml(intellijJdkLoc);
                        // Comparison: version compare doesn't always work when name is like "1.8 (1)", so compare actual number part
                        List<string> jdkList = docXml.Descendants("jdk")
                            .Select(element => element.Element("name"))
                            .Where(elemName => elemName != null)
                            .Select(elemName => elemName.Attribute("value"))
                            .Where(attrJdk => attrJdk != null)
                            .Select(attrJdk => attrJdk.Value)
                            .ToList();
                        if (jdkList.Count > 0)
                        {
                            jdkList.Sort(new JdkVerComparer());
                            intellijJdk = jdkList[jdkList.Count - 1];
                        }
                    }
                }

                if (destFolderName == null)
                    destFolderName = "destFolderNameIsNULL";
                // This is the default location under the user's documents folder. A location
                // stored in the registry replaces it below.
                string destRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), destFolderName);

                var blnUserSetSamplesLocation = false;

                // get current sample root folder if it exists; else set up new sample root folder
                using (var key = Registry.CurrentUser.OpenSubKey(REG_BASE + registryName))
                    if (key != null)
                    {
                        if (Directory.Exists(destRoot))
                        {
                            // unzip only needed if different
                            var ver = key.GetValue("sample-files-version") as string;
                            // The check is repeated here because Copy can be called without
                            // NeedToCopyOrUpdate.
                            if (ver == CopySamples.AssmVersion)
                                return;
                            // This runs before destRoot is replaced, so it saves what sits in the
                            // default location, not in a location the user set.
                            SaveCurrentSamples(ver, destRoot);
                        }
                        // A location stored by the user wins over the default. It may point
                        // outside the documents folder.
                        destRoot = key.GetValue("sample-root-folder") as string;

                        if (string.IsNullOrEmpty(destRoot))
                        {
                            // old one is gone and user didn't set it, use default 
                            destRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), destFolderName);
                        }
                        else
                        {
                            // user has moved the directory, note that or we'll open "my documents" below
                            blnUserSetSamplesLocation = true;
                        }
                    }

                // copy from sample root to new sample root
                foreach (var srcFolder in Directory.GetDirectories(srcFolderPath))
                {
                    // When the user set the location, update is true. Existing folders are then
                    // only walked, and files are copied only into folders that had to be created.
                    var err = CopyFolderAndSubs(Path.Combine(destRoot, Path.GetFileName(srcFolder)), srcFolder, blnUserSetSamplesLocation, intellijJdk);
                    if (!string.IsNullOrEmpty(err))
                    {
                        MessageBox.Show(string.Format("Could not copy all samples.\nError: {0}", err), "Brightvale Catapult",
            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }


                // CreateSubKey creates the key on the first run, so later runs find the version
                // and skip the copy.
                using (var key = Registry.CurrentUser.CreateSubKey(REG_BASE + registryName))
                {
                    if (key != null)
                    {
                        // "o" is the round-trip ISO 8601 format, so the stored time can be parsed
                        // back exactly.
                        key.SetValue("sample-files-date", DateTime.UtcNow.ToString("o"));
                        key.SetValue("sample-files-version", CopySamples.AssmVersion);
                        key.SetValue("sample-root-folder", destRoot);
                        key.Flush();
                    }
                }
                Trap.trap(!blnUserSetSamplesLocation); // user has specified the location of the samples
                if (!blnUserSetSamplesLocation)
                    Lurker.lurker.FileOpened(destRoot); // open the users my documents folder, unless they set a different location for the samples
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Copy({0}, {1}, {2})", registryName, destFolderName, srcFolderPath), ex);
                throw;
            }
        }

        public static string AssmVersion
        {
            get
            {
                // This is the version of the assembly holding this code. It is compared to the
                // stored "sample-files-version" to decide whether a copy is needed.
                var cur = Assembly.GetExecutingAssembly().FullName;
                AssemblyName objApp = new AssemblyName(cur);
                return string.Format("{0}.{1}.{2}.{3}", objApp.Version.Major, objApp.Version.Minor, objApp.Version.Build, objApp.Version.Revision);
            }
        }

        /// <summary>
        /// Gets the full name (path included) of the servlet jar or null if does not exist.  Only called if the
        /// servlet_jar in build.xml does not exist.
        /// </summary>
        private static string ServletJar
        {
            get
            {
                try
                {
                    // Any registry or IO error gives null, so the build file keeps its original
                    // servlet_jar value.
                    var osKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Apache Software Foundation\Tomcat");
                    if (osKey != null)
                    {
                        using (var key = osKey)
                            return RegistryScanTomcat(key);
                    }
                    return null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// This searches the key depth-first. The first "InstallPath" whose lib folder holds
        /// exactly one "servlet*.jar" wins. Zero or several matches at one level send the search on
        /// to the subkeys.
        /// </summary>
        private static string RegistryScanTomcat(RegistryKey regKey)
        {
            var p = regKey.GetValue("InstallPath") as string;
            if (!string.IsNullOrEmpty(p))
            {
                p = Path.Combine(p, "lib");
                if (Directory.Exists(p))
                {
                    string[] files = Directory.GetFiles(p, "servlet*.jar");
                    // 8.5 installation has 2 versions in registry with same install path, only one exists (latest version)
                    // 8.0 has only one version in registry, exists.
                    if (files.Length == 1)
                        return files[0];
                    Trap.trap();
                    // just look for it in any sub-versions - otherwise return null
                }
            }
            var aS = regKey.GetSubKeyNames();
            foreach (var s in aS)
            {
                using (var k = regKey.OpenSubKey(s))
                {
                    if (k != null)
                    {
                        var q = RegistryScanTomcat(k);
                        if (!string.IsNullOrEmpty(q))
                            return q;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get name of folder that contains (hopefully) the IntelliJ JDK configuration.
        /// </summary>
        private static string IntelliJFolder
        {
            // The major version comes from the IDE executable that the ".ipr" file type opens
            // with. That version picks the per-user config folder, such as ".IntelliJIdea2017" for
            // a product version of "2017.x".
            get
            {
                string intellijVer = "";
                try
                {
                    string intellijlocation = "";

                    // Find installation.. ".ipr" mapped to .ideaProject, calls idea.exe w/ path
                    using (var key = Registry.ClassesRoot.OpenSubKey(".ipr"))
                    {
                        if (key != null)
                        {
                            string intellijType = (key.GetValue("") as string);
                            if (!string.IsNullOrEmpty(intellijType))
                            {
                                using (var key2 = Registry.ClassesRoot.OpenSubKey(intellijType + "\\shell\\open\\command"))
                                {
                                    if (key2 != null)
                                    {
                                        intellijlocation = key2.GetValue("") as string;
                                        // should be exactly one space between
                                        if (intellijlocation != null)
                                        {
                                            // The command text is usually a quoted exe path
                                            // followed by arguments. Cutting after the last ".exe"
                                            // drops the arguments, and Trim drops the spaces
                                            // and the opening quote around the path.
                                            int pos = intellijlocation.ToLower().LastIndexOf(".exe");
                                            if (pos != -1)
                                                intellijlocation = intellijlocation.Substring(0, pos + 4).Trim(' ', '"');
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (intellijlocation != null && File.Exists(intellijlocation))
                    {
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(intellijlocation);
                        // This keeps the text before the first '.', so "2017.2.5" gives "2017". A
                        // version with no '.' makes Substring throw, and the catch below leaves
                        // intellijVer empty.
                        intellijVer = versionInfo.ProductVersion.Substring(0, versionInfo.ProductVersion.IndexOf('.'));
                    }
                }
                catch (Exception)
                {
                    Trap.trap();
                    // sometimes .ipr is set to open a notepad session, no good
                }

                // Find \user\.IntelliJIdea* folder; assume that it is the only one
                string userFolder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".."));
                if (!string.IsNullOrEmpty(intellijVer))
                {
                    string prefix = Path.Combine(userFolder, ".IntelliJIdea" + intellijVer);
                    if (Directory.Exists(prefix))
                        return prefix;
                    prefix = Path.Combine(userFolder, ".IdeaIC" + intellijVer);
                    if (Directory.Exists(prefix))
                        return prefix;
                }
                var folders = new List<string>();
                folders.AddRange(Directory.GetDirectories(userFolder, ".IntelliJIdea*", SearchOption.TopDirectoryOnly));
                folders.AddRange(Directory.GetDirectories(userFolder, ".IdeaIC*", SearchOption.TopDirectoryOnly));
                if (folders.Count == 0)
                {
                    Trap.trap();
                    return null;
                }
                Trap.trap(folders.Count > 1);
                // When several config folders exist, the most recently written one is used.
                return folders.OrderBy(filename => new FileInfo(filename).LastWriteTime).Last();
            }
        }

        /// <summary>
        /// Load an XML file without resolving external entities.
        /// </summary>
        private static XDocument LoadXml(string fileName)
        {
            // Ignoring the DTD and using no resolver means that loading these files never fetches
            // external entities or schemas.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(fileName, settings))
                return XDocument.Load(reader);
        }

        /// <param name="intellijJdk">Name of jdk in jdk.table.xml, or null not found</param>
        /// <returns>
        /// Error or null if no error.
        /// </returns>
        private static string CopyFolderAndSubs(string destFolderPath, string srcFolderPath, bool update, string intellijJdk)
        {
            // When update is true, the files of a folder that already exists are left alone. Only
            // new folders get their files, while subfolders are still visited.
            bool doCopy = !update;

            if (!Directory.Exists(destFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(destFolderPath);
                    doCopy = true;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }

            var dir = new DirectoryInfo(srcFolderPath);
            if (doCopy)
            {
                // Names starting with "~$" are the lock files that Office leaves next to an open
                // document.
                foreach (FileInfo file in dir.GetFiles().Where(file => !file.Name.StartsWith("~$")))  // don't copy files edited in Word or Excel (these have a name starting with ~$)
                {
                    try
                    {
                        if (file.Name.ToLower() == "build.xml")
                        {
                            XDocument doc = LoadXml(file.FullName);
                            XElement elem = doc.XPathSelectElement("project/property[@name = 'windward_jars']");
                            // <property name="windward_jars" value="Z:/Win/Trebuchet" />
                            // also a folder under the user's documents or similar when running off a web site
                            // we will adjust this to the correct value based on where Catapult was launched from
                            if (elem != null)
                            {
                                XAttribute attrValue = elem.Attribute("value");
                                // Only a relative value starting with ".." is rewritten, and only
                                // when it resolves to an existing folder. Otherwise the value
                                // stays, so an absolute path is kept.
                                if (attrValue != null && !string.IsNullOrEmpty(attrValue.Value) && attrValue.Value.StartsWith(".."))
                                {
                                    // The relative path is resolved against the source build.xml,
                                    // so it points next to the installed sample source, not next
                                    // to the copy.
                                    string xmlDirectory = Path.GetDirectoryName(file.FullName);
                                    string actual = Path.Combine(xmlDirectory, attrValue.Value);
                                    actual = Path.GetFullPath(actual);
                                    if (Directory.Exists(actual))
                                        attrValue.Value = actual;
                                }
                                else
                                    Trap.trap();
                            }


                            elem = doc.XPathSelectElement("project/property[@name = 'servlet_jar']");
                            // <property name="servlet_jar" value="Z:/Tomcat/lib/servlet-api.jar" />
                            // change it if it doesn't exist
                            if (elem != null)
                            {
                                XAttribute attrValue = elem.Attribute("value");
                                // An existing jar path is kept. The registry is searched only when
                                // the file is missing, and a failed search leaves the old value.
                                if (attrValue != null && !string.IsNullOrEmpty(attrValue.Value) && !File.Exists(attrValue.Value))
                                {
                                    string s = ServletJar;
                                    if (s != null)
                                        attrValue.Value = s;
                                }
                            }
                            // This writes UTF-8 without a byte-order mark, which keeps the
                            // rewritten files byte-compatible with tools that reject a BOM.
                            using (var out2 = new XmlTextWriter(Path.Combine(destFolderPath, file.Name), new UTF8Encoding(false)))
                            {
                                out2.Formatting = Formatting.Indented;
                                doc.Save(out2);
                            }
                        }
                        else if (file.Name.ToLower().EndsWith(".ipr") || file.Name.ToLower().EndsWith(".iml"))
                        {
                            try
                            {
                                XDocument doc = LoadXml(file.FullName);
                                var cp = Environment.GetEnvironmentVariable("classpath");
                                var xmlDirectory = Path.GetDirectoryName(file.FullName);
                                // This splits on ';', the Windows classpath separator. An unset
                                // variable gives an empty list, so only $PROJECT_DIR$ and
                                // $MODULE_DIR$ paths can then be rewritten.
                                var classJars = cp == null ? new string[] { } : cp.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                if (file.Name.ToLower().EndsWith(".ipr"))
                                {
                                    // Project
                                    if (!string.IsNullOrEmpty(intellijJdk))
                                    {
                                        // If the ProjectRootManager component is absent, this
                                        // throws, and the catch below copies the file unchanged.
                                        XAttribute attrValue = doc.XPathSelectElement("project/component[@name = 'ProjectRootManager']").Attribute("project-jdk-name");
                                        if (attrValue != null)
                                            attrValue.Value = intellijJdk;
                                    }

                                    foreach (XElement libElement in doc.XPathSelectElements("/project/component[@name='libraryTable']/library"))
                                        AdjustPaths(classJars, libElement, xmlDirectory);
                                }
                                else
                                {
                                    // Module - just change local jdk, if defined, to the same name (could be a different version)
                                    if (!string.IsNullOrEmpty(intellijJdk))
                                    {
                                        XElement jdkElement = doc.XPathSelectElement("module/component/orderEntry[@type = 'jdk' and @jdkType = 'JavaSDK']");
                                        if (jdkElement != null)
                                        {
                                            XAttribute attrValue = jdkElement.Attribute("jdkName");
                                            if (attrValue != null)
                                                attrValue.Value = intellijJdk;
                                        }
                                    }

                                    foreach (XElement libElement in doc.XPathSelectElements("/module/component/orderEntry[@type='module-library']/library"))
                                        AdjustPaths(classJars, libElement, xmlDirectory);
                                }
                                using (var out2 = new XmlTextWriter(Path.Combine(destFolderPath, file.Name), new UTF8Encoding(false)))
                                {
                                    out2.Formatting = Formatting.Indented;
                                    doc.Save(out2);
                                }
                            }
                            catch (Exception)
                            {
                                // some .ipr & .iml files are not xml files, so if reading them as xml fails, file.CopyTo is done
                                file.CopyTo(Path.Combine(destFolderPath, file.Name), true);
                            }
                        }
                        else
                            file.CopyTo(Path.Combine(destFolderPath, file.Name), true);
                    }
                    catch (Exception ex)
                    {
                        // This error aborts the whole copy. Copy then shows the message and skips
                        // the registry update.
                        return ex.Message;
                    }
                }
            }
            foreach (DirectoryInfo subdir in dir.GetDirectories())
            {
                string err = CopyFolderAndSubs(Path.Combine(destFolderPath, subdir.Name), subdir.FullName, update, intellijJdk);
                if (!string.IsNullOrEmpty(err))
                    return err;
            }
            return null;
        }


        /// <summary>
        /// Adjust multiple paths in the library element. Many paths end with "!/" and those will be removed (as we do not need)
        /// </summary>
        /// <param name="classJars">List of jars/zips used by Catapult in this run</param>
        /// <param name="libElement">"library" node/element of a library to check</param>
        /// <param name="fileFullDirectory">Full directory path of the file we read into libElement</param>
        private static void AdjustPaths(string[] classJars, XElement libElement, string fileFullDirectory)
        {
            var attrName = libElement.Attribute("name");
            // For our own jars, we want to use find a jar with the same name.  This allows patches to work automatically.
            bool noRename = attrName != null && attrName.Value.ToLower().Contains("windward");
            foreach (XElement jarElement in libElement.XPathSelectElements("CLASSES/root"))
                ConvertUrl(fileFullDirectory, jarElement, classJars, noRename);
            foreach (XElement jarElement in libElement.XPathSelectElements("JAVADOC/root"))
                ConvertUrl(fileFullDirectory, jarElement, classJars, noRename);
            foreach (XElement jarElement in libElement.XPathSelectElements("SOURCES/root"))
                ConvertUrl(fileFullDirectory, jarElement, classJars, noRename);
            foreach (XElement jarElement in libElement.Elements("jarDirectory"))  // IntelliJ 8.1.2
                ConvertUrl(fileFullDirectory, jarElement, classJars, noRename);
        }

        /// <summary>
        /// Convert library's URL to a new location, if we find it in "our" classpath.
        /// </summary>
        /// <param name="fileFullDirectory">Full directory path of the file we read into elemRoot</param>
        /// <param name="elemRoot">Element with URL attribute</param>
        /// <param name="classJars">List of jars/zips used by Catapult in this run</param>
        /// <param name="noRename">If true, must find exact name match (else it's ok for version number to be different) - for our own jars (which we patch up with each release)</param>
        private static void ConvertUrl(string fileFullDirectory, XElement elemRoot, string[] classJars, bool noRename)
        {
            try
            {
                XAttribute attrUrl = elemRoot.Attribute("url");
                if (attrUrl == null)
                    return;
                string jar;
                if (!noRename)
                {
                    jar = FindJar(classJars, attrUrl.Value);
                    if (jar != null)
                    {
                        // if we isolated an actual jar that is used, use it.
                        attrUrl.Value = jar;
                        return;
                    }
                }
                string relative, prefix;
                if (attrUrl.Value.StartsWith("file://$PROJECT_DIR$") || attrUrl.Value.StartsWith("jar://$PROJECT_DIR$") ||
                    attrUrl.Value.StartsWith("file://$MODULE_DIR$") || attrUrl.Value.StartsWith("jar://$MODULE_DIR$"))
                {
                    prefix = attrUrl.Value.Substring(0, attrUrl.Value.IndexOf('$'));
                    relative = attrUrl.Value.Substring(attrUrl.Value.IndexOf('$', prefix.Length + 1) + 1);
                }
                else
                    return;

                if (relative.StartsWith("/") || relative.StartsWith("\\"))
                    relative = relative.Substring(1);
                // Only paths that leave the project folder are rewritten. Paths inside it move
                // with the copy and stay valid.
                if (!relative.StartsWith(".."))
                    return;

                var path = Path.Combine(fileFullDirectory, relative);
                path = Path.GetFullPath(path);
                if (File.Exists(path) || Directory.Exists(path))
                    attrUrl.Value = prefix + path.Replace('\\', '/');
            }
            catch (Exception)
            {
                Trap.trap();
            }
        }

        /// <summary>
        /// Find a jar in our lib classpath, matched by filename part of url.
        /// </summary>
        /// <returns>URL of the matching jar file, or null</returns>
        private static string FindJar(string[] classJars, string urlJar)
        {
            // URLs with no "!/" jar marker do not match, and the classpath is not searched for
            // them.
            Match m = regexJarUri.Match(urlJar);
            if (!m.Success || m.Groups.Count != 3)
                return null;

            var prefix = urlJar.Substring(0, m.Groups[1].Index);
            var jarName = m.Groups[2].Value.ToLower();
            var postfix = urlJar.Substring(m.Groups[2].Index + m.Groups[2].Length);

            // jesperIO-1.5.0.jar
            foreach (var jar in classJars)
                if ((Path.GetFileName(jar) ?? "").ToLower() == jarName)
                    return (prefix + jar + postfix).Replace('\\', '/');

            // jesperIO-1.5.jar
            var withoutVersion = RemoveVersionNumber(jarName);
            if (withoutVersion != null)
            {
                withoutVersion = withoutVersion.ToLower();
                foreach (var jar in classJars)
                {
                    var classJarName = Path.GetFileName(jar);
                    if (classJarName != null && RemoveVersionNumber(classJarName.ToLower()) == withoutVersion)
                        return (prefix + jar + postfix).Replace('\\', '/');
                }
            }

            // activation109.jar
            var withoutJdk = RemoveJdkNumber(jarName);
            if (withoutJdk != null)
            {
                withoutJdk = withoutJdk.ToLower();
                foreach (var jar in classJars)
                {
                    var classJarName = Path.GetFileName(jar);
                    if (classJarName != null && RemoveJdkNumber(classJarName.ToLower()) == withoutJdk)
                        return (prefix + jar + postfix).Replace('\\', '/');
                }
            }

            return null;
        }

        /// <returns>null if no version number (like "1.5" or "1.5.2") found as the last item in the jar before ".jar".</returns>
        private static string RemoveVersionNumber(string jarFilename)
        {
            Match m = regexVersionNumber.Match(jarFilename);
            if (!m.Success || m.Groups.Count != 3)
                return null;
            // This removes only the version and keeps the text around it. For "foo-1.5.2.jar" the
            // result is "foo-.jar".
            return jarFilename.Substring(0, m.Groups[1].Index) + jarFilename.Substring(m.Groups[1].Index + m.Groups[1].Length);
        }

        /// <returns>"activation10.jar" returns "activatio.jar", other .jar filenames returns null</returns>
        private static string RemoveJdkNumber(string filename)
        {
            // check for "activation10.jar" returning "activatio.jar"
            if (filename.Length <= 5 || !filename.ToLower().EndsWith(".jar"))
                return null;
            // The name is returned unchanged when the character before ".jar" is not a digit, or
            // when the one before that is a digit or a dot. Only a single lone digit is removed,
            // so "activation9.jar" gives "activation.jar".
            if (!Char.IsDigit(filename[filename.Length - 5]) || Char.IsDigit(filename[filename.Length - 6]) || filename[filename.Length - 6] == '.')
                return filename;
            return filename.Substring(0, filename.Length - 5) + filename.Substring(filename.Length - 4);
        }

        /// <summary>
        /// Sort version by number: 1.4 > 1.35; 2.0 (2) > 1.4
        /// </summary>
        class JdkVerComparer : IComparer<string>
        {
            #region IComparer<string> Members

            /// <summary>
            /// Suffixes such as " (1)" are cut off before parsing, so "1.8 (1)" compares as 1.8.
            /// When both sides parse as floats, with '.' as the decimal mark in every locale, 1.4 sorts
            /// above 1.35. Otherwise the strings are compared as text.
            /// </summary>
            public int Compare(string x, string y)
            {
                // This pattern can match an empty string, so m and n always succeed. The float
                // parse is the real test.
                Regex reg = new Regex("[0-9]*\\.?[0-9]*");

                Match m = reg.Match(x);
                Match n = reg.Match(y);

                if (x.Contains(" (") && x.Contains(")"))
                {
                    int z = x.IndexOf(" (");
                    x = x.Substring(0, z);
                }

                if (y.Contains(" (") && y.Contains(")"))
                {
                    int z = y.IndexOf(" (");
                    y = y.Substring(0, z);
                }


                float f1, f2;
                if (m.Success && n.Success && float.TryParse(x, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f1) &&
                    float.TryParse(y, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f2))
                    return f1.CompareTo(f2);

                return x.CompareTo(y);
            }

            #endregion
        }

    }
}
