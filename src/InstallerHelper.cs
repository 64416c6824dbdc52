/*
 * Runs the cleanup, migration and reporting steps that an installer triggers around install,
 * update and uninstall, all through one InstallerHelper built with the installer's product id.
 * Each public entry point runs a fixed sequence of private steps, mostly through ExecuteAction,
 * which logs each step and swallows its exception so the later steps still run. Folder removal
 * first passes the CanDeleteFolder guard, and registry removal usually touches both the 32-bit and
 * the default view of HKLM. Outside tools (taskkill, CMD.EXE, msiexec, a batch file, WinZap.exe)
 * run hidden through ExecuteProcess with a timeout. Progress and failures are appended to one text
 * log under the temp folder, and PostInstall ends with a GET request that records the install.
 */
using System;
using System.Linq;

using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Net;
using Microsoft.Win32;

namespace SMInstallerHelper
{
    /// <summary>
    /// The only per-instance state is the installer product id and two lookup arrays; paths, key
    /// names and tool command lines are static or constant and shared by every instance.
    /// </summary>
    public class InstallerHelper
    {
        /// <summary>
        /// Folder names joined under CommonApplicationData or the user profile; _SMFolderName is
        /// also appended to the install folder read from the registry.
        /// </summary>
        private const string _phoenixFolderName = "Phoenix360";
        private const string _talneniaGvrFolderName = "talneniaGovernor";
        private const string _SMFolderName = "System Mechanic";
        
        private const string _InstallInfoKeyBase = "software\\{0}";

        /// <summary>
        /// {0} receives the installer product id, so an id X gives software\X\install under HKLM;
        /// GetioloApplicationInstallFolder reads this key and RemoveInstallPropsFromReg deletes it.
        /// </summary>
        private const string _InstallInfoKey = _InstallInfoKeyBase + "\\install";
        
        private const string _talneniaBaseKey = "Software\\talnenia";
        private const string _phoenixBaseKey = "Software\\Phoenix360";
        /// <summary>
        /// UnRegisterAVEngine opens this key to look for engine uninstall records.
        /// </summary>
        private const string _uninstallKeyBase = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        /// <summary>
        /// IsProdIDInstalled fills these two patterns with a product id; a key found under either
        /// one counts as an uninstall record for that id.
        /// </summary>
        private const string _talneniaUninstallKeyBase = _uninstallKeyBase + "\\{0}";
        private const string _ISUninstallKeyBase = _uninstallKeyBase + "\\InstallShield_{0}";
        private const string _talneniaGovernorKey = _talneniaBaseKey + "\\Governor";
        /// <summary>
        /// CopyRegistry reads values from _talneniaEntitlementInfoKey and writes them into
        /// _phoenixEntitlementInfoKey or _phoenixEntitlementKey. RemoveEntitlementInfoFromReg
        /// deletes _talneniaEntitlementInfoKey.
        /// </summary>
        private const string _talneniaEntitlementInfoKey = _talneniaBaseKey + "\\entinf";
        private const string _phoenixEntitlementKey = _phoenixBaseKey + "\\entinf";
        private const string _phoenixEntitlementInfoKey = _phoenixBaseKey + "\\entinf\\SystemMechanic";
        /// <summary>
        /// The registry value that holds the install folder, read from the install-info key.
        /// </summary>
        private const string _talneniaAppPathRegValName = "SMX_TARGETDIR";

        /// <summary>
        /// WinZap.exe is looked up next to the executing assembly, and {0} in _WinZapArgsBase
        /// receives the product id being cleared.
        /// </summary>
        private const string _WinZapExeName = "WinZap.exe";
        private const string _WinZapArgsBase = "TWG! {0}";

        /// <summary>
        /// These static paths are computed once, when the class is first used. The log, the marker
        /// folder and the msiexec log all sit under TempLogFolderPath, which the constructor
        /// creates.
        /// </summary>
        private static string TempLogFolderPath = Path.Combine(Path.GetTempPath(), _phoenixFolderName);//just to keep the both logs at same place
        private static string InstallLogFile = Path.Combine(TempLogFolderPath, "InstallLog_SMInstallerHelper.txt");
        
        private static string TempInstallFolder = Path.Combine(TempLogFolderPath, "install");

        /// <summary>
        /// ClearTrayIconCache acts only when this marker file exists; nothing here creates it.
        /// </summary>
        private static string _CanClearCacheFileName = Path.Combine(TempInstallFolder, "canclearcache.txt");

        /// <summary>
        /// Expected beside the executing assembly; ClearTrayIconCache runs it only if it is
        /// present.
        /// </summary>
        private static string ClearNotificationAreaBat = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Notification_Area_Cleaner.bat");

        private static string phoenix360Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _phoenixFolderName);
        /// <summary>
        /// CleanupOldFiles deletes this database file. PreUpdate kills the product processes first
        /// so that no process still holds it open.
        /// </summary>
        private static string phoenixAppDBFile = Path.Combine(phoenix360Folder, "TalneniaDB.idb");
        /// <summary>
        /// Destination of the user database copy in BackupNRestore; oldAppDBFolder is the source.
        /// </summary>
        private static string phoenixAppDataFolder = Path.Combine(phoenix360Folder, "SystemMechanic");
        private static string UserDBFile = "TalneniaUserDB.idb";
        /// <summary>
        /// CopyRegistry compares this with epi after ToLower, so a stored id in any letter case
        /// matches; the result decides which key receives the entitlement values.
        /// </summary>
        private static string Phoenix360ProductId = "a50de83f-efec-48d0-b4dc-3e98620fc509";

        public static string oldAppDBFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnenia");


        private const string _REG_KEY_MS_CURRVER = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
        private const string _REG_KEY_MS_CURRVER_ALT = @"Local Settings\Software\Microsoft\Windows\CurrentVersion";
        private const string _REG_KEY_MS_CLASSES_CURVER_ALT = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion";        

        private const string _TrayNotifyKey1 = _REG_KEY_MS_CURRVER_ALT + @"\TrayNotify\";
        private const string _TrayNotifyKey2 = _REG_KEY_MS_CLASSES_CURVER_ALT + @"\TrayNotify\";
        private const string _TrayNotifyKey3 = _REG_KEY_MS_CURRVER + @"\Explorer\TrayNotify\";

        private const string _TrayNotifyCacheValue1 = "IconStreams";
        private const string _TrayNotifyCacheValue2 = "PastIconsStream";

        /// <summary>
        /// Each UninstallAVServices entry becomes the whole argument string for CMD.EXE; a leading
        /// "/c" makes cmd run that command and exit.
        /// </summary>
        private static string CommandExe = @"CMD.EXE";
        /// <summary>
        /// CleanupSSRegistryAndAVEngine runs these in order and waits up to 5 minutes for each. The
        /// first five stop services by name with net stop; the rest call the quoted service
        /// executables at fixed paths with a remove switch.
        /// </summary>
        private static string[] UninstallAVServices = {
                                                            "/c net stop vseqrts",
                                                            "/c net stop vseamps",
                                                            "/c net stop vsedsps",
                                                            "/c net stop ampse",
                                                            "/c net stop amp",
                                                            @"/c ""C:\Program Files\Common Files\Commtouch\AntiVirus5\vseqrts.exe"" /remove",
                                                            @"/c ""C:\Program Files\Common Files\Commtouch\AntiVirus5\vsedsps.exe"" /remove",
                                                            @"/c ""C:\Program Files\Common Files\Commtouch\AntiVirus5\vseamps.exe"" /remove",
                                                            @"/c ""C:\Program Files\Common Files\Authentium\AntiVirus5\vseqrts.exe"" /remove",
                                                            @"/c ""C:\Program Files\Common Files\Authentium\AntiVirus5\vsedsps.exe"" /remove",
                                                            @"/c ""C:\Program Files\Common Files\Authentium\AntiVirus5\vseamps.exe"" /remove"
                                                        };
        /// <summary>
        /// CleanupSSRegistryAndAVEngine removes these after the engines are uninstalled; each path
        /// still goes through the CanDeleteFolder guard.
        /// </summary>
        private static string[] AVFolders = {
                                                @"C:\Program Files (x86)\Common Files\Commtouch",
                                                @"C:\Program Files\Common Files\Commtouch",
                                                @"C:\Program Files (x86)\Common Files\Authentium",
                                                @"C:\Program Files\Common Files\Authentium",
                                                @"C:\Program Files\InstallShield Installation Information\{DD0DFA41-5139-45D0-986C-3C1A5C648CAA}",
                                                @"C:\Program Files\InstallShield Installation Information\{BF979795-8FC8-4FB5-AC26-CC753CA140BE}",
                                                @"C:\Program Files (x86)\InstallShield Installation Information\{DD0DFA41-5139-45D0-986C-3C1A5C648CAA}",
                                                @"C:\Program Files (x86)\InstallShield Installation Information\{BF979795-8FC8-4FB5-AC26-CC753CA140BE}"
                                            };
        /// <summary>
        /// With separators on both sides, a segment matches only a whole folder name: "\talnenia\"
        /// matches C:\ProgramData\talnenia\ but not C:\ProgramData\talneniaX\. The backslashes
        /// are compared as the host's separator, so on Linux "/usr/share/talnenia/" matches too.
        /// The match is case-sensitive.
        /// </summary>
        private string[] talneniaFolders = { "\\talnenia\\", "\\talneniaGovernor\\", "\\System Mechanic\\", "\\Phoenix360\\", "\\SystemMechanic\\" };
        /// <summary>
        /// Earlier installer product codes; ClearPreviousInstallerProdInfo clears the install
        /// records of each one.
        /// </summary>
        private string[] talneniaPrevInstallerProdCodes = { "{49DCB5CB-235B-4A14-BD8E-1E9FC1B0311C}" };
        /// <summary>
        /// Set once by the constructor. An empty id makes GetioloInstallInfoKeyPath return "", so
        /// the install-info registry steps do nothing; the same id is what
        /// ClearCurrentInstallerProdInfo passes on.
        /// </summary>
        private string fInstallerProdID = "";



        /// <summary>
        /// Creates TempLogFolderPath so that later Log calls have a folder to append to. Log
        /// ignores write failures, so while the folder is missing a message is lost rather than
        /// thrown.
        /// </summary>
        public InstallerHelper(string installerProdID)
        {
            Log("InstallerHelper Called");
            fInstallerProdID = installerProdID;
            if ( ! Directory.Exists(TempLogFolderPath))
            {
                Directory.CreateDirectory(TempLogFolderPath);
            }
        }
        /// <summary>
        /// Runs before install: deletes the old database file, clears the install records of
        /// previous and current installer ids, then removes the engine, its folders and its
        /// registry keys.
        /// </summary>
        public void PreInstall()
        {
            PreInstallCleanup();
        }
        /// <summary>
        /// Runs after uninstall: removes the Governor data and keys, runs the tray cache step,
        /// clears leftover install records for the current id and removes the engine.
        /// </summary>
        public void PostUninstall()
        {
            PostCleanup();
        }
        /// <summary>
        /// Runs after install: reports the install, passing a fixed string as both the entitlement
        /// subpath and the fallback product id.
        /// </summary>
        public void PostInstall()
        {
            BackendInstallIncrementForPG("PrivacyGuardian");
        }
        public void ACPreInstall()
        {
            Log("ACPreInstall has nothing to do, it is a pass through");
        }
        /// <summary>
        /// Order matters here. RemoveApplicationTargetFolderAndFiles reads the install folder from
        /// the install-info key, so it must run before RemoveInstallPropsFromReg deletes that key;
        /// otherwise the folder path would come back empty and the folder would stay.
        /// </summary>
        public void ACPostUninstall()
        {
           
            Log("ActiveCore Post Cleanup starting");
            ExecuteAction(RemoveioloProgramDataFolderAndFiles);
            ExecuteAction(RemoveioloUserDataFolderAndFiles);
            ExecuteAction(RemoveApplicationTargetFolderAndFiles);
            ExecuteAction(RemoveInstallPropsFromReg);
            ExecuteAction(RemoveEntitlementInfoFromReg);
            ExecuteAction(RemoveioloBaseKeyFromReg);

            Log("ActiveCore Post Cleanup finished");
        }
 
        /// <summary>
        /// Runs before update: kills the running product processes first, then deletes the old
        /// database file, which those processes could otherwise keep locked.
        /// </summary>
        public void PreUpdate()
        {
            Log("ActiveCore Pre Update starting");
            ExecuteAction(KillProcesses);
            ExecuteAction(CleanupOldFiles);
            Log("ActiveCore Pre Update finished");
        }
        /// <summary>
        /// Copies the user database from oldAppDBFolder into phoenixAppDataFolder, then carries the
        /// entitlement values over with CopyRegistry. These calls are not wrapped in ExecuteAction;
        /// CopyFile and CopyRegistry log their own failures.
        /// </summary>
        public void BackupNRestore()
        {
            Log("BackupNRestore starting");

            CopyFile(oldAppDBFolder, phoenixAppDataFolder, UserDBFile);
            CopyRegistry();

            Log("BackupNRestore finished");
        }


        /// <summary>
        /// ClearAllInstallProdInfo runs between CleanupOldFiles and the engine cleanup. Its WinZap
        /// run happens only for ids that have no uninstall record.
        /// </summary>
        private void PreInstallCleanup()
        {
            Log("Pre Cleanup starting");
            ExecuteAction(CleanupOldFiles);
            ExecuteAction(ClearAllInstallProdInfo);
            ExecuteAction(CleanupSSRegistryAndAVEngine);
            Log("Pre Cleanup finished");
        }

        private void PostCleanup()
        {
            Log("Post Cleanup starting");
            ExecuteAction(RemoveGovernorProgramDataFolderAndFiles);
            ExecuteAction(RemoveGovernorUserDataFolderAndFiles);
            ExecuteAction(RemoveGovernorRegKeyAndValues);
            ExecuteAction(ClearTrayIconCache);

            // Runs after the removals above. ClearInstallInfoForProdID skips the current id while
            // an uninstall record for it still exists.
            ExecuteAction(ClearCurrentInstallerProdInfo);
            ExecuteAction(CleanupSSRegistryAndAVEngine);
            Log("Post Cleanup finished");
        }


        private void ActiveCorePostCleanup()
        {

        }


        /// <summary>
        /// Logs the method name before and after the step. Any exception is logged with its details
        /// and not rethrown, so the caller goes on to its next step. A step that catches its own
        /// exceptions is always logged as "finished".
        /// </summary>
        private void ExecuteAction(Action action)
        {
            try
            {
                Log("Executing action: " + action.Method.ToString());
                action();
                Log(action.Method.ToString() + " finished.");
            }
            catch (Exception ex)
            {
                Log(action.Method.ToString() + " Failed:", ex);
            }
        }

        /// <summary>
        /// Returns the path with a trailing separator, keeping the separator style the path already
        /// uses. Examples: null or "" gives ".\", "C:\a\" comes back unchanged, "C:/data/x" gives
        /// "C:/data/x/", "C:\a" gives "C:\a\" and "name" gives "name\". An exception gives "". This
        /// lets "C:\x" and "C:\x\" compare alike.
        /// </summary>
        private string EnsureTerminatingDirectorySeparator(string aPath)
        {
            try
            {
                if (String.IsNullOrEmpty(aPath))
                {
                    aPath = "";
                }

                int len = aPath.Length;
                if (len == 0)
                {
                    return @"." + Path.DirectorySeparatorChar;
                }

                char lastChar = aPath[len - 1];
                if (lastChar == Path.DirectorySeparatorChar || lastChar == Path.AltDirectorySeparatorChar)
                {
                    return aPath;
                }

                // Reuses the last separator found, so a path written with '/' gets a '/' appended
                // rather than a '\'.
                int pos = aPath.LastIndexOfAny(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                if (pos >= 0)
                {
                    char sep = aPath[pos];
                    return aPath + sep;
                }

                return aPath + Path.DirectorySeparatorChar;
            }
            catch(Exception ex)
            {
                Log("EnsureTerminatingDirectorySeparator Exception: ", ex);
            }
            return "";
        }


        /// <summary>
        /// True when the path contains any talneniaFolders segment. Callers pass a path that already
        /// ends in a separator, so the last folder name can match a "\name\" segment.
        /// </summary>
        private bool FolderPathContainsTalneniaPath(string aFolderPathToCheck)
        {
            bool theResult = talneniaFolders.Any(e => aFolderPathToCheck.Contains(e.Replace('\\', Path.DirectorySeparatorChar)));
            Log(string.Format("Result of \"FolderPathContainsTalneniaPath\" for \"{0}\" = {1}", aFolderPathToCheck, theResult.ToString()));
            return theResult;
        }

        /// <summary>
        /// Guard for DeleteFolder(string). It refuses a path of 4 characters or fewer (such as
        /// "C:\" or "C:\a") and a path equal to a listed system or profile folder, ignoring case
        /// and any trailing separator. It also refuses a path inside one of those folders
        /// (case-sensitive Contains) that has no talneniaFolders segment. Examples:
        /// C:\ProgramData\talnenia is allowed, C:\Program Files\Other is refused, and D:\Temp\x is
        /// allowed because it contains no listed folder. Any exception makes the answer false.
        /// </summary>
        private bool CanDeleteFolder(string aFolderName)
        {
            bool theResult = true;
            try
            {
                string checkItem = EnsureTerminatingDirectorySeparator(aFolderName);
                if (aFolderName.Length <= 4)
                {
                    theResult = false;
                }

                string compItem = "";

                // The last entry is the folder one level above the user profile, so that folder is
                // protected as well.
                String[] folders =
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).ToString()
                };

                foreach (string checkFldr in folders)
                {
                    compItem = EnsureTerminatingDirectorySeparator(checkFldr);
                    if (checkItem.Equals(compItem, StringComparison.OrdinalIgnoreCase))
                    {
                        theResult = false;
                        break;
                    }
                }

                // The Contains test runs on the raw argument, while the segment test runs on the
                // separator-terminated form, so a bare "...\talnenia" with no trailing separator
                // still counts as an talnenia folder.
                if (theResult && folders.Any(e => aFolderName.Contains(e)) && !FolderPathContainsTalneniaPath(checkItem))
                {
                    theResult = false;
                }

                Log(string.Format("Result of \"CanDeleteFolder\" for \"{0}\" = {1}", aFolderName, theResult.ToString()));
            }
            catch (Exception e)
            {
                Log("CanDeleteFolder Exception: ", e);
                theResult = false;
            }
            return theResult;
        }


        /// <summary>
        /// Deletes a whole folder tree once CanDeleteFolder allows it. The inner overload returns
        /// nothing, so "Deleted folder" is logged even when the recursive delete itself logged a
        /// failure, such as for a folder that does not exist.
        /// </summary>
        public void DeleteFolder(string folderName)
        {
            if (CanDeleteFolder(folderName))
            {
                DirectoryInfo folder = new DirectoryInfo(folderName);
                DeleteFolder(folder);
                Log("Deleted folder: " + folderName);
            }
            else
            {
                Log("Cannot delete folder: " + folderName);
            }
        }


        /// <summary>
        /// Works depth-first. It clears read-only on the folder, deletes each subfolder by
        /// recursion, clears read-only on the folder's files, then deletes the folder recursively;
        /// Delete(true) fails on read-only entries, so the flags are cleared first. A subfolder
        /// that fails is logged and skipped, and if it leaves content behind the final Delete fails
        /// too and is logged.
        /// </summary>
        private void DeleteFolder(DirectoryInfo di)
        {
            try
            {
                di.Attributes &= ~FileAttributes.ReadOnly;
                foreach (var subDir in di.EnumerateDirectories())
                {
                    try
                    {
                        DeleteFolder(subDir);
                    }
                    catch (Exception ex)
                    {
                        Log("DeleteFolder loop Failed: " + di.FullName);
                        Log("DeleteFolder loop Exception: ", ex);
                    }
                }

                foreach (var file in di.EnumerateFiles())
                {
                    file.Attributes &= ~FileAttributes.ReadOnly;
                }

                di.Delete(true);
            }
            catch (Exception ex)
            {
                Log("DeleteFolder Failed: " + di.FullName);
                Log("DeleteFolder Exception: ", ex);
            }
        }
        
        /// <summary>
        /// These four methods each build a fixed folder name under CommonApplicationData or the
        /// user profile and hand it to DeleteFolder(string).
        /// </summary>
        private void RemoveioloProgramDataFolderAndFiles()
        {
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _phoenixFolderName);
            DeleteFolder(folderName);
        }


        private void RemoveioloUserDataFolderAndFiles()
        {
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), _phoenixFolderName);
            DeleteFolder(folderName);
        }


        private void RemoveGovernorProgramDataFolderAndFiles()
        {
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _talneniaGvrFolderName);
            DeleteFolder(folderName);
        }


        private void RemoveGovernorUserDataFolderAndFiles()
        {
            string folderName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), _talneniaGvrFolderName);
            DeleteFolder(folderName);
        }

        /// <summary>
        /// Formats _InstallInfoKey with fInstallerProdID, or returns "" when the id is empty;
        /// callers treat "" as nothing to do.
        /// </summary>
        private string GetioloInstallInfoKeyPath()
        {
            string theKeyPath= "";
            try
            {
                if (!String.IsNullOrEmpty(fInstallerProdID))
                {
                    theKeyPath = String.Format(_InstallInfoKey, fInstallerProdID);
                }
            }
            catch (Exception e)
            {
                Log("GetioloInstallInfoKeyPath Exception: ", e);
            }
            return theKeyPath;
        }


        /// <summary>
        /// Reads the install folder from the install-info key under HKLM. If the stored folder does
        /// not already contain _SMFolderName, it is appended: "C:\Program Files\X" becomes that
        /// path with _SMFolderName joined on. A missing id or key gives "". A missing value makes
        /// ToString throw, which is logged and also gives "".
        /// </summary>
        private string GetioloApplicationInstallFolder()
        {
            string folderName = "";
            try
            {
                RegistryKey rk;
                // On 64-bit Windows the 32-bit view maps to WOW6432Node; on 32-bit Windows the
                // default view is already that view.
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                else
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                }

                if (rk != null)
                {
                    string keyPath = GetioloInstallInfoKeyPath();
                    if (!String.IsNullOrEmpty(keyPath))
                    {
                        RegistryKey key = rk.OpenSubKey(keyPath);
                        if (key != null)
                        {
                            folderName = key.GetValue(_talneniaAppPathRegValName).ToString();
                            if (!String.IsNullOrEmpty(folderName) && ! folderName.Contains(_SMFolderName))
                            {
                                folderName = Path.Combine(folderName, _SMFolderName);
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log("GetioloApplicationInstallFolder Exception: ", e);
            }
            return folderName;
        }

        /// <summary>
        /// Directory.Exists is false for "", so nothing is deleted when the registry yields no
        /// folder.
        /// </summary>
        private void RemoveApplicationTargetFolderAndFiles()
        {
            try
            {
                string folderName = GetioloApplicationInstallFolder();
                if (Directory.Exists(folderName))
                {
                    DeleteFolder(folderName);
                }
            }
            catch (Exception e)
            {
                Log("RemoveApplicationTargetFolderAndFiles Exception: ", e);
            }
        }

 
       /// <summary>
       /// Deletes the Governor key tree from the default view only. DeleteSubKeyTree throws when
       /// the key is absent, so on a machine without it this step just logs an exception.
       /// </summary>
       private void RemoveGovernorRegKeyAndValues()
        {
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);

                if (rk != null)
                {
                    rk.DeleteSubKeyTree(_talneniaGovernorKey);
                }
            }
            catch(Exception e)
            {
                Log("RemoveGovernorRegKeyAndValues Exception: ", e);
            }
        }


        /// <summary>
        /// Deletes the install-info key tree for the current id, in the same view that
        /// GetioloApplicationInstallFolder reads.
        /// </summary>
        private void RemoveInstallPropsFromReg()
        {
            try
            {
                RegistryKey rk;
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                else
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                }

                if (rk != null)
                {
                    string keyPath = GetioloInstallInfoKeyPath();
                    if(!String.IsNullOrEmpty(keyPath))
                    {
                        rk.DeleteSubKeyTree(keyPath);
                    }
                }
            }
            catch (Exception e)
            {
                Log("RemoveInstallPropsFromReg Exception: ", e);
            }
        }


 
        /// <summary>
        /// Tries the default view and the 32-bit view in separate try blocks, so a failure in one,
        /// such as an absent key, does not stop the other. On 32-bit Windows both views reach the
        /// same key, so the second attempt logs a missing-key exception.
        /// </summary>
        private void RemoveEntitlementInfoFromReg()
        {
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(_talneniaEntitlementInfoKey);
                }
            }
            catch(Exception e)
            {
                Log("RemoveEntitlementInfoFromReg default Exception: ", e);
            }
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(_talneniaEntitlementInfoKey);
                }
            }
            catch(Exception e)
            {
                Log("RemoveEntitlementInfoFromReg 32-bit Exception: ", e);
            }
        }

 

        /// <summary>
        /// Uses the same two-view pattern for the whole _talneniaBaseKey tree, which also contains
        /// the entitlement and Governor subkeys.
        /// </summary>
        private void RemoveioloBaseKeyFromReg()
        {
            try // delete the 32-bit key
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(_talneniaBaseKey);
                }
            }
            catch (Exception e)
            {
                Log("RemoveioloBaseKeyFromReg 32-bit Exception: ", e);
            }

            // delete the 64-bit key
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(_talneniaBaseKey);
                }
            }
            catch (Exception e)
            {
                Log("RemoveioloBaseKeyFromReg default Exception: ", e);
            }
        }


        private void ClearCacheKeyValues(RegistryHive aRootKey, string aKeyToClean)
        {
            string theValToClear = "";
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(aRootKey, RegistryView.Default);
                if (rk != null)
                {
                    Log(string.Format("ClearCacheKeyValues : Checking whether tray notify key \"{0}\" exists.", aKeyToClean));
                    RegistryKey key = rk.OpenSubKey(aKeyToClean, true);
                    if (key != null)
                    {
                        theValToClear = _TrayNotifyCacheValue1;
                        Log(string.Format("ClearCacheKeyValues : Checking whether cache value \"{0}\" exists in key \"{1}\"", theValToClear, aKeyToClean));
                        if (key.GetValueNames().Contains(theValToClear))
                        {
                            Log(string.Format("ClearCacheKeyValues : Attempting to delete cache value \"{0}\" from key \"{1}\"", theValToClear, aKeyToClean));
                            key.DeleteValue(theValToClear);
                        }

                        theValToClear = _TrayNotifyCacheValue2;
                        Log(string.Format("ClearCacheKeyValues : Checking whether cache value \"{0}\" exists in key \"{1}\"", theValToClear, aKeyToClean));
                        if (key.GetValueNames().Contains(theValToClear))
                        {
                            Log(string.Format("ClearCacheKeyValues : Attempting to delete cache value \"{0}\" from key \"{1}\"", theValToClear, aKeyToClean));
                            key.DeleteValue(theValToClear);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(string.Format("ClearCacheKeyValues : There was an error cleaning cache value \"{0}\" from key \"{1}\"", theValToClear, aKeyToClean), e);
            }
        }


        /// <summary>
        /// Runs the batch file hidden and waits up to 5 minutes, only when both the marker file and
        /// the batch exist. With no marker it only logs.
        /// </summary>
        private void ClearTrayIconCache()
        {
            if (File.Exists(_CanClearCacheFileName))
            {
                Log(string.Format("ClearTrayIconCache : \"CanClear\" indicator file \"{0}\" exists, attempting to clear cache.", _CanClearCacheFileName));
                if (File.Exists(ClearNotificationAreaBat))
                {
                    ExecuteProcess(ClearNotificationAreaBat, "", true, 5, ProcessWindowStyle.Hidden);
                }
            }
            else
            {
                Log(string.Format("ClearTrayIconCache : \"CanClear\" indicator file \"{0}\" did not exist.", _CanClearCacheFileName));
            }
        }

        /// <summary>
        /// True if an uninstall record for the id exists under either key pattern, in the default
        /// view or the 32-bit view. Each view is checked in its own try, so an error in one still
        /// lets the other decide; an error counts as not found.
        /// </summary>
        private bool IsProdIDInstalled(string aProdID)
        {
            bool theResult = false;
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                if (rk != null)
                {
                    RegistryKey key = rk.OpenSubKey(String.Format(_talneniaUninstallKeyBase, aProdID));
                    RegistryKey key2 = rk.OpenSubKey(String.Format(_ISUninstallKeyBase, aProdID));
                    theResult = (key != null) || (key2 != null);
                }
            }
            catch (Exception e)
            {
                Log("IsProdIDInstalled Exception: ", e);
            }

            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                if (rk != null)
                {
                    RegistryKey key = rk.OpenSubKey(String.Format(_talneniaUninstallKeyBase, aProdID));
                    RegistryKey key2 = rk.OpenSubKey(String.Format(_ISUninstallKeyBase, aProdID));
                    theResult = theResult || (key != null) || (key2 != null) ;
                }
            }
            catch (Exception e)
            {
                Log("IsProdIDInstalled Exception: ", e);
            }

            Log(string.Format("Result of \"IsProdIDInstalled\" for \"{0}\" = {1}", aProdID, theResult.ToString()));

            return theResult;
        }



        /// <summary>
        /// Runs WinZap.exe with the formatted arguments only when IsProdIDInstalled is false, so
        /// the records of a product still registered for uninstall are left alone. Nothing happens
        /// if WinZap.exe is not beside the assembly.
        /// </summary>
        private void ClearInstallInfoForProdID(string aProdID)
        {
            if (!IsProdIDInstalled(aProdID))
            {
                string WinZapExe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), _WinZapExeName);
                if (File.Exists(WinZapExe))
                {
                    string winZapArgs = String.Format(_WinZapArgsBase, aProdID);
                    ExecuteProcess(WinZapExe, winZapArgs, true, 5, ProcessWindowStyle.Hidden);
                }
            }
        }


        private void ClearCurrentInstallerProdInfo()
        {
            ClearInstallInfoForProdID(fInstallerProdID);
        }

        private void ClearPreviousInstallerProdInfo()
        {
            foreach (string talneniaProdCode in talneniaPrevInstallerProdCodes)
            {
                ClearInstallInfoForProdID(talneniaProdCode);
            }
        }


        /// <summary>
        /// Previous ids are cleared first, then the current one; each is checked and cleared on its
        /// own.
        /// </summary>
        private void ClearAllInstallProdInfo()
        {
            ClearPreviousInstallerProdInfo();
            ClearCurrentInstallerProdInfo();
        }

        
         /// <summary>
         /// Removes only phoenixAppDBFile and ignores the result of DeleteFile.
         /// </summary>
         private void CleanupOldFiles()
        {
            DeleteFile(phoenixAppDBFile);
        }

        /// <summary>
        /// Deletes a file after clearing its read-only flag, since File.Delete fails on read-only
        /// files. Returns true only when the file existed and was deleted; a missing file, or a
        /// logged exception, gives false. CopyFile uses it to clear the destination before
        /// File.Copy.
        /// </summary>
        bool DeleteFile(String fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    FileAttributes attributes = File.GetAttributes(fileName);

                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        attributes = attributes & ~FileAttributes.ReadOnly;
                        File.SetAttributes(fileName, attributes);
                    }

                    File.Delete(fileName);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log("CommonUtil DeleteFile", e);
            }
            return false;
        }
        /// <summary>
        /// Order: stop the product processes, stop and remove services through CMD.EXE, uninstall
        /// or deregister each engine id, pause, delete the folders, then delete leftover registry
        /// keys. The catch is empty, so an exception that escapes a step skips the remaining steps
        /// without any log entry.
        /// </summary>
        private void CleanupSSRegistryAndAVEngine()
        {
            // Each id goes to UnRegisterAVEngine. The last one equals SafePCEngine there, so only
            // its uninstall key is deleted; the other two are uninstalled through msiexec.
            string[] EngineIds = {
                                        "{D4A6E342-907C-4CEF-96CC-FC2F4990DC9C}",
                                        "{D5A6E342-907C-4CEF-96CC-FC2F4990DC9C}",
                                        "{1E5E7177-5156-4541-B8D5-B0C7E9064329}" }; 
                                      
            try
            {
                KillProcesses();
                foreach (string exeCmd in UninstallAVServices)
                {
                    ExecuteProcess(CommandExe, exeCmd, true, 5, ProcessWindowStyle.Hidden);
                }

                foreach (string engineId in EngineIds)
                {
                    UnRegisterAVEngine(engineId);
                }

                // A fixed 5000 ms pause between the uninstall commands and the folder deletions.
                System.Threading.Thread.Sleep(5000);
                foreach (string avFolder in AVFolders)
                {
                    DeleteFolder(avFolder);
                }

                DeleteAVRegistries();

            }
            catch
            {

            }
        }
        /// <summary>
        /// The first call omits /F, so taskkill sends a normal close request, and only to an
        /// instance in RUNNING status. The later calls add /F to force termination by image name,
        /// one of them with a wildcard filter. Each call waits up to 2 minutes; an image that is
        /// not running gives a non-zero exit code, which ExecuteProcess logs.
        /// </summary>
        public void KillProcesses()
        {
            ExecuteProcess("Taskkill", "/IM SystemMechanic.exe /FI \"Status eq RUNNING\"", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /FI \"IMAGENAME eq talnenia*\"", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM talneniaToolService.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM SystemMechanic.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM SysMech.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM SSDefs.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM PrivacyGuardianApplication.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM PrivacyGuardianFilter.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM ActiveBridge.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM ActiveMessenger.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM ActiveSync.exe", true, 2, ProcessWindowStyle.Hidden);
            ExecuteProcess("Taskkill", "/F /IM ActiveComm.exe", true, 2, ProcessWindowStyle.Hidden);            
        }
        /// <summary>
        /// Deletes a fixed list of uninstall, Windows Installer product and vendor keys from both
        /// registry views. Each key already gone just logs an exception.
        /// </summary>
        public void DeleteAVRegistries()
        {
            DeleteRegistries(@"SOFTWARE\talnenia\test");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D5A6E342-907C-4CEF-96CC-FC2F4990DC9C}");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D4A6E342-907C-4CEF-96CC-FC2F4990DC9C}");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{31DBAD4A-BA6D-4F9D-8AB0-2F6C7B0612A4}");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{1E5E7177-5156-4541-B8D5-B0C7E9064329}");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InstallShield_{BF979795-8FC8-4FB5-AC26-CC753CA140BE}");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\InstallShield_{DD0DFA41-5139-45D0-986C-3C1A5C648CAA}");
            DeleteRegistries(@"SOFTWARE\Classes\Installer\Products\243E6A5DC709FEC469CCCFF29409CDC9");
            DeleteRegistries(@"SOFTWARE\Classes\Installer\Products\A4DABD13D6ABD9F4A80BF2C6B760214A");
            DeleteRegistries(@"SOFTWARE\Commtouch");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\243E6A5DC709FEC469CCCFF29409CDC9");
            DeleteRegistries(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\A4DABD13D6ABD9F4A80BF2C6B760214A");
            
        }       
        /// <summary>
        /// Deletes one key tree from the 32-bit view, then from the default view; each is tried on
        /// its own, so one missing copy does not stop the other. The log text carries the name
        /// RemoveioloBaseKeyFromReg, so these failures appear under that name in the log.
        /// </summary>
        private void DeleteRegistries(string regKeyPath)
        {
            try // delete the 32-bit key
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(regKeyPath);
                }
            }
            catch (Exception e)
            {
                Log("RemoveioloBaseKeyFromReg 32-bit Exception: ", e);
            }
            try
            {
                RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                if (rk != null)
                {
                    rk.DeleteSubKeyTree(regKeyPath);
                }
            }
            catch (Exception e)
            {
                Log("RemoveioloBaseKeyFromReg default Exception: ", e);
            }
        }

        /// <summary>
        /// Looks for Uninstall\{id} under HKLM in the process's own view through
        /// Registry.LocalMachine. If it is present, the SafePCEngine id has its uninstall key
        /// deleted directly, and any other id is removed by msiexec. Example: id {X} gives the
        /// arguments /q /l*v "&lt;TempLogFolderPath&gt;\AVEngineUnisntLog.txt" /x{X}, a quiet
        /// uninstall with a verbose log. Errors are logged.
        /// </summary>
        private void UnRegisterAVEngine(String engineGuid)
        {
            string SafePCEngine = "{1E5E7177-5156-4541-B8D5-B0C7E9064329}";
            string Msiexec = "Msiexec";
            try
            {
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_uninstallKeyBase, true))
                    {
                        if (key != null)
                        {
                            String fullKeyPath = _uninstallKeyBase + "\\" + engineGuid + "\\";
                            if (Registry.LocalMachine.OpenSubKey(fullKeyPath, true) != null)
                            {
                                if(SafePCEngine.Equals(engineGuid))
                                {
                                    key.DeleteSubKeyTree(SafePCEngine); //SafePC
                                }
                                else
                                {
                                    string logFile = Path.Combine(TempLogFolderPath, "AVEngineUnisntLog.txt");
                                    string arguments = String.Format("/q /l*v \"{0}\" /x{1}", logFile, engineGuid);
                                    ExecuteProcess(Msiexec, arguments, true, 5, ProcessWindowStyle.Hidden);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("UnInstallAVEngine UnRegisterAVEngine Exception : ", e);
            }
        }

        /// <summary>
        /// Starts the executable with the given arguments and no window. When aWaitForExit is true
        /// it waits up to waitMinutes minutes: 5 gives 300000 ms and 2 gives 120000 ms. It returns
        /// the exit code when waiting and 0 otherwise, and logs positive codes. A failed start, or
        /// an exit code that cannot be read, is logged and returns 0 as well.
        /// </summary>
        private int ExecuteProcess(String executable, String arguments, bool aWaitForExit, int waitMinutes = 5, ProcessWindowStyle aWindowStyle = ProcessWindowStyle.Hidden)
        {
            int theExitCode = 0;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(executable);
                startInfo.Arguments = arguments;
                startInfo.CreateNoWindow = true;
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardError = false;
                startInfo.RedirectStandardOutput = false;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.Verb = "runas";
                using (Process process = Process.Start(startInfo))
                {
                    if (aWaitForExit)
                    {
                        process.WaitForExit(waitMinutes * 60 * 1000);
                        theExitCode = process.ExitCode;
                        if (theExitCode > 0)
                        {
                            Log(string.Format("ExecuteProcess : Process \"{0}\" returned {1}", executable, theExitCode.ToString()));
                        }
                    }
                    else
                    {
                        theExitCode = 0;
                    }
                }
            }
            catch (Exception e)
            {
                Log(string.Format("ExecuteProcess : Failed executable: {0}, Args {1}", executable, arguments));
                Log(string.Format("Error in class {0}. {1}", e.InnerException, e.Message));
            }
            return theExitCode;
        }

        /// <summary>
        /// Appends "timestamp: message" as one line to InstallLogFile. Any write error is ignored,
        /// so logging never stops a step.
        /// </summary>
        public void Log(string message)
        {
            try
            {
                File.AppendAllText(InstallLogFile, DateTime.Now.ToString() + ": " + message + Environment.NewLine);
            }
            catch 
            {
            }
        }

        /// <summary>
        /// ex.ToString() adds the exception type, message and stack trace to the line.
        /// </summary>
        private void Log(string message, Exception ex)
        {
            Log(message + " : " + ex.ToString());
        }

        /// <summary>
        /// Sends a GET with p as the product id, v as this assembly's product version, b as the
        /// ecom id from the registry and t as "1". If the registry gives no product id, the
        /// registryPath argument itself is sent as p. The response is ignored, and failures only
        /// reach the log.
        /// </summary>
        public void BackendInstallIncrementForPG(string registryPath)
        {
            string url = "http://records.example/__svc/installer/record.aspx";
            string productId = "";
            string ecomId = "";
            string brandId = "";
            GetEntitlementInfoFromReg(registryPath, out productId, out ecomId, out brandId);
            if (string.IsNullOrEmpty(productId))
            {
                productId = registryPath; //Since registry path is in this format: "PrVy...r-505938", just assigning that to productId
            }

            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            // Example: productId "P", version "1.2" and ecomId "E" give the address followed by
            // ?p=P&v=1.2&b=E&t=1.
            string fullUrl = String.Format("{0}?p={1}&v={2}&b={3}&t={4}", url, productId, version, ecomId, "1"); 
            SendRequest(fullUrl, "", "application/text");
        }
        /// <summary>
        /// Reads epi, eeci and ebi from the 32-bit view of the registryPath subkey of
        /// _phoenixEntitlementInfoKey. Each output starts as "" and stays "" when its
        /// value, or the whole key, is missing or cannot be read.
        /// </summary>
        private void GetEntitlementInfoFromReg(string registryPath, out string aProdID, out string aEcommID, out string aBrandID)
        {
            string theKeyPath = _phoenixEntitlementInfoKey + "\\" + registryPath;
            string productIDValName = "epi";
            string ecommIDValName = "eeci";
            string brandIDValName = "ebi";
            aProdID = "";
            aEcommID = "";
            aBrandID = "";
            try
            {
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey key = rk.OpenSubKey(theKeyPath))
                    {
                        if (key != null)
                        {
                            if (key.GetValue(ecommIDValName) != null)
                            {
                                aEcommID = key.GetValue(ecommIDValName).ToString();
                            }
                            if (key.GetValue(productIDValName) != null)
                            {
                                aProdID = key.GetValue(productIDValName).ToString();
                            }
                            if (key.GetValue(brandIDValName) != null)
                            {
                                aBrandID = key.GetValue(brandIDValName).ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("GetEntitlementInfoFromReg Read Exception: " + ex.ToString());
            }
        }
        /// <summary>
        /// Sends data as a POST when it is given, otherwise a GET with zero content length, and
        /// returns the response body, or "" on any failure. The 180000 ms timeout is 3 minutes, at
        /// most one redirect is followed, and keep-alive off plus Abort in finally release the
        /// connection.
        /// </summary>
        private string SendRequest(string url, string data, string contentType)
        {
            string response = "";
            HttpWebRequest request = null;
            try
            {
                // A process-wide ServicePointManager setting, so later requests in the same
                // process skip waiting for a 100 Continue reply before sending a body.
                ServicePointManager.Expect100Continue = false;

                request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = contentType;
                request.Timeout = 180000;
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version11;
                request.AllowAutoRedirect = true;
                request.MaximumAutomaticRedirections = 1;

                bool completed = false;
                if (!String.IsNullOrEmpty(data))
                {
                    request.Method = "POST";
                    completed = WriteToURL(request, data);
                }
                else
                {
                    completed = true; // a GET has no payload to write.
                    request.ContentLength = 0;
                }
                if (completed)
                {
                    response = RetrieveFromURL(request);
                }
            }
            catch (Exception ex)
            {
                Log("SendRequest Web Exception: " + ex.ToString());
                Log("SendRequest Web Exception: " + request.RequestUri.AbsoluteUri);
            }
            finally
            {
                // cleanup
                if (request != null)
                {
                    request.Abort();
                }
            }
            return response;
        }
        /// <summary>
        /// Encodes data as ASCII, so non-ASCII characters become '?'. ContentLength is set before
        /// the request stream is opened, as HttpWebRequest requires, then the data is written and
        /// the stream closed. Returns false on any error; closing the stream a second time in
        /// finally is harmless.
        /// </summary>
        private bool WriteToURL(WebRequest request, string data)
        {
            Stream requestStream = null;
            try
            {
                byte[] dataBytes = System.Text.Encoding.ASCII.GetBytes(data);

                request.ContentLength = dataBytes.Length;

                requestStream = request.GetRequestStream();
                requestStream.Write(dataBytes, 0, dataBytes.Length);
                requestStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                Log("WriteToURL Web Exception: " + ex.ToString());
                Log("WriteToURL Web Exception: " + request.RequestUri.AbsoluteUri);
            }
            finally
            {
                // cleanup
                if (requestStream != null)
                {
                    requestStream.Close();
                }
            }
            return false;
        }
        /// <summary>
        /// Reads the whole body with a StreamReader, which defaults to UTF-8 with byte-order-mark
        /// detection. GetResponse throws WebException for error status codes, so those come back as
        /// "" with the exception logged.
        /// </summary>
        private string RetrieveFromURL(WebRequest request)
        {
            WebResponse response = null;
            Stream responseStream = null;
            StreamReader responseStreamReader = null;
            try
            {
                response = request.GetResponse();
                responseStream = response.GetResponseStream();
                responseStreamReader = new StreamReader(responseStream);
                string responseString = responseStreamReader.ReadToEnd();
                responseStreamReader.Close();
                responseStream.Close();
                response.Close();
                return responseString;
            }
            catch (Exception ex)
            {
                Log("RetrieveFromURL Web Exception: " + ex.ToString());
                Log("RetrieveFromURL Web Exception: " + request.RequestUri.AbsoluteUri);
            }
            finally
            {
                // cleanup
                if (responseStreamReader != null)
                {
                    responseStreamReader.Close();
                }

                if (responseStream != null)
                {
                    responseStream.Close();
                }

                if (response != null)
                {
                    response.Close();
                }
            }
            return "";
        }

        /// <summary>
        /// Copies fileName from sourceFolder to destinationFolder and creates destinationFolder if
        /// needed. Any empty argument gives false. A missing source file is not an error: nothing
        /// is copied and true is returned. The old destination is deleted first because File.Copy
        /// without overwrite throws when the target exists.
        /// </summary>
        private bool CopyFile(string sourceFolder, string destinationFolder, string fileName)
        {
            if (String.IsNullOrEmpty(sourceFolder) || String.IsNullOrEmpty(destinationFolder) || String.IsNullOrEmpty(fileName))
            {
                Log("InstallHelper CopyFile Input is empty.");
                return false;
            }
            string sourceFile = Path.Combine(sourceFolder, fileName);
            string destFile = Path.Combine(destinationFolder, fileName);
            try
            {
                if (File.Exists(sourceFile))
                {
                    Log("InstallHelper source file exists.");
                    DeleteFile(destFile);
                    if (!Directory.Exists(destinationFolder))
                    {
                        Directory.CreateDirectory(destinationFolder);
                    }
                    File.Copy(sourceFile, destFile);
                }                
            }
            catch (Exception e)
            {
                Log("InstallHelper CopyFile", e);
                return false;
            }
            Log("InstallHelper CopyFile finished");
            return true;
        }

        /// <summary>
        /// Moves the entitlement values into the newer key layout, all in the 32-bit HKLM view.
        /// Values come first from _talneniaEntitlementInfoKey and are read from
        /// _phoenixEntitlementKey only when that gives no eak. Non-empty values are then written to
        /// _phoenixEntitlementKey when epi equals Phoenix360ProductId, otherwise to
        /// _phoenixEntitlementInfoKey. Errors are logged, and the method still returns true.
        /// </summary>
        private bool CopyRegistry()//entitlementInfo Registries
        {
            Log("InstallHelper CopyRegistry start");
            string eak = "";
            string eaeml = "";
            string eeci = "";
            string epi = "";
            string ebi = ""; // Brand ID
            try
            {
                using (RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey key = rk.OpenSubKey(_talneniaEntitlementInfoKey))
                    {
                        try
                        {
                            if (key != null)
                            {
                                Log("InstallHelper taking talnenia/entinf backup");
                                epi = key.GetValue("epi")?.ToString();
                                eak = key.GetValue("eak")?.ToString();
                                eaeml = key.GetValue("eaeml")?.ToString();
                                eeci = key.GetValue("eeci")?.ToString();
                                ebi = key.GetValue("ebi")?.ToString();
                            }
                        }
                        catch
                        {

                        }
                    }

                    // Makes sure the default target subkey exists before the writable open further
                    // down; without it OpenSubKey would return null and nothing would be written.
                    if(rk.OpenSubKey(_phoenixEntitlementInfoKey) == null)
                    {
                        rk.CreateSubKey(_phoenixEntitlementInfoKey);
                    }

                    // The fallback source, reached only when the old key had no eak or did not
                    // exist.
                    if (String.IsNullOrEmpty(eak))
                    {
                        using (RegistryKey key = rk.OpenSubKey(_phoenixEntitlementKey, true))
                        {
                            try
                            {
                                if (key != null)
                                {
                                    epi = key.GetValue("epi")?.ToString();
                                    Log("InstallHelper taking phoenix360/entinf backup: "+ epi);
                                    eak = key.GetValue("eak")?.ToString();
                                    eaeml = key.GetValue("eaeml")?.ToString();
                                    eeci = key.GetValue("eeci")?.ToString();
                                    ebi = key.GetValue("ebi")?.ToString();
                                    // For any epi other than Phoenix360ProductId, eak and eaeml
                                    // are deleted from the shared key here and written into the
                                    // product subkey below, so they are moved rather than copied.
                                    // If a value is missing, DeleteValue throws and the empty
                                    // catch ends the deletion there.
                                    if (!String.IsNullOrEmpty(epi) && !epi.ToLower().Equals(Phoenix360ProductId))
                                    {
                                        key.DeleteValue("eak");
                                        key.DeleteValue("eaeml");
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }

                    // An epi equal to Phoenix360ProductId in any letter case sends the values back
                    // to _phoenixEntitlementKey; any other epi, including an empty one, sends them
                    // to _phoenixEntitlementInfoKey.
                    string targetEntitlementKey = _phoenixEntitlementInfoKey;
                    if ( ! string.IsNullOrEmpty(epi) && epi.ToLower().Equals(Phoenix360ProductId))
                    {
                        targetEntitlementKey = _phoenixEntitlementKey;
                    }

                    using (RegistryKey key = rk.OpenSubKey(targetEntitlementKey, true))
                    {
                        if (key != null)
                        {
                            Log("InstallHelper setting phoenix360/entinf registries");
                            // Only non-empty values are written, so existing values in the target
                            // are never replaced with blanks.
                            if ( ! String.IsNullOrEmpty(eak))
                            {
                                key.SetValue("eak", eak);
                            }
                            if ( ! String.IsNullOrEmpty(eaeml))
                            {
                                key.SetValue("eaeml", eaeml);
                            }
                            if ( ! String.IsNullOrEmpty(eeci))
                            {
                                key.SetValue("eeci", eeci);
                            }
                            if ( ! String.IsNullOrEmpty(epi))
                            {
                                key.SetValue("epi", epi);
                            }
                            if ( ! String.IsNullOrEmpty(ebi))
                            {
                                key.SetValue("ebi", ebi);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log("CopyRegistry Exception: ", e);
            }

            Log("InstallHelper CopyRegistry finished");

            return true;
        }
    }
}
