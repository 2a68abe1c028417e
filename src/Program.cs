/*
 * Applies a patch to installed precompiled assemblies. The /path argument names an XML file whose
 * Version selects a registry key under HKLM, and that key's default value gives the install root.
 * For each NET20, NET35 and NET40 Assembly name, the installed DLL is first copied into a new
 * timestamped backup folder and then overwritten by the same-named DLL from the Patch folder. The
 * Patch folder is deleted only after all three groups finish. Any exception is printed and sets
 * exit code 1.
 */
using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace PatchBackupAssemblies
{
    class Program
    {
        static Arguments arguments;

        static void Main(string[] args)
        {
            try
            {
                string argument = "";
                if (args.Length >= 1)
                    foreach (string arg in args)
                    {
                        // The first token is always taken, even if it starts with "/", and a later
                        // token starting with "/" ends the join. For example, /path:C:\My,
                        // Patches\p.xml and /x give "/path:C:\My Patches\p.xml".
                        if (argument != "" && arg.StartsWith("/"))
                            break;
                        argument = argument + arg + " ";
                    }
                if (argument != "")
                    argument = argument.TrimEnd();
                // The arguments up to the next one that starts with "/" are joined with spaces into
                // the first element, so a /path value containing spaces becomes one argument. The
                // later elements are still parsed on their own.
                args[0] = argument;
                // Only tokens of the form /name or /name:value are kept, so the leftover pieces of
                // a split path in later elements are ignored.
                arguments = new Arguments(args);
                string source = arguments.SourcePath;
                // The folder name is month, day, four-digit year, then 24-hour hour, minutes and
                // seconds.
                string patchbackuprevisionNumber = "patchbackup_" + DateTime.Now.ToString("MMddyyyyHHmmss");
                XmlDocument xmlDoc = new XmlDocument();
                // When /path was not given, SourcePath is null, ReadAllText throws, and the run
                // ends in the catch.
                xmlDoc.LoadXml(File.ReadAllText(source));
                string versionnumber = xmlDoc.SelectSingleNode("/Patch/Version").InnerText;
                string productPath = @"SOFTWARE\Syncfusion\Essential Suite\InstalledVersions\" + versionnumber;
                // OpenSubKey returns null when this version is not registered, so the next line
                // throws and the run stops before any folder is created.
                RegistryKey syncfusionkey = Registry.LocalMachine.OpenSubKey(productPath);
                // GetValue("") reads the key's default value, used as the root under which
                // precompiledassemblies holds a folder per version and the Patch folder.
                string InstallPath = Path.Combine(syncfusionkey.GetValue("").ToString(), @"precompiledassemblies");
                syncfusionkey.Close();
                XmlNodeList net20Nodes = xmlDoc.SelectNodes("/Patch/NET20/Assembly");
                XmlNodeList net35Nodes = xmlDoc.SelectNodes("/Patch/NET35/Assembly");
                XmlNodeList net40Nodes = xmlDoc.SelectNodes("/Patch/NET40/Assembly");
                //Created a revision directory
                Directory.CreateDirectory(Path.Combine(InstallPath, patchbackuprevisionNumber));
                //Copying NET20 assemblies to patch revision directory.
                if (net20Nodes.Count > 0)
                {
                    Directory.CreateDirectory(Path.Combine(InstallPath, patchbackuprevisionNumber + "\\2.0"));
                    foreach (XmlNode assembly in net20Nodes)
                    {
                        // If the installed version has no 2.0 folder, every 2.0 assembly is
                        // skipped, but the empty backup subfolder still exists.
                        if (Directory.Exists(Path.Combine(InstallPath, versionnumber + "\\2.0")))
                        {
                            // The backup comes before the overwrite, so the backup folder holds
                            // the pre-patch DLL. This copy does not overwrite, so an assembly
                            // listed twice throws here and leaves the Patch folder in place.
                            if (File.Exists(Path.Combine(InstallPath, versionnumber + "\\2.0\\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, versionnumber + "\\2.0\\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, patchbackuprevisionNumber + "\\2.0\\" + assembly.InnerText + ".dll"));
                            // A name with no DLL in Patch\2.0 leaves the installed file unchanged;
                            // the true flag lets the patch replace the existing DLL.
                            if (File.Exists(Path.Combine(InstallPath, @"Patch\2.0\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, @"Patch\2.0\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, versionnumber + "\\2.0\\" + assembly.InnerText + ".dll"), true);
                        }
                    }
                }
                //Copying NET35 assemblies to patch revision directory.
                if (net35Nodes.Count > 0)
                {
                    Directory.CreateDirectory(Path.Combine(InstallPath, patchbackuprevisionNumber + "\\3.5"));
                    foreach (XmlNode assembly in net35Nodes)
                    {
                        // Same backup-then-replace steps as the 2.0 group, applied to the 3.5
                        // folders.
                        if (Directory.Exists(Path.Combine(InstallPath, versionnumber + "\\3.5")))
                        {
                            if (File.Exists(Path.Combine(InstallPath, versionnumber + "\\3.5\\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, versionnumber + "\\3.5\\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, patchbackuprevisionNumber + "\\3.5\\" + assembly.InnerText + ".dll"));
                            if (File.Exists(Path.Combine(InstallPath, @"Patch\3.5\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, @"Patch\3.5\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, versionnumber + "\\3.5\\" + assembly.InnerText + ".dll"), true);
                        }
                    }
                }
                //Copying NET40 assemblies to patch revision directory.
                if (net40Nodes.Count > 0)
                {
                    Directory.CreateDirectory(Path.Combine(InstallPath, patchbackuprevisionNumber + "\\4.0"));
                    foreach (XmlNode assembly in net40Nodes)
                    {
                        // Same backup-then-replace steps as the 2.0 group, applied to the 4.0
                        // folders.
                        if (Directory.Exists(Path.Combine(InstallPath, versionnumber + "\\4.0")))
                        {
                            if (File.Exists(Path.Combine(InstallPath, versionnumber + "\\4.0\\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, versionnumber + "\\4.0\\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, patchbackuprevisionNumber + "\\4.0\\" + assembly.InnerText + ".dll"));
                            if (File.Exists(Path.Combine(InstallPath, @"Patch\4.0\" + assembly.InnerText + ".dll")))
                                File.Copy(Path.Combine(InstallPath, @"Patch\4.0\" + assembly.InnerText + ".dll"), Path.Combine(InstallPath, versionnumber + "\\4.0\\" + assembly.InnerText + ".dll"), true);
                        }
                    }
                }
                // Reached only when every group finished without throwing. After this, a rerun
                // finds no patch DLLs and only makes new backups.
                if (Directory.Exists(Path.Combine(InstallPath, @"Patch")))
                    Directory.Delete(Path.Combine(InstallPath, @"Patch"), true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                // A nonzero exit code lets the caller detect the failure; files already copied
                // stay as they are.
                Environment.ExitCode = 1;
            }
        }
    }

    //Reads the argument from the console.
    class Arguments
    {
        // Variables
        StringDictionary argumentDic = new StringDictionary();
        /// <summary>
        /// Name is word characters, and value is everything after the first colon, spaces included.
        /// A bare /flag matches with an empty value, and tokens without a leading slash are
        /// ignored.
        /// </summary>
        Regex expression = new Regex(@"^/(?<name>\w+)(?::(?<value>.+))?$",RegexOptions.Compiled);

        // Constructor
        public Arguments(string[] args)
        {
            ArgumentParser(args);
            
        }

        //Parses the argument
        public void ArgumentParser(string[] args)
        {
            try
            {
                foreach (string arg in args)
                {
                    Match item = expression.Match(arg);
                    if (item.Success)
                    {
                        // StringDictionary keys ignore case, so /Path and /path count as the same
                        // name. A repeated name makes Add throw, and the catch then skips the
                        // remaining tokens.
                        argumentDic.Add(item.Groups["name"].Value, item.Groups["value"].Value);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        //Provides the source file information.
        public string SourcePath
        {
            get { return ArgumentValue("path"); }
        }

        // Retrieve a parameter value if it exists
        public string ArgumentValue(string argumentName)
        {
            // The StringDictionary indexer returns null for a name that was never added.
            return argumentDic[argumentName];
        }
    }
}
