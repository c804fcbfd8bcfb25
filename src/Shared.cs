/*
 * Helper routines the form calls in order. CheckProcess checks for running devenv processes, and
 * GetAssemblyPaths reads the AssemblyFolders registry keys under HKLM and HKCU into a static path
 * list. DeleteDartTabs removes the toolbox tabs of the selected line or edition, and GetTabName
 * turns each path into a tab name. When a single key is requested, GetDartKeys also sets the
 * static ProductLine. After that, GetTabName returns that one name for every assembly instead of
 * parsing each path.
 */
using System;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.Collections.Specialized;
using System.Windows.Forms;
using Microsoft.Win32;
using EnvDTE;

namespace BridaTix
{
    public class Shared
    {
        /// <summary>
        /// Relative to a hive. Each subkey is one assembly folder, and its default value, read with
        /// GetValue(""), is the folder path.
        /// </summary>
        private const string AssemblyFoldersKey = "SOFTWARE\\Microsoft\\.NETFramework\\AssemblyFolders";
        /// <summary>
        /// The same list read from the WOW64 branch of the hive.
        /// </summary>
        private const string AssemblyFoldersX64 = "SOFTWARE\\Wow6432Node\\\\Microsoft\\.NETFramework\\AssemblyFolders";
        /// <summary>
        /// Empty until GetDartKeys assigns it; once it is non-empty, GetTabName returns it for
        /// every path.
        /// </summary>
        private static string _productLine = "";


        /// <summary>
        /// Checks three times, with pauses of 1 s and then 3 s, so a devenv that is just exiting is
        /// not reported. Only when all three checks find one does it ask Retry/Cancel and return
        /// the choice; otherwise it returns OK.
        /// </summary>
        internal static DialogResult CheckProcess()
        {
            if (DevEnvRunning())
            {
                System.Threading.Thread.Sleep(1000);
                if (DevEnvRunning())
                {
                    System.Threading.Thread.Sleep(3000);
                    if (DevEnvRunning())
                    {
                        string msg = "Visual Studio is running. Please stop all instances of devenv.exe";
                        string strTitle = "DEVENV.EXE detected";
                        return MessageBox.Show(msg, strTitle, MessageBoxButtons.RetryCancel);
                    }
                }
            }
            return DialogResult.OK;
        }

        private static bool DevEnvRunning()
        {
            Process[] procList;
            bool bReturn = false;
            procList = System.Diagnostics.Process.GetProcesses();

            foreach (Process proc in procList)
            {
                // ProcessName has no .exe extension, and the comparison is case-sensitive.
                if (proc.ProcessName == "devenv")
                {
                    bReturn = true;
                    break;
                }
            }
            return bReturn;
        }

        internal static string GetTabName(string assemblyPath)
        {
            //If false, there are components with different namespaces under the same registry key. (Dart.PowerTcp.Emulation.Vt)
            //so we are going to bypass this tabSpecific attribute
            if (ProductLine != "")
                return ProductLine;

            try
            {
                //Trim off everything before the first Dart.XXX
                string SearchString = @"DART.";
                // beginLen lands on the prefix's final dot (IndexOf + 5 - 1), so the name starts
                // one character later. For a file named with the prefix followed by Abc.Xyz.dll,
                // the name is Abc. A missing prefix gives -1 + 5 - 1 = 3.
                int beginLen = assemblyPath.ToUpper().IndexOf(SearchString) + SearchString.Length - 1;
                //Trim of everything after the second '.'
                int endLen = assemblyPath.IndexOf('.', beginLen + 1);
                // IndexOf returns -1 when no dot follows, which is below beginLen, so the name
                // then runs to the end of the path.
                if (endLen < beginLen)
                    endLen = assemblyPath.Length;
                string tabName = assemblyPath.Substring(beginLen + 1, endLen - beginLen - 1);

                //Test if we have the trial assemblies
                if (assemblyPath.ToUpper().EndsWith(@".TRIAL.DLL"))
                    tabName += " (Trial)";
                else if (assemblyPath.ToUpper().EndsWith(@".FREE.DLL"))
                    tabName += " (Free)";

                return tabName;
            }
            catch (Exception)
            {
                // Any substring failure yields null rather than an exception.
                return null;
            }
        }


        /// <summary>
        /// The setter maps known line names, in any case, to the display spelling used for tab
        /// names and by DeleteDartTabs. Any other value leaves the field unchanged, and a null
        /// value throws at ToLower.
        /// </summary>
        internal static string ProductLine
        {
            get { return _productLine; }
            set
            {
                switch (value.ToLower())
                {
                    case "powertcp":
                        _productLine = "PowerTCP";
                        break;
                    case "powerweb":
                        _productLine = "PowerWEB";
                        break;
                    case "powersnm":  //ActiveX stuff
                    case "powersnmp":  //.Net Stuff
                        _productLine = "PowerSNMP";
                        break;
                }
            }
        }

        //Searches for "Free" or "Trial" in the string passed in
        //This is used to get the correct tabs because there are different registry
        //keys, which both contain the Emulation.Vt assemblies.
        internal static string GetStatusModifier(string assembly)
        {
            //Status Modifier should be the last string, trim off everything before the last '.'
            int beginLen = assembly.LastIndexOf(".") + 1;
            // Text after the last dot. Without a dot, beginLen is 0 and the whole string is
            // tested; for example, A.B.Trial yields trial.
            string last = assembly.Substring(beginLen, assembly.Length - beginLen).ToLower();

            if (last == "trial" || last == "free")
                return last;
            else
                return "";
        }

        /// <summary>
        /// Static, so every GetAssemblyPaths call adds to the same collection. A key listed under
        /// more than one hive adds its path more than once.
        /// </summary>
        private static StringCollection paths = new StringCollection();


        //==========================================================================================================

        internal static StringCollection GetAssemblyPaths(string assembly, bool install)
        {
            string[] keyNames;

            // Each hive and branch gets its own try. OpenSubKey returns null for a missing key and
            // the following GetSubKeyNames call throws, so a missing key skips only that source.
            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Shared.AssemblyFoldersKey);
                keyNames = rk.GetSubKeyNames();
                GetDartKeys(keyNames, assembly, install, false, Shared.AssemblyFoldersKey);
            }
            catch { }

            try
            {
                RegistryKey rk = Registry.LocalMachine.OpenSubKey(Shared.AssemblyFoldersX64);
                keyNames = rk.GetSubKeyNames();
                GetDartKeys(keyNames, assembly, install, false, Shared.AssemblyFoldersX64);
            }
            catch { }

            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(Shared.AssemblyFoldersKey);
                keyNames = rk.GetSubKeyNames();
                // Passing true makes GetDartKeys reopen each subkey under HKCU instead of HKLM.
                GetDartKeys(keyNames, assembly, install, true, Shared.AssemblyFoldersKey);
            }
            catch { }

            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey(Shared.AssemblyFoldersX64);
                keyNames = rk.GetSubKeyNames();
                GetDartKeys(keyNames, assembly, install, true, Shared.AssemblyFoldersX64);
            }
            catch { }

            // The warning appears only when install is true; the empty collection is still
            // returned.
            if (paths.Count < 1)
            {
                if (install)
                    MessageBox.Show("Error getting assembly paths, no components detected ", "An error occured!");
            }
            return paths;
        }



        private static void GetDartKeys(string[] keyNames, string assembly, bool install, bool CurrentUser, string foldersKey)
        {
            string prodLINE = "";
            string statusModifier = "";
            // For All, prodLINE and statusModifier stay empty, so any key starting with the vendor
            // prefix passes the filter below.
            if (assembly != "All")
            {
                // Side effect: sets the static ProductLine that GetTabName then uses for every tab
                // name.
                ProductLine = prodLINE = GetProductLine(assembly);
                statusModifier = GetStatusModifier(assembly);
            }

            foreach (string keyName in keyNames)
            {
                // Key names are lowercased here, and GetProductLine already returns lowercase, so
                // the line must follow the prefix and a space or dot exactly.
                if (keyName.ToLower().StartsWith("dart " + prodLINE) || keyName.ToLower().StartsWith("dart." + prodLINE) || (assembly == "All" && keyName.ToLower().StartsWith("dart")))
                {
                    // The requested key itself is skipped unless install is true; other keys of
                    // the same line pass.
                    if (keyName.ToUpper() != assembly.ToUpper() || install)
                    {
                        RegistryKey key = (CurrentUser ? Registry.CurrentUser.OpenSubKey(foldersKey + "\\" + keyName) : Registry.LocalMachine.OpenSubKey(foldersKey + "\\" + keyName));

                        //This is ONLY valid for PowerTCP.  We need to add both catagories of tcp toolboxes.
                        if (keyName.ToUpper() == "DART.POWERTCP.EMULATION.VT")
                        {
                            // The plain key adds two files from its folder and skips the generic
                            // rules. With a trial request it adds nothing here, and the rules
                            // below also reject it because it does not end in trial.
                            if (statusModifier != "trial" || assembly == "All")
                            {
                                paths.Add(key.GetValue("").ToString() + "\\Dart.PowerTCP.Emulation.Vt.dll");
                                paths.Add(key.GetValue("").ToString() + "\\Dart.PowerTCP.Telnet.dll");
                                continue;
                            }
                        }
                        if (keyName.ToUpper() == "DART.POWERTCP.EMULATION.VT.TRIAL")
                        {
                            // The trial key adds its two trial files only for a trial request or
                            // All. A non-trial request with no modifier rejects it below because
                            // it ends in trial.
                            if (statusModifier == "trial" || assembly == "All")
                            {
                                paths.Add(key.GetValue("").ToString() + "\\Dart.PowerTCP.Emulation.Vt.Trial.dll");
                                paths.Add(key.GetValue("").ToString() + "\\Dart.PowerTCP.Telnet.Trial.dll");
                                continue;
                            }
                        }

                        //Can be Dart.Something.Trial or Free, or not have anything.  Don't want to use both.  If there is
                        //a trial component, don't use the non-trial component.
                        if ((statusModifier != "" && keyName.ToLower().EndsWith(statusModifier)) || assembly == "All")
                            paths.Add(key.GetValue("").ToString() + "\\" + keyName + ".dll");
                        else if (statusModifier == "" && !(keyName.ToLower().EndsWith("trial")) && !(keyName.ToLower().EndsWith("free")) || assembly == "All")
                        {
                            // Keys with a space after the prefix hold a descriptive name, and the
                            // file name is rebuilt from the words between the line and " for".
                            if (keyName.ToLower().StartsWith("dart "))
                            {
                                //special fix to keep Dart.PowerSNMP from getting overwritting by Dart.Snmp.
                                if (prodLINE.ToLower() == "powersnm")
                                    paths.Add(key.GetValue("").ToString() + "Dart.Snmp.dll");
                                else
                                {
                                    int prodLength = ("dart " + prodLINE + " ").Length;
                                    int forLength = keyName.Length - keyName.IndexOf(" for");
                                    // For the key "<prefix> abc Widget for x" with line abc,
                                    // prodLength is 9, " for" sits at 15 of 21, so forLength is 6
                                    // and Substring(9, 6) gives Widget.
                                    string filename = "dart." + keyName.Substring(prodLength, keyName.Length - prodLength - forLength);
                                    // Putting the line after the first dot gives the full assembly
                                    // name. It is compared with the request in any case, so the
                                    // requested assembly is skipped unless install is true.
                                    if (filename.Insert(filename.IndexOf('.') + 1, prodLINE + ".").ToUpper() != assembly.ToUpper() || install)
                                        paths.Add(key.GetValue("").ToString() + filename.ToLower() + ".dll");
                                }
                            }
                            else
                                paths.Add(key.GetValue("").ToString() + "\\" + keyName + ".dll");
                        }
                    }
                }
            }
        }


        
        //==========================================================================================================

        internal static string GetProductLine(string assembly)
        {
            try
            {
                // beginLen is one past the first dot, and the next dot ends the line. For
                // X.Abc.Trial, beginLen is 2 and endLen is 5, which returns abc.
                int beginLen = assembly.IndexOf(".") + 1;
                if (beginLen == 0)
                {
                    beginLen = assembly.IndexOf(" ") + 1;
                    int c = assembly.IndexOf(" ", beginLen);
                    return assembly.Substring(beginLen, c - beginLen).ToLower();
                }
                //Now truncate everything after the '.'
                int endLen = assembly.IndexOf(".", beginLen);
                if (endLen < beginLen)
                    endLen = assembly.Length - 1;
                return assembly.Substring(beginLen, endLen - beginLen).ToLower();
            }
            catch { }
            // Any failure yields an empty line, so the prefix tests in GetDartKeys then match
            // every key.
            return "";
        }

        //================================================================================

        internal static void DeleteDartTabs(DTE dte)
        {
            // Removes the tabs of every product line.
            DeleteDartTabs(dte, "All");
        }

        internal static void DeleteDartTabs(DTE dte, string dll)
        {
            Window win = dte.Windows.Item(EnvDTE.Constants.vsWindowKindToolbox);
            ToolBoxTabs tbxTabs = ((ToolBox)win.Object).ToolBoxTabs;
            // All deletes every tab whose name starts with one of the three display names that
            // ProductLine produces.
            if (dll == "All")
            {
                //To delete ("Teh Olde Way")
                foreach (ToolBoxTab tbxTab in tbxTabs)
                {
                    if (tbxTab.Name.StartsWith("PowerTCP") || tbxTab.Name.StartsWith("PowerWEB") || tbxTab.Name.StartsWith("PowerSNMP"))
                        tbxTab.Delete();
                }
            }
            else
            {

                // The suffix of the request picks the edition to delete: trial, free, or tabs
                // carrying neither suffix. prod stays empty for an unknown prefix, and
                // StartsWith("") is true, so every tab of that edition is then deleted.
                string prod = "";
                bool bTrial = false;
                bool bFree = false;
                if (dll.ToLower().EndsWith("trial"))
                    bTrial = true;
                if (dll.ToLower().EndsWith("free"))
                    bFree = true;
                if (dll.ToLower().StartsWith("dart.powertcp"))
                    prod = "PowerTCP";
                if (dll.ToLower().StartsWith("dart.powerweb"))
                    prod = "PowerWEB";
                if (dll.ToLower().StartsWith("dart.powersnmp"))
                    prod = "PowerSNMP";

                foreach (ToolBoxTab tbxTab in tbxTabs)
                {
                    if (bTrial)
                    {
                        if (tbxTab.Name.StartsWith(prod) && tbxTab.Name.EndsWith("(Trial)"))
                            tbxTab.Delete();
                    }
                    else if (bFree)
                    {
                        if (tbxTab.Name.StartsWith(prod) && tbxTab.Name.EndsWith("(Free)"))
                            tbxTab.Delete();
                    }
                    else
                    {
                        if (tbxTab.Name.StartsWith(prod) && !tbxTab.Name.EndsWith("(Trial)") && !tbxTab.Name.EndsWith("(Free)"))
                            tbxTab.Delete();
                    }
                }

            }

        }

        //==========================================================================================================

        private bool IsComponentOrWebControl(System.Type type)
        {
            // Crawl the type hierarchy to look for Component or WebControl
            System.Type typeBase = type.BaseType;
            while (typeBase != null)
            {
                if ((typeBase.Name.IndexOf("WebControl") != -1) ||
                    (typeBase.Name.IndexOf("Component") != -1))
                {
                    return true;
                }
                typeBase = typeBase.BaseType;
            }
            return false;
        }



    }
}
