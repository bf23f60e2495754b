/*
 * Tests CopySamples end to end by launching CopySamplesExample.exe under mono and checking its
 * console output, the copied files and what it wrote to the registry. The constructor builds a
 * small source tree, Run starts the example with this instance's folders and environment, and
 * Dispose deletes the whole temp root. GetValue and SetValue read and write Mono's file-based
 * registry directly, so a test can seed stored values such as an older version or a chosen root
 * folder before a run and inspect them afterwards. xUnit creates a fresh instance for each test,
 * so each test gets its own root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TrebuchetCore.Tests
{
    /// <summary>
    /// Each test runs the example as the calling program would, in a child process whose HOME (the
    /// documents folder and CurrentUser) and MONO_REGISTRY_PATH (LocalMachine and ClassesRoot) lie in
    /// a temp folder of its own, under a locale whose decimal mark is ','. The tests of one class run
    /// one after another, so that no two instances of the example run at once.
    /// </summary>
    public class CopySamplesTests : IDisposable
    {
        /// <summary>
        /// The key the example uses for the registry name "Test" that Run passes; the tests read
        /// the stored version, root folder and date under it in CurrentUser.
        /// </summary>
        private const string Key = @"Software\Windward Studios\Test";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance gets its own
        /// folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "copysamples-" + Guid.NewGuid().ToString("N"));
        private string Home => Path.Combine(root, "home");
        private string Src => Path.Combine(root, "src");
        /// <summary>
        /// The default samples location: the documents folder (HOME) joined with the folder name
        /// "Samples" that Run passes.
        /// </summary>
        private string Samples => Path.Combine(Home, "Samples");
        /// <summary>
        /// Mono keeps the CurrentUser hive under HOME, while LocalMachine and ClassesRoot are
        /// joined onto Machine by the tests that use them.
        /// </summary>
        private string CurrentUser => Path.Combine(Home, ".mono", "registry", "CurrentUser");
        private string Machine => Path.Combine(root, "machine");

        public CopySamplesTests()
        {
            // This also creates Src and Src/Java, so the file writes below have their folders.
            Directory.CreateDirectory(Path.Combine(Src, "Java", "app"));
            Directory.CreateDirectory(Home);
            File.WriteAllText(Path.Combine(Src, "Java", "readme.txt"), "sample");
            // A "~$" file that CopyPlacesTheSamplesAndRecordsWhatItDid expects to be left out of
            // the copy.
            File.WriteAllText(Path.Combine(Src, "Java", "~$readme.txt"), "lock");
            File.WriteAllText(Path.Combine(Src, "Java", "app", "a.txt"), "app");
        }

        public void Dispose()
        {
            // The recursive delete also removes the registry data, because both hives lie under
            // root.
            Directory.Delete(root, true);
        }

        private string Run(string source = null, string classpath = "")
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CopySamplesExample.exe");
            // Arguments are registry name "Test", folder name "Samples" and the source, with paths
            // quoted because the temp path may contain spaces.
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" Test Samples \"{1}\"", exe, source ?? Src))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Machine;
            // The copy reads jar locations from this variable; the IDE test passes a ';'-separated
            // list.
            info.EnvironmentVariables["classpath"] = classpath;
            info.EnvironmentVariables["LANG"] = "de_DE.UTF-8";
            using (var process = Process.Start(info))
            {
                // Stdout is read to the end before waiting, so a full pipe cannot block the child
                // while the parent waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The output serves as the failure message, so a non-zero exit shows what the
                // example printed.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        /// <summary>
        /// Mono keeps each registry key as a folder, named in lower case, with its values in values.xml.
        /// </summary>
        private static string ValuesFile(string hive, string key)
        {
            // For example, hive H and key "Software\A\B" give H/software/a/b/values.xml.
            return Path.Combine(hive, key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        private static string GetValue(string hive, string key, string name)
        {
            var file = ValuesFile(hive, key);
            if (!File.Exists(file))
                return null;
            // This returns null when no value has that name and throws if the name occurs twice;
            // the value is the element's text.
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
        }

        /// <summary>
        /// Sets the value, or removes it when value is null.
        /// </summary>
        private static void SetValue(string hive, string key, string name, string value)
        {
            var file = ValuesFile(hive, key);
            // A key that has never been written has no folder yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // Any entry of that name is removed first, so a name never appears twice, which would
            // make GetValue throw.
            doc.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            if (value != null)
                doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", "string"), value));
            doc.Save(file);
        }

        private void WriteJdkTable(string configFolder, params string[] jdks)
        {
            // Creates root/configFolder/config/options and returns its full path; IDE config
            // folders are placed under root, not HOME.
            var options = Directory.CreateDirectory(Path.Combine(root, configFolder, "config", "options")).FullName;
            // One jdk element per name, in the order given, each holding the name in a value
            // attribute.
            new XElement("application", jdks.Select(jdk => new XElement("jdk", new XElement("name", new XAttribute("value", jdk)))))
                .Save(Path.Combine(options, "jdk.table.xml"));
        }

        [Fact]
        public void NeedToCopyOrUpdateAsksUntilThisVersionIsInPlace()
        {
            // The first run finds nothing recorded and copies; the second finds this version in
            // place and answers False.
            Assert.Contains("Need to copy or update: True", Run());
            Assert.Contains("Need to copy or update: False", Run());
            // An older stored version makes the example ask again.
            SetValue(CurrentUser, Key, "sample-files-version", "0.9.0.0");
            Assert.Contains("Need to copy or update: True", Run());
            // A matching version does not count once the samples folder is gone.
            Directory.Delete(Samples, true);
            Assert.Contains("Need to copy or update: True", Run());
            // A missing source folder is reported and answered False, so the example never calls
            // Copy.
            var output = Run(Path.Combine(root, "missing"));
            Assert.Contains("does not exist.", output);
            Assert.Contains("Need to copy or update: False", output);
        }

        [Fact]
        public void CopyPlacesTheSamplesAndRecordsWhatItDid()
        {
            // The printed folder is followed directly by the newline, so the default location is
            // exactly HOME/Samples.
            Assert.Contains("Samples folder: " + Samples + Environment.NewLine, Run());
            Assert.Equal("sample", File.ReadAllText(Path.Combine(Samples, "Java", "readme.txt")));
            Assert.Equal("app", File.ReadAllText(Path.Combine(Samples, "Java", "app", "a.txt")));
            Assert.False(File.Exists(Path.Combine(Samples, "Java", "~$readme.txt")));
            Assert.Equal(CopySamples.AssmVersion, GetValue(CurrentUser, Key, "sample-files-version"));
            Assert.Equal(Samples, GetValue(CurrentUser, Key, "sample-root-folder"));
            // The stored date must parse and fall within the last minute.
            Assert.InRange(DateTime.Parse(GetValue(CurrentUser, Key, "sample-files-date")).ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        }

        [Fact]
        public void CopyMovesEarlierSamplesAside()
        {
            Run();
            // One copied file is edited and one source file changed, so the two copies can be told
            // apart after the second run.
            File.WriteAllText(Path.Combine(Samples, "Java", "app", "a.txt"), "edited");
            File.WriteAllText(Path.Combine(Src, "Java", "readme.txt"), "new");
            // Marking the stored version as older makes the next run copy again.
            SetValue(CurrentUser, Key, "sample-files-version", "0.9.0.0");
            Run();
            var previous = Path.Combine(Samples, "Samples From Previous Installation");
            // The earlier samples, edit included, are moved into a folder named after the stored
            // version.
            Assert.Equal("edited", File.ReadAllText(Path.Combine(previous, "0.9.0.0", "Java", "app", "a.txt")));
            Assert.Equal("app", File.ReadAllText(Path.Combine(Samples, "Java", "app", "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(Samples, "Java", "readme.txt")));
            Assert.Equal(CopySamples.AssmVersion, GetValue(CurrentUser, Key, "sample-files-version"));

            // With no version stored, the saved samples go into the next numbered folder.
            Directory.CreateDirectory(Path.Combine(previous, "Samples from old version 3"));
            // A null value removes the stored version entirely.
            SetValue(CurrentUser, Key, "sample-files-version", null);
            Run();
            Assert.Equal("app", File.ReadAllText(Path.Combine(previous, "Samples from old version 4", "Java", "app", "a.txt")));
        }

        [Fact]
        public void CopyFillsOnlyNewFoldersOfTheLocationTheUserStored()
        {
            // A root the user chose, already holding Java/readme.txt with their own content.
            var chosen = Directory.CreateDirectory(Path.Combine(root, "chosen")).FullName;
            Directory.CreateDirectory(Path.Combine(chosen, "Java"));
            File.WriteAllText(Path.Combine(chosen, "Java", "readme.txt"), "mine");
            SetValue(CurrentUser, Key, "sample-root-folder", chosen);
            Assert.Contains("Samples folder: " + chosen + Environment.NewLine, Run());
            // The existing file is kept, while the app folder, new to this location, is filled
            // from the source.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(chosen, "Java", "readme.txt")));
            Assert.Equal("app", File.ReadAllText(Path.Combine(chosen, "Java", "app", "a.txt")));
            // Once a root is stored, the default location is never created.
            Assert.False(Directory.Exists(Samples));
        }

        [Fact]
        public void CopyPointsBuildXmlAtThisMachinesJarsAndServletJar()
        {
            // From Src/Java, the relative "../../jars" in build.xml points at root/jars, and the
            // copy writes that folder back as an absolute path.
            var jars = Directory.CreateDirectory(Path.Combine(root, "jars")).FullName;
            var tomcat = Path.Combine(root, "tomcat");
            var servlet = Path.Combine(Directory.CreateDirectory(Path.Combine(tomcat, "lib")).FullName, "servlet-api.jar");
            File.WriteAllText(servlet, "");
            // The install path stored in LocalMachine is where the example looks for
            // lib/servlet-api.jar, replacing the bogus path in build.xml.
            SetValue(Path.Combine(Machine, "LocalMachine"), @"SOFTWARE\Apache Software Foundation\Tomcat\8.5", "InstallPath", tomcat);
            File.WriteAllText(Path.Combine(Src, "Java", "build.xml"),
                "<project><property name='windward_jars' value='../../jars'/><property name='servlet_jar' value='/nowhere/servlet-api.jar'/></project>");
            Run();
            var values = XDocument.Load(Path.Combine(Samples, "Java", "build.xml")).Root.Elements("property").Select(p => (string)p.Attribute("value"));
            Assert.Equal(new[] { jars, servlet }, values);
        }

        [Fact]
        public void CopyPointsIdeaProjectsAtTheNewestJdkAndThisMachinesJars()
        {
            // "10" must win, though "9" sorts after it as text, so the JDKs are not compared as
            // plain strings.
            WriteJdkTable(".IdeaIC2019", "9", "10", "1.8 (1)");
            var lib = Directory.CreateDirectory(Path.Combine(root, "lib")).FullName;
            var jar = Path.Combine(root, "jars", "foo-2.0.jar");
            File.WriteAllText(Path.Combine(Src, "Java", "project.ipr"),
                "<project><component name='ProjectRootManager' project-jdk-name='1.6'/><component name='libraryTable'>" +
                "<library name='foo'><CLASSES><root url='jar://$PROJECT_DIR$/lib/foo-1.5.jar!/'/></CLASSES></library></component></project>");
            File.WriteAllText(Path.Combine(Src, "Java", "app", "app.iml"),
                "<module><component name='NewModuleRootManager'><orderEntry type='jdk' jdkName='1.6' jdkType='JavaSDK'/>" +
                "<orderEntry type='module-library'><library><CLASSES><root url='file://$MODULE_DIR$/../../../lib'/></CLASSES></library></orderEntry></component></module>");
            // The jar is never created and /elsewhere/bar.jar has a different name; only the entry
            // named foo replaces foo-1.5.jar in the project's library table.
            Run(classpath: "/elsewhere/bar.jar;" + jar);

            var project = XDocument.Load(Path.Combine(Samples, "Java", "project.ipr")).Root;
            Assert.Equal("10", (string)project.Element("component").Attribute("project-jdk-name"));
            Assert.Equal("jar://" + jar + "!/", (string)project.Descendants("root").Single().Attribute("url"));
            var module = XDocument.Load(Path.Combine(Samples, "Java", "app", "app.iml")).Root;
            Assert.Equal("10", (string)module.Descendants("orderEntry").First().Attribute("jdkName"));
            // From Src/Java/app, "$MODULE_DIR$/../../../lib" resolves to root/lib, which the copy
            // writes as an absolute file URL.
            Assert.Equal("file://" + lib, (string)module.Descendants("root").Single().Attribute("url"));
        }

        [Fact]
        public void CopyTakesTheJdkOfTheIdeThatOpensIprFiles()
        {
            // A real file is needed at the path the open command names, so the test assembly is
            // copied there.
            var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "idea", "bin")).FullName, "idea64.exe");
            File.Copy(typeof(CopySamplesTests).Assembly.Location, exe);
            var classesRoot = Path.Combine(Machine, "ClassesRoot");
            // The default value of .ipr names the file type, and that type's open command names
            // the executable.
            SetValue(classesRoot, ".ipr", "", "IntelliJIdeaProjectFile");
            SetValue(classesRoot, @"IntelliJIdeaProjectFile\shell\open\command", "", "\"" + exe + "\" \"%1\"");
            WriteJdkTable(".IntelliJIdea2017", "1.8");
            WriteJdkTable(".IdeaIC2019", "11");
            // The older config folder is made an hour older, yet its JDK is expected, so the file
            // association wins over recency.
            Directory.SetLastWriteTime(Path.Combine(root, ".IntelliJIdea2017"), DateTime.Now.AddHours(-1));
            File.WriteAllText(Path.Combine(Src, "Java", "project.ipr"), "<project><component name='ProjectRootManager' project-jdk-name='1.6'/></project>");
            Run();
            Assert.Equal("1.8", (string)XDocument.Load(Path.Combine(Samples, "Java", "project.ipr")).Root.Element("component").Attribute("project-jdk-name"));
        }

        [Fact]
        public void CopyThatFailsWarnsAndRecordsNothing()
        {
            // A file at the samples path keeps the folder from being created.
            File.WriteAllText(Samples, "a file in the way");
            var output = Run();
            Assert.Contains("Could not copy all samples.", output);
            // After the failure the printed samples folder is empty, and no version is recorded.
            Assert.EndsWith("Samples folder: " + Environment.NewLine, output);
            Assert.Null(GetValue(CurrentUser, Key, "sample-files-version"));
        }
    }
}
