/*
 * xUnit tests that run the program's entry point through reflection against a fresh temporary
 * install folder. That folder is registered under a version key in a registry kept in a temp
 * folder. Each test instance gets its own root, since xUnit builds a new instance per test. Run
 * writes patch.xml under that root and passes its path unquoted. The tests check overwriting,
 * backups, removal of the Patch folder, exit code 1 on failure, and how Arguments parses switches.
 */
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace PatchBackupAssemblies.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The static constructor runs before any instance exists, so the variable is set before
        /// any Register call opens the registry.
        /// </summary>
        static ProgramTests()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first registry access.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("registry"));
        }

        // The install root's name holds a space, and so does the patch file's path under it.
        readonly string root = NewFolder("install root");

        string Assemblies => Path.Combine(root, "precompiledassemblies");

        /// <summary>
        /// The GUID suffix in "N" format keeps folders from different runs and instances apart.
        /// </summary>
        static string NewFolder(string name) =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The root folder is stored as the unnamed default value of the key named after the
        /// version.
        /// </summary>
        void Register(string version) =>
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Syncfusion\Essential Suite\InstalledVersions\" + version).SetValue("", root);

        void Write(string relative, string text)
        {
            string file = Path.Combine(Assemblies, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        string Read(string relative) => File.ReadAllText(Path.Combine(Assemblies, relative));

        /// <summary>
        /// Invoke takes the parameter list as object[], so the whole string[] is wrapped to become
        /// Main's single argument.
        /// </summary>
        static void RunMain(params string[] args) => typeof(Arguments).Assembly.EntryPoint.Invoke(null, new object[] { args });

        // Runs the program on a patch file, its path split at spaces as an unquoted command line arrives.
        void Run(string xml)
        {
            string patch = Path.Combine(root, "patch.xml");
            File.WriteAllText(patch, xml);
            // For a root such as "/tmp/install rootabc", this yields "/path:/tmp/install" and
            // "rootabc/patch.xml".
            RunMain(("/path:" + patch).Split(' '));
        }

        [Fact]
        public void BacksUpListedAssembliesPatchesThemAndDeletesPatch()
        {
            Register("20.1");
            Write("20.1/2.0/A.dll", "old A");
            Write("20.1/2.0/B.dll", "old B");
            Write("20.1/4.0/C.dll", "old C");
            Write("Patch/2.0/A.dll", "new A");
            Write("Patch/4.0/C.dll", "new C");

            // B is listed but has no patch file, and D has no file anywhere; the asserts expect B
            // backed up yet unchanged.
            Run("<Patch><Version>20.1</Version><NET20><Assembly>A</Assembly><Assembly>B</Assembly></NET20>" +
                "<NET35><Assembly>D</Assembly></NET35><NET40><Assembly>C</Assembly></NET40></Patch>");

            Assert.Equal("new A", Read("20.1/2.0/A.dll"));
            Assert.Equal("old B", Read("20.1/2.0/B.dll"));
            Assert.Equal("new C", Read("20.1/4.0/C.dll"));
            // Exactly one backup folder must exist.
            string backup = Assert.Single(Directory.GetDirectories(Assemblies, "patchbackup_*"));
            Assert.Equal("old A", File.ReadAllText(Path.Combine(backup, "2.0/A.dll")));
            Assert.Equal("old B", File.ReadAllText(Path.Combine(backup, "2.0/B.dll")));
            Assert.Equal("old C", File.ReadAllText(Path.Combine(backup, "4.0/C.dll")));
            Assert.False(Directory.Exists(Path.Combine(Assemblies, "Patch")));
        }

        [Fact]
        public void ReportsFailureAndLeavesFilesAloneWithoutPathOrWithUnregisteredVersion()
        {
            Write("20.2/2.0/A.dll", "old A");
            Write("Patch/2.0/A.dll", "new A");

            try
            {
                // With no arguments there is no path at all.
                RunMain();
                Assert.Equal(1, Environment.ExitCode);
                // ExitCode is process-wide, so it is reset to keep the second check from passing
                // on the first run's value.
                Environment.ExitCode = 0;
                // Version 20.2 is never registered in this test.
                Run("<Patch><Version>20.2</Version><NET20><Assembly>A</Assembly></NET20></Patch>");
                Assert.Equal(1, Environment.ExitCode);
            }
            finally
            {
                Environment.ExitCode = 0;
            }

            Assert.Equal("old A", Read("20.2/2.0/A.dll"));
            Assert.Equal("new A", Read("Patch/2.0/A.dll"));
        }

        [Fact]
        public void ArgumentsIgnoreCaseAndWordsWithoutSlashAndKeepTheFirstOfARepeatedName()
        {
            var arguments = new Arguments(new[] { "/PATH:first value", "/flag", "word", "/path:second" });

            Assert.Equal("first value", arguments.SourcePath);
            // A switch without a colon yields an empty string, while a word without a slash is not
            // stored.
            Assert.Equal("", arguments.ArgumentValue("Flag"));
            Assert.Null(arguments.ArgumentValue("word"));
            Assert.Null(arguments.ArgumentValue("missing"));
        }
    }
}
