using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Windows.Management.Deployment;
using Windows.ApplicationModel;

namespace ProArtUpdateToast
{
    class Program
    {
        private static readonly string ProArtUwpName = "B9ECED6F.ProArtCreatorCenter";
        private static readonly string classname = "ProArtUpdateToastProgram";
        private static readonly string registryPath = @"SOFTWARE\BRIVERIA\ProArt Creator Hub";

        /// <summary>
        /// Set by FindProArtUWPPackages to "Major.Minor.Build.Revision", or reset to empty when no
        /// match is found or the search throws.
        /// </summary>
        private static string uwp_version = "";
        private static bool find_uwp = false;
        /// <summary>
        /// Holds the last matching package from the most recent scan, or null when none matched.
        /// </summary>
        private static Package proart_uwp_package = null;

        [DllImport("BriveriaRlsServiceInterfaceDesktop.dll", EntryPoint = "TraceBSTROutput", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern void TraceBSTROutput(string msg);
        private static void Log(string message)
        {
            // Swallows every exception, such as a DllNotFoundException when the native library
            // can't be loaded, so logging never stops the program.
            try
            {
                TraceBSTROutput(message);
            }
            catch { }
        }
        /// <summary>
        /// The caller's source line is filled in by the compiler and appended after a colon, giving
        /// "[module] message: n".
        /// </summary>
        private static void Log(string module, string message, [CallerLineNumber] int lineNumber = 0)
        {
            Log("[" + module + "] " + message + ": " + lineNumber);
        }
        public static int CompareVersion(string current_version, string target_version)
        {
            int ret = 0;
            char[] delimiter = new char[] { '.' };

            if (current_version.StartsWith("V") || current_version.StartsWith("v"))
            {
                current_version = current_version.Substring(1);
            }

            if (target_version.StartsWith("V") || target_version.StartsWith("v"))
            {
                target_version = target_version.Substring(1);
            }

            string[] current_version_split = current_version.Split(delimiter);
            string[] target_version_split = target_version.Split(delimiter);

            int max_length = current_version_split.Length > target_version_split.Length ? current_version_split.Length : target_version_split.Length;

            int current_version_number = 0;
            int target_version_number = 0;

            for (int i = 0; i < max_length; i++)
            {
                current_version_number = 0;
                target_version_number = 0;

                // The shorter version is treated as if padded with zeros.
                if (i < current_version_split.Length)
                {
                    // TryParse yields 0 on failure, so "1.x" compares as "1.0".
                    int.TryParse(current_version_split[i], out current_version_number);
                }

                if (i < target_version_split.Length)
                {
                    int.TryParse(target_version_split[i], out target_version_number);
                }

                if (current_version_number > target_version_number)
                {
                    ret = 1;
                    break;
                }
                else if (current_version_number < target_version_number)
                {
                    ret = -1;
                    break;
                }
            }

            return ret;
        }
        /// <summary>
        /// Returns true only when a package named ProArtUwpName is found and uwp_version has been
        /// filled. Any exception is logged and gives false with an empty version.
        /// </summary>
        private static bool FindProArtUWPPackages()
        {
            var ret = false;

            try
            {
                PackageManager packageManager = new PackageManager();
                IEnumerable<Package> packages = packageManager.FindPackages();

                int package_count = packages.Count();

                Log(classname, string.Format("UWP package count: {0}", package_count));

                // This early return leaves uwp_version and proart_uwp_package as they were before
                // the call.
                if(package_count == 0)
                {
                    return ret;
                }

                proart_uwp_package = null;
                // The loop does not break, so if several packages share the name, the last one
                // enumerated wins.
                foreach (var package in packages)
                {
                    if (package.Id.Name == ProArtUwpName)
                    {
                        proart_uwp_package = package;
                    }
                }

                if(proart_uwp_package != null)
                {
                    Log(classname, "UWP Name: " + proart_uwp_package.Id.Name);
                    Log(classname, "UWP FamilyName: " + proart_uwp_package.Id.FamilyName);
                    Log(classname, "UWP Version: " + string.Format("{0}.", proart_uwp_package.Id.Version.Major) + string.Format("{0}.", proart_uwp_package.Id.Version.Minor) + string.Format("{0}.", proart_uwp_package.Id.Version.Build) + string.Format("{0}", proart_uwp_package.Id.Version.Revision));

                    uwp_version = string.Format("{0}.", proart_uwp_package.Id.Version.Major) + string.Format("{0}.", proart_uwp_package.Id.Version.Minor) + string.Format("{0}.", proart_uwp_package.Id.Version.Build) + string.Format("{0}", proart_uwp_package.Id.Version.Revision);

                    ret = true;
                }
                else
                {
                    uwp_version = "";
                    Log(classname, "Can't find ProArt UWP package.");
                }
            }
            catch (Exception e)
            {
                uwp_version = "";
                Log(classname, "Exception: " + e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Builds one command line: the first parameter is left bare and each later one is wrapped
        /// in double quotes, so {"/Update", "a b"} becomes /Update "a b". The result is then passed
        /// to the packaged app through the shell.
        /// </summary>
        private static void SendNotification(string[] parameters)
        {
            string args = "";

            try
            {
                for (var i = 0; i < parameters.Length; i++)
                {
                    if (i == 0)
                    {
                        args += parameters[i] + " ";
                    }
                    else
                    {
                        args += "\"" + parameters[i] + "\" ";
                    }
                }

                // Trims the single trailing space the loop always leaves.
                if (args.Last() == ' ')
                {
                    args = args.Remove(args.Length - 1);
                }

                // A lone "Open" becomes no arguments, so the app starts plainly.
                if (args == "Open")
                {
                    args = "";
                }

                Log(classname, "args=" + args);

                Process p = new Process();

                ProcessStartInfo pinfo = new ProcessStartInfo();
                // Shell execution is needed so that the shell: path, of the form
                // appsFolder\FamilyName!AppId, resolves to the installed app instead of a file.
                pinfo.UseShellExecute = true;
                pinfo.FileName = "shell:appsFolder\\" + "B9ECED6F.ProArtCreatorCenter_qmba6cd70vzyy!" + "ProArtCreatorCenter";
                pinfo.Arguments = args;
                p.StartInfo = pinfo;
                p.Start();

            }
            catch (Exception e)
            {
                Log(classname, "Exception: " + e.Message);
            }
        }
        static int Main(string[] args)
        {
            int return_code = 0;

            Log(classname, "Start ProArtUpdate Toast program");

            // Sets the UI culture to invariant for this thread and as the default for any thread
            // created later.
            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;

            try
            {

                if (args.Length >= 1)
                {
                    Log(classname, "args[0]=" + args[0]);

                    // The lookup runs for every command, because both the registry write and the
                    // later checks read the fields it fills.
                    find_uwp = FindProArtUWPPackages();

                    if (args[0] == "/GetUWPVersion")
                    {
                        var registry_uwp_version = "0.0.0.0";

                        if (find_uwp)
                        {
                            registry_uwp_version = uwp_version;
                        }

                        try
                        {
                            // SetValue with a full key name creates the key under HKLM if it is
                            // missing. Writing there needs administrative rights, and a failure is
                            // only logged.
                            Registry.SetValue(Registry.LocalMachine.Name + @"\" + registryPath, "UWPVersion", registry_uwp_version, RegistryValueKind.String);
                        }
                        catch(Exception e)
                        {
                            Log(classname, "Exception: " + e.Message);
                        }

                        // Returns 0 whether or not the registry write succeeded.
                        return return_code;
                    }

                    if (string.IsNullOrEmpty(uwp_version))
                    {
                        // The catch below turns this into the HResult of a plain Exception as the
                        // exit code.
                        throw new Exception("Can't get ProArt UWP version number.");
                    }
                    else
                    {
                        if(find_uwp && proart_uwp_package != null)
                        {
                            if (CompareVersion(uwp_version, "1.1.2.0") >= 0)
                            {
                                // "/Local /GetUWPInstallState" exits with 1, and any other second
                                // argument after "/Local" exits with 0 without launching. A lone
                                // "/Local" fails the length check and is forwarded to the app like
                                // any other command.
                                if (args.Length > 1 && args[0] == "/Local")
                                {
                                    if (args[1] == "/GetUWPInstallState")
                                    {
                                        return_code = 1;

                                        Log(classname, string.Format("GetUWPInstallState: {0}", return_code));
                                    }
                                }
                                else
                                {
                                    Log(classname, "Send notification to UWP version: " + uwp_version);

                                    SendNotification(args);
                                }
                            }
                            else
                            {
                                Log(classname, "Can't support UWP version: " + uwp_version);
                            }
                        }

                    }
                }

            }
            catch (Exception e)
            {
                Log(classname, "Exception: " + e.Message);
                // HResults are usually negative as an int; X8 prints their 32-bit two's-complement
                // hex.
                return_code = e.HResult;
            }
            finally
            {
                // Runs on every path, including the early return for /GetUWPVersion.
                Log(classname, "Exit ProArtUpdate Toast program [return_code=0x" + return_code.ToString("X8") + "]");
            }

            return return_code;
        }
    }
}
