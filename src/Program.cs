/*
 * Removes a printer, its driver, print processor and port monitor by calling an uninstall entry
 * point in one of two native DLLs carried inside the executable as resources. It then deletes
 * leftover driver files from the system folder and its x64 spool driver folders. Main asks IsTS
 * which DLL and name set to use, writes that DLL beside the executable with WriteResourceToFile,
 * and calls it. CleanupFiles runs after the native call whatever that call returns, and only the
 * returned code decides which message is printed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace BlackIce_14_Cleanup
{
    class Program
    {
        /// <summary>
        /// Both imports name the same entry point with the same parameters and differ only in DLL.
        /// Main calls only the one whose file it has just extracted. Strings are marshalled as
        /// ANSI, and Main treats a nonzero return as failure.
        /// </summary>
        [DllImport("BuERmvTS.dll", EntryPoint = "StartUninstall2", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int StartUninstall2_ETS(string PRINTER_NAME, string DRIVER_NAME, string PROCESSOR_NAME, string MONITOR_NAME, bool SILENT);

        [DllImport("BuERmvNT.dll", EntryPoint = "StartUninstall2", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int StartUninstall2_ENT(string PRINTER_NAME, string DRIVER_NAME, string PROCESSOR_NAME, string MONITOR_NAME, bool SILENT);


        // The system folder; SYSTEM_DIRECTORY points it elsewhere where Windows has none.
        static readonly string SystemDirectory = Environment.GetEnvironmentVariable("SYSTEM_DIRECTORY") ?? Environment.SystemDirectory;

        [STAThread]
        static void Main(string[] args)
        {
            // We start from a DLL file that we extract from the executable

            int lret = 0;
            // Servers and any unrecognised product type take the TS names; only a workstation
            // takes the NT names.
            if (IsTS())
            {
                // The DLL must be written before the import is first called. P/Invoke loads the
                // library on that first call and searches the application folder, so the call
                // below finds this copy. FileMode.Create replaces any copy left by an earlier run.
                WriteResourceToFile(Assembly.GetExecutingAssembly(), "BuERmvTS.dll", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\BuERmvTS.dll");

                ////////////////////////////////////////////////////////////////////
                // TS CURRENT INSTALL
                //
                // Software\EMF\
                // Driver = "Black Ice EMF Driver TS"
                // Processor = "EMF PrintProcessorTS"
                // Monitor = "Ice Monitor TS E"

                string PRINTER_NAME = "CSF Writer";
                string DRIVER_NAME = "Black Ice EMF Driver TS";
                string PROCESSOR_NAME = "EMF PrintProcessorTS";
                string MONITOR_NAME = "Ice Monitor TS E";
                // The final true is the SILENT argument. lret keeps the native return code for the
                // message below.
                lret = StartUninstall2_ETS(PRINTER_NAME, DRIVER_NAME, PROCESSOR_NAME, MONITOR_NAME, true);
            }
            else
            {
                WriteResourceToFile(Assembly.GetExecutingAssembly(), "BuERmvNT.dll", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\BuERmvNT.dll");

                ////////////////////////////////////////////////////////////////////
                // NT CURRENT INSTALL
                //
                // Software\EMF\
                // Driver = "Black Ice EMF Driver"
                // Processor = "EMF Print Processor"
                // Monitor = "Ice Monitor E"

                string PRINTER_NAME = "CSF Writer";
                string DRIVER_NAME = "Black Ice EMF Driver";
                string PROCESSOR_NAME = "EMF Print Processor";
                string MONITOR_NAME = "Ice Monitor E";
                lret = StartUninstall2_ENT(PRINTER_NAME, DRIVER_NAME, PROCESSOR_NAME, MONITOR_NAME,true);
            }

            // This part of the uninstall doesn't seem to work, the dlls aren't removed so we remove them manually ourselves
            CleanupFiles();

        
            // A nonzero lret prints the failure message even though CleanupFiles has already
            // deleted files.
            if (lret != 0)
            {
                Console.WriteLine("There was a problem uninstalling the BlackIce Print Driver.");
            }
            else
            {
                Console.WriteLine("Finished removing BlackIce. Press Enter to Exit.");
            }

            // Waits for Enter so the console stays open long enough to read the message.
            Console.ReadLine();

        }


        /// <summary>
        /// Runs whatever the uninstall returned. A spool folder that is absent, for example on a
        /// 32-bit system without x64, is skipped.
        /// </summary>
        static void CleanupFiles()
        {
            // Files are matched by prefix and extension. A Delete that throws in any loop except
            // the monitor loop stops the rest of the cleanup, and the exception propagates out of
            // Main.
            DirectoryInfo dir = new DirectoryInfo(SystemDirectory);

            foreach (var fi in dir.EnumerateFiles("BuEApp*.exe"))
            {
                fi.Delete();
            }
            // Only UnauthorizedAccessException is swallowed here; any other error still
            // propagates.
            foreach (var fi in dir.EnumerateFiles("BuEMon*.dll"))
            {
                // When the uninstall failed the spooler still has the monitor loaded, and it can't be deleted.
                try
                {
                    fi.Delete();
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            foreach (var fi in dir.EnumerateFiles("BuERes*.dll"))
            {
                fi.Delete();
            }


            // x64 Cleanup
            dir = new DirectoryInfo(SystemDirectory + @"\spool\drivers\x64");
            // The x64 folder also has its BuEPro files removed, while x64\3 below gets only the
            // other four patterns.
            if (dir.Exists)
            {
                foreach (var fi in dir.EnumerateFiles("BuEDRV*.dll"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuEini*.ini"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuERes*.dll"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuEUif*.dll"))
                {
                    fi.Delete();
                }

                foreach (var fi in dir.EnumerateFiles("BuEPro*.dll"))
                {
                    fi.Delete();
                }
            }


            dir = new DirectoryInfo(SystemDirectory + @"\spool\drivers\x64\3");
            if (dir.Exists)
            {
                foreach (var fi in dir.EnumerateFiles("BuEDRV*.dll"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuEini*.ini"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuERes*.dll"))
                {
                    fi.Delete();
                }
                foreach (var fi in dir.EnumerateFiles("BuEUif*.dll"))
                {
                    fi.Delete();
                }
            }


            // These files are not removed by the uninstall process since their location data is misplaced
            File.Delete(SystemDirectory + @"\BiImgUser.dll");
            // File.Delete does nothing when the file is absent, so these lines need no existence
            // check as long as the system folder exists.
            File.Delete(SystemDirectory + @"\Jpeg32.dll");
            File.Delete(SystemDirectory + @"\Tiff32.dll");


            // File.Delete throws DirectoryNotFoundException when the folder is missing, which is
            // why the x64 deletions check the folder first.
            if (Directory.Exists(SystemDirectory + @"\spool\drivers\x64"))
            {
                File.Delete(SystemDirectory + @"\spool\drivers\x64\Jpeg32.dll");
                File.Delete(SystemDirectory + @"\spool\drivers\x64\Tiff32.dll");
            }

            if (Directory.Exists(SystemDirectory + @"\spool\drivers\x64\3"))
            {
                File.Delete(SystemDirectory + @"\spool\drivers\x64\3\Jpeg32.dll");
                File.Delete(SystemDirectory + @"\spool\drivers\x64\3\Tiff32.dll");
            }
        }

        public static void WriteResourceToFile(Assembly targetAssembly, string resourceName, string filepath)
        {
            // Manifest resource names are prefixed with the assembly's simple name. For example,
            // "BuERmvTS.dll" in an assembly named App is looked up as "App.BuERmvTS.dll".
            using (Stream s = targetAssembly.GetManifestResourceStream(targetAssembly.GetName().Name + "." + resourceName))
            {
                if (s == null)
                {
                    throw new Exception("Cannot find embedded resource '" + resourceName + "'");
                }

                // The buffer is sized from the stream's full length and filled by a single Read
                // call.
                byte[] buffer = new byte[s.Length];
                s.Read(buffer, 0, buffer.Length);
                // The whole buffer is written to filepath, creating the file or truncating an
                // existing one.
                using (BinaryWriter binaryWriter = new BinaryWriter(File.Open(filepath, FileMode.Create)))
                {
                    binaryWriter.Write(buffer);
                }
            }
        }

        /// <summary>
        /// Decides the TS or NT name set from the ProductType value under HKLM ProductOptions.
        /// </summary>
        public static bool IsTS()
        {
            string productType = null;

            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
            {
                // If the key exists but the value does not, productType stays null, matches
                // neither string below, and gives true.
                productType = (string)rk.GetValue("ProductType");
            }
            // "WinNT" returns false and "ServerNT" returns true. Any other string, such as
            // "LanmanNT", also returns true.
            if (productType == "WinNT")
            {
                // Workstation
                return false;

            }
            else if (productType == "ServerNT")
            {
                // Server
                return true;
            }

            // Other
            return true;

        }

    }
}
