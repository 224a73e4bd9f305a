/*
 * Removes an installed product from the machine in five ordered steps run on a BackgroundWorker:
 * stop processes running from installPath, delete that folder, delete shortcuts that mention it,
 * back up and delete registry keys that mention it, then unregister its COM assemblies and purge
 * CLSID, Record and uninstall entries that name its DLLs. Each step catches and logs its own
 * errors, so one failure does not stop the following steps. The UI thread and the worker share the
 * volatile cancelRequested flag: the Cancel button sets it, several scan loops check it, and
 * DoWork checks it after each step and returns early. Log is called from both threads and marshals
 * text box updates onto the UI thread. When the worker ends, the completion handler reports an
 * error, a cancel or success, and on success offers an immediate reboot.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CleanupIDS
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Every file, process, shortcut and registry test matches against this path as a
        /// case-insensitive substring, so anything beneath it counts as a reference.
        /// </summary>
        private readonly string installPath = @"C:\Program Files (x86)\Ford Motor Company\IDS";
        /// <summary>
        /// Runs Worker_DoWork off the UI thread; the one instance is reused, and RunWorkerAsync is
        /// only called from btnStart_Click while Start is enabled.
        /// </summary>
        private BackgroundWorker worker;
        /// <summary>
        /// Written by the UI thread and read by the worker; volatile so the worker's checks see a
        /// new value without locking. It is reset at each Start.
        /// </summary>
        private volatile bool cancelRequested = false;
        private string logPath;
        private string backupsFolder;

        public MainForm()
        {
            this.InitializeComponent();
            // The log sits next to the executable; btnStart_Click deletes it, so each file holds
            // only one run.
            logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CleanupIDS.log");
            // Registry keys are exported here before they are deleted.
            backupsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegistryBackups");
            // WorkerSupportsCancellation makes CancelAsync legal, but DoWork never reads
            // CancellationPending, so stopping actually travels through cancelRequested.
            worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += Worker_DoWork;
            worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }

        /// <summary>
        /// Timestamps the message, appends it to the status box and, unless toFile is false, to the
        /// log file. Calls from the worker go through Invoke, which blocks the worker until the UI
        /// thread has appended the line; calls from the UI thread write directly.
        /// </summary>
        private void Log(string s, bool toFile = true)
        {
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {s}";
            if (txtStatus.InvokeRequired)
            {
                txtStatus.Invoke(new Action(() =>
                {
                    txtStatus.AppendText(line + Environment.NewLine);
                    // Moving the caret to the end before ScrollToCaret keeps the newest line in
                    // view.
                    txtStatus.SelectionStart = txtStatus.Text.Length;
                    txtStatus.ScrollToCaret();
                }));
            }
            else
            {
                txtStatus.AppendText(line + Environment.NewLine);
                txtStatus.SelectionStart = txtStatus.Text.Length;
                txtStatus.ScrollToCaret();
            }
            if (toFile)
            {
                // Write failures are swallowed so logging can never abort a cleanup step; the text
                // box still gets the line.
                try { File.AppendAllText(logPath, line + Environment.NewLine); } catch { }
            }
        }

        /// <summary>
        /// Resets the UI and state for a run and starts the worker. Start is disabled here and
        /// RunWorkerCompleted keeps it disabled, so one window runs the cleanup only once.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            btnStart.Enabled = false;
            btnCancelFinish.Text = "Cancel";
            // Cleared before RunWorkerAsync so a leftover flag cannot make the new run return
            // after its first step.
            cancelRequested = false;
            progressBar.Value = 0;
            txtStatus.Clear();
            try { File.Delete(logPath); } catch { }
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// The same button cancels while the worker runs and closes the form afterwards, when
        /// RunWorkerCompleted has renamed it Finish.
        /// </summary>
        private void btnCancelFinish_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy)
            {
                // The flag does the stopping; the step already in progress finishes before the
                // worker sees it. Disabling the button prevents repeated requests.
                cancelRequested = true;
                worker.CancelAsync();
                btnCancelFinish.Enabled = false;
                Log("Cancellation requested...");
            }
            else
            {
                this.Close();
            }
        }

        /// <summary>
        /// Runs on the UI thread once DoWork ends, returns or throws. An error takes priority over
        /// a cancel, and only a clean finish offers a reboot.
        /// </summary>
        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Set to 100 on every outcome, including error and cancel.
            progressBar.Value = 100;
            btnStart.Enabled = false;
            btnCancelFinish.Enabled = true;
            btnCancelFinish.Text = "Finish";

            // e.Error is set only when DoWork rethrows; errors caught inside the individual steps
            // are logged and do not reach here.
            if (e.Error != null)
            {
                Log("Error: " + e.Error.Message);
                MessageBox.Show("Cleanup finished with errors. See log for details.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Tests the shared flag rather than e.Cancelled, because DoWork returns normally on
            // cancel without setting e.Cancel.
            if (cancelRequested)
            {
                Log("Cleanup cancelled by user.");
                MessageBox.Show("Cleanup cancelled. See log for details.", "Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // log and advise reboot
            Log("Cleanup IDS Complete.");
            // Yes restarts at once; No only tells the user to restart later.
            var rebootResult = MessageBox.Show(
                "Cleanup completed successfully.\n\n" +
                "⚠ Please save all your work — the system will reboot shortly.\n\n" +
                "Do you want to reboot now?",
                "Reboot Required",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (rebootResult == DialogResult.Yes)
            {
                Log("User confirmed reboot. Initiating system restart...");
                try
                {
                    // shutdown /r restarts, /t 0 removes the delay, /f closes running applications
                    // without prompting, and /c sets the message shown for the restart.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "shutdown",
                        Arguments = "/r /t 0 /f /c \"IDS Cleanup completed — system will reboot now\"",
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                    // Only launching shutdown can throw into the catch below; a refusal reported
                    // by shutdown itself does not.
                    Process.Start(psi);
                    MessageBox.Show("System will reboot now", "Rebooting", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    Log("Failed to reboot: " + ex.Message);
                    MessageBox.Show("Cleanup completed, but the system failed to reboot automatically.\nPlease restart manually.",
                                    "Reboot Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                Log("User chose not to reboot immediately.");
                MessageBox.Show("Please reboot your system manually later to complete the cleanup.", "Manual Reboot Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Runs the steps in fixed order, stopping processes first so their files are released
        /// before the folder is deleted. After each step it returns on cancel and otherwise moves
        /// the bar through 10, 60, 70, 85 and 90, using Invoke because the bar belongs to the UI
        /// thread.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Log("Starting Cleanup IDS...");
                Log("Shutting down IDS applications...");
                StopProcessesFromInstallPath();

                // Returning normally, not throwing, routes a cancel to the cancelRequested branch
                // of RunWorkerCompleted.
                if (cancelRequested) return;
                progressBar.Invoke((Action)(() => progressBar.Value = 10));

                Log("Deleting IDS Files...");
                DeleteInstallFolder();
                if (cancelRequested) return;
                progressBar.Invoke((Action)(() => progressBar.Value = 60));

                Log("Deleting IDS Shortcuts...");
                DeleteShortcutsReferencingInstallPath();
                if (cancelRequested) return;
                progressBar.Invoke((Action)(() => progressBar.Value = 70));

                Log("Backing up and deleting registry keys referencing the install path...");
                CleanRegistryKeysReferencingInstallPath();
                if (cancelRequested) return;
                progressBar.Invoke((Action)(() => progressBar.Value = 85));

                // Unregister COM DLLs and clean up orphaned registry entries
                UnregisterAndForceCleanIDSAssemblies();
                if (cancelRequested) return;
                progressBar.Invoke((Action)(() => progressBar.Value = 90));

                Log("Completed main cleanup steps, including COM registry cleanup.");
            }
            catch (Exception ex)
            {
                Log("Exception: " + ex.ToString());
                // Rethrown after logging the full stack trace so RunWorkerCompleted receives it in
                // e.Error and shows the error dialog.
                throw;
            }
        }

        /// <summary>
        /// Kills each running process whose main module path contains installPath; inspection or
        /// kill failures are logged per process and the loop continues.
        /// </summary>
        private void StopProcessesFromInstallPath()
        {
            try
            {
                Process[] procs = Process.GetProcesses();
                foreach (Process p in procs)
                using (p)
                {
                    if (cancelRequested) break;
                    string path = null;
                    // MainModule throws for processes this one cannot inspect, such as protected
                    // system processes or, from a 32-bit process, 64-bit ones; those are skipped.
                    try { path = p.MainModule.FileName; }
                    catch { continue; }
                    if (string.IsNullOrEmpty(path)) continue;
                    // Substring match: a process under installPath + "\Runtime" matches, and so
                    // does one under a sibling folder named installPath + " Old".
                    if (path.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        try
                        {
                            Log("Stopping process: " + p.ProcessName + " (" + path + ")");
                            p.Kill();
                            // Kill does not wait for exit; up to 5 s is allowed so the process can
                            // release its files before the folder delete.
                            p.WaitForExit(5000);
                            Log("Stopped " + p.ProcessName);
                        }
                        catch (Exception ex)
                        {
                            Log("Failed to stop " + p.ProcessName + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("StopProcessesFromInstallPath error: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing folder is only logged, so a rerun after a partial cleanup still reaches the
        /// later steps.
        /// </summary>
        private void DeleteInstallFolder()
        {
            try
            {
                if (Directory.Exists(installPath))
                {
                    Log("Deleting folder: " + installPath);
                    TryDeleteDirectoryRecursive(installPath);
                    Log("Deleted folder: " + installPath);
                }
                else
                {
                    Log("Install folder not found: " + installPath);
                }
            }
            catch (Exception ex)
            {
                Log("DeleteInstallFolder error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears attributes on every file first, since Directory.Delete refuses read-only files,
        /// then tries a recursive delete up to five times. Each failed attempt sleeps 700 ms,
        /// giving locked files about 3.5 s in total; errors are logged and never thrown.
        /// </summary>
        private void TryDeleteDirectoryRecursive(string path)
        {
            try
            {
                // If enumeration itself throws, the outer catch logs it and no delete is
                // attempted.
                foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }

                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        Directory.Delete(path, true);
                        if (!Directory.Exists(path)) return;
                    }
                    catch
                    {
                        Thread.Sleep(700);
                    }
                }
                if (Directory.Exists(path))
                {
                    Log("Folder still exists after multiple attempts: " + path);
                }
            }
            catch (Exception ex)
            {
                Log("TryDeleteDirectoryRecursive error: " + ex.Message);
            }
        }

        /// <summary>
        /// Searches .lnk files under the all-users desktop, the current user's desktop and the
        /// all-users Start menu, reads each as text and deletes it when the install path appears in
        /// that text.
        /// </summary>
        private void DeleteShortcutsReferencingInstallPath()
        {
            string[] roots = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
            };

            foreach (var root in roots)
            {
                try
                {
                    if (!Directory.Exists(root)) continue;
                    // An access error while listing one root abandons that root only; the loop
                    // goes on to the next.
                    var files = Directory.GetFiles(root, "*.lnk", SearchOption.AllDirectories);
                    foreach (var f in files)
                    {
                        try
                        {
                            string content = File.ReadAllText(f);
                            if (content.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                Log("Deleting shortcut: " + f);
                                File.Delete(f);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("DeleteShortcutsReferencingInstallPath: " + f + ": " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("DeleteShortcutsReferencingInstallPath: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Scans the direct children of HKLM\SOFTWARE, its Wow6432Node branch and HKCU\SOFTWARE,
        /// backing up and deleting any that mention the install path, then removes HKCR\CLSID
        /// entries whose InprocServer32 default value points into it. The roots are opened writable
        /// because deletions go through them.
        /// </summary>
        private void CleanRegistryKeysReferencingInstallPath()
        {
            var roots = new List<Tuple<RegistryKey, string>>();
            roots.Add(Tuple.Create(Registry.LocalMachine.OpenSubKey(@"SOFTWARE", writable:true), @"HKLM\SOFTWARE"));
            roots.Add(Tuple.Create(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\Wow6432Node", writable:true), @"HKLM\SOFTWARE\Wow6432Node"));
            roots.Add(Tuple.Create(Registry.CurrentUser.OpenSubKey(@"SOFTWARE", writable:true), @"HKCU\SOFTWARE"));

            foreach (var r in roots)
            {
                // OpenSubKey returns null when the key does not exist; such roots are skipped.
                if (r.Item1 == null) continue;
                ScanAndDeleteIfReferencesInstallPath(r.Item1, r.Item2);
                // Disposed only after its scan, because ScanAndDeleteIfReferencesInstallPath
                // deletes children through this handle.
                r.Item1.Dispose();
            }

            try
            {
                using (RegistryKey root = Registry.ClassesRoot)
                {
                    using (RegistryKey clsid = root.OpenSubKey("CLSID"))
                    if (clsid != null)
                    {
                        // Names are copied into an array first, so deleting keys does not disturb
                        // the iteration.
                        string[] subKeys = clsid.GetSubKeyNames();
                        foreach (var sk in subKeys)
                        {
                            if (cancelRequested) break;
                            try
                            {
                                // Opened read-only for inspection; the delete goes through
                                // TryDeleteRegistryTree, which opens CLSID again for writing.
                                using (RegistryKey key = clsid.OpenSubKey(sk))
                                {
                                    if (key == null) continue;
                                    using (RegistryKey inproc = key.OpenSubKey("InprocServer32"))
                                    {
                                        if (inproc == null) continue;
                                        // GetValue(null) reads the default value, which for
                                        // InprocServer32 holds the server DLL path.
                                        string val = inproc.GetValue(null) as string;
                                        if (!string.IsNullOrEmpty(val) && val.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            Log("Deleting HKCR\\CLSID\\" + sk + " - points to:" + val);
                                            // For sk "{A}" this passes "CLSID\{A}", which
                                            // TryDeleteRegistryTree splits into "CLSID" and "{A}".
                                            // Unlike the SOFTWARE scan, no .reg backup is exported
                                            // here.
                                            TryDeleteRegistryTree("CLSID\\" + sk, Registry.ClassesRoot);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("HKCR scan error:" + ex.Message);
            }
        }

        /// <summary>
        /// Tests only the immediate children of rootKey, and a match deletes that child's whole
        /// subtree. A child matches by its name or by any string value, default included,
        /// containing installPath. Per-child errors are swallowed so one unreadable key does not
        /// stop the scan.
        /// </summary>
        private void ScanAndDeleteIfReferencesInstallPath(RegistryKey rootKey, string rootDisplayName)
        {
            try
            {
                string[] subKeys = rootKey.GetSubKeyNames();
                foreach (var sk in subKeys)
                {
                    if (cancelRequested) break;
                    try
                    {
                        using (RegistryKey key = rootKey.OpenSubKey(sk, writable:true))
                        {
                            if (key == null) continue;
                            bool foundReference = false;
                            // A child named after one of the install path's folders, "Ford Motor
                            // Company" or "IDS", matched case-insensitively, is marked for deletion
                            // even when its values do not mention the install path. The name test
                            // alone is enough.
                            if (sk.Equals("Ford Motor Company", StringComparison.OrdinalIgnoreCase) ||
                                sk.Equals("IDS", StringComparison.OrdinalIgnoreCase))
                            {
                                foundReference = true;
                            }

                            string[] valueNames = key.GetValueNames();
                            foreach (var v in valueNames)
                            {
                                try
                                {
                                    // The as string cast yields null for DWORD, binary and
                                    // multi-string data, so only string and expandable-string
                                    // values are tested.
                                    var val = key.GetValue(v) as string;
                                    if (val != null && val.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        foundReference = true;
                                    }
                                }
                                catch { }
                            }

                            try
                            {
                                // GetValueNames already lists a set default value under an empty
                                // name, so this repeats that test for it.
                                string defVal = key.GetValue(null) as string;
                                if (!string.IsNullOrEmpty(defVal) && defVal.IndexOf(installPath, StringComparison.OrdinalIgnoreCase) >= 0)
                                    foundReference = true;
                            }
                            catch { }

                            if (foundReference)
                            {
                                var keyPathDisplay = rootDisplayName + "\\" + sk;
                                Log("Found registry key referencing install path: " + keyPathDisplay);

                                try
                                {
                                    // Exported first, then deleted through the parent while the
                                    // child handle is still open.
                                    BackupRegistryKey(keyPathDisplay, backupsFolder);
                                    // With throwOnMissingSubKey false, a key already gone is not
                                    // an error. The delete runs even when the export failed,
                                    // because BackupRegistryKey logs and swallows its own errors.
                                    rootKey.DeleteSubKeyTree(sk, throwOnMissingSubKey: false);
                                    Log("Deleted registry key: " + keyPathDisplay);
                                }
                                catch (Exception ex2)
                                {
                                    Log("Failed to delete registry key " + keyPathDisplay + ": " + ex2.Message);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log("ScanAndDeleteIfReferencesInstallPath error: " + ex.Message);
            }
        }

        /// <summary>
        /// Exports the key with reg.exe export, /y overwriting an existing file, to a .reg file
        /// named from the display path: "HKLM\SOFTWARE\My App" becomes "HKLM_SOFTWARE_My_App.reg".
        /// reg.exe accepts the HKLM and HKCU prefixes used in these display names. It waits at most
        /// 5 s for the export.
        /// </summary>
        private void BackupRegistryKey(string keyPathDisplay, string backupsFolder)
        {
            try
            {
                Directory.CreateDirectory(backupsFolder);
                string safe = keyPathDisplay.Replace("\\", "_").Replace(":", "").Replace(" ", "_");
                string outFile = Path.Combine(backupsFolder, safe + ".reg");
                var psi = new ProcessStartInfo("reg.exe");
                psi.Arguments = "export \"" + keyPathDisplay.Replace("\"", "\\\"") + "\" \"" + outFile.Replace("\"", "\\\"") + "\" /y";
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                var p = Process.Start(psi);
                p.WaitForExit(5000);
                Log("Exported registry key " + keyPathDisplay + " to " + outFile);
            }
            catch (Exception ex)
            {
                Log("BackupRegistryKey error: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits at the first backslash only: a single name is deleted directly under parentHive;
        /// otherwise the first segment is opened writable and the remainder, which may hold more
        /// backslashes, is deleted beneath it. A missing parent or key is ignored; other errors are
        /// logged.
        /// </summary>
        private void TryDeleteRegistryTree(string subkeyRelativePath, RegistryKey parentHive)
        {
            try
            {
                var parts = subkeyRelativePath.Split(new[] { '\\' }, 2);
                if (parts.Length == 1)
                {
                    parentHive.DeleteSubKeyTree(parts[0], false);
                }
                else
                {
                    using (var k = parentHive.OpenSubKey(parts[0], true))
                    {
                        if (k != null) k.DeleteSubKeyTree(parts[1], false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("TryDeleteRegistryTree error: " + ex.Message);
            }
        }

        /// <summary>
        /// Unregister COM DLLs via RegAsm.exe and forcibly remove registry entries pointing to IDS DLLs.
        /// Also cleans up stale Uninstall registry entries that reference IDS.
        /// Safe: avoids deleting arbitrary Record keys — only deletes entries that explicitly reference target DLLs or look like IDS uninstall entries.
        /// </summary>
        private void UnregisterAndForceCleanIDSAssemblies()
        {
            try
            {
                Log("=== Starting IDS .NET assembly cleanup ===");

                // --- Paths ---
                string regasmPath = @"C:\WINDOWS\Microsoft.NET\Framework\v4.0.30319\RegAsm.exe";
                // Only DLLs in the Runtime subfolder are unregistered; a missing file is logged
                // and skipped, as is the whole phase when RegAsm is absent.
                string runtimeFolder = Path.Combine(installPath, "Runtime");
                string[] targetDlls = new[]
                {
                    "GivisConnect.dll",
                    "OwsWebServiceSupport.dll",
                    "FordWebServices.dll",
                    "DSFMConnectivity.dll",
                    "SubscriptionWebServices.dll"
                };

                // 1️⃣ RegAsm unregister phase
                if (File.Exists(regasmPath))
                {
                    foreach (string dll in targetDlls)
                    {
                        string dllPath = Path.Combine(runtimeFolder, dll);
                        if (File.Exists(dllPath))
                        {
                            try
                            {
                                Log($"→ Unregistering {dll} via RegAsm...");
                                // RegAsm /unregister removes the assembly's COM registration and
                                // /silent suppresses its success messages; output is captured so a
                                // non-zero exit can be logged with it.
                                var p = Process.Start(new ProcessStartInfo
                                {
                                    FileName = regasmPath,
                                    Arguments = $"\"{dllPath}\" /unregister /silent",
                                    CreateNoWindow = true,
                                    UseShellExecute = false,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true
                                });
                                try
                                {
                                    // Waits up to 10 s before reading the output and exit code.
                                    p.WaitForExit(10000);
                                    string procStdOut = p.StandardOutput.ReadToEnd();
                                    string procStdErr = p.StandardError.ReadToEnd();
                                    if (p.ExitCode == 0)
                                        Log($"✅ Successfully unregistered: {dll}");
                                    else
                                        Log($"⚠️ RegAsm reported non-zero exit for {dll} (ExitCode={p.ExitCode}). Output: {procStdOut} Error: {procStdErr}");
                                }
                                finally { p?.Dispose(); }
                            }
                            catch (Exception ex)
                            {
                                Log($"⚠️ Exception unregistering {dll}: {ex.Message}");
                            }
                        }
                        else
                        {
                            Log($"⚠️ DLL not found (skipping unregister): {dllPath}");
                        }
                    }
                }
                else
                {
                    Log($"⚠️ RegAsm.exe not found at: {regasmPath}");
                }

                // Helper: search a registry key recursively (depth-limited) for any of the target dlls
                Func<RegistryKey, int, bool> containsTargetDll = null;
                // Assigned after declaration so the lambda can call itself. Returns true on the
                // first value, in the key or in subkeys down to depthRemaining levels below, whose
                // text contains a target DLL name case-insensitively; with 4, the key and four
                // nested levels are searched and a call at -1 returns false. A read error ends
                // that key's search with false.
                containsTargetDll = (key, depthRemaining) =>
                {
                    if (key == null || depthRemaining < 0) return false;
                    try
                    {
                        // Check values (default + all values)
                        foreach (var vn in key.GetValueNames())
                        {
                            object valObj = key.GetValue(vn);
                            if (valObj == null) continue;
                            string val = valObj.ToString();
                            // A value "D:\x\Runtime\<name>.dll" matches by file name alone,
                            // wherever the file sits.
                            if (targetDlls.Any(dll => val.IndexOf(dll, StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                Log($"Match in {key.Name} value '{vn}' -> {val}");
                                return true;
                            }
                        }

                        // Check subkeys recursively
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            // Each subkey is opened read-only and disposed as soon as its
                            // recursive check returns.
                            using (var subKey = key.OpenSubKey(subName))
                            {
                                if (containsTargetDll(subKey, depthRemaining - 1))
                                    return true;
                            }
                        }
                    }
                    catch { }
                    return false;
                };

                // 2️⃣ Registry cleanup for orphaned CLSIDs (CLSID, WOW6432Node, Record entries) and uninstall entries
                var rootPaths = new[]
                {
                    @"SOFTWARE\Classes\CLSID",
                    @"SOFTWARE\WOW6432Node\Classes\CLSID",
                    @"SOFTWARE\Classes\Record"
                };

                // Opened through the 32-bit view, so on 64-bit Windows these SOFTWARE paths
                // resolve in the redirected 32-bit branch.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    foreach (var basePath in rootPaths)
                    {
                        try
                        {
                            using (var root = baseKey.OpenSubKey(basePath, true))
                            {
                                if (root == null) continue;

                                // A whole subkey is deleted when anything inside it names a target
                                // DLL; its read-only handle is closed before DeleteSubKeyTree runs
                                // through the writable root.
                                foreach (string subKeyName in root.GetSubKeyNames())
                                {
                                    bool match = false;
                                    try
                                    {
                                        using (var subKey = root.OpenSubKey(subKeyName, writable: false))
                                        {
                                            // Deep search for references to our DLLs inside this key
                                            if (containsTargetDll(subKey, 4))
                                                match = true;
                                        }

                                        if (match)
                                        {
                                            try
                                            {
                                                root.DeleteSubKeyTree(subKeyName, false);
                                                Log($"🧹 Deleted registry key: {basePath}\\{subKeyName}");
                                            }
                                            catch (Exception ex)
                                            {
                                                Log($"⚠️ Failed to delete key {basePath}\\{subKeyName}: {ex.Message}");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log($"⚠️ Error scanning key {basePath}\\{subKeyName}: {ex.Message}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"⚠️ Error opening registry path {basePath}: {ex.Message}");
                        }
                    }

                    // --- Clean uninstall entries for IDS (safe: match DisplayName naming "IDS" as a word)
                    var uninstallRoots = new[]
                    {
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                    };

                    foreach (var uroot in uninstallRoots)
                    {
                        try
                        {
                            using (var uroot32 = baseKey.OpenSubKey(uroot, true))
                            {
                                if (uroot32 == null) continue;
                                // Names are copied before the loop, so deletions do not disturb
                                // it.
                                foreach (string usub in uroot32.GetSubKeyNames())
                                {
                                    try
                                    {
                                        using (var usubkey = uroot32.OpenSubKey(usub, writable: false))
                                        {
                                            if (usubkey == null) continue;
                                            // Entries without a string DisplayName are never
                                            // removed.
                                            string displayName = usubkey.GetValue("DisplayName") as string;
                                            string publisher = usubkey.GetValue("Publisher") as string;
                                            // SAFETY: only act if DisplayName names "IDS" as a word (and Publisher contains Ford Motor Company or is missing)
                                            if (!string.IsNullOrEmpty(displayName) && Regex.IsMatch(displayName, @"\bIDS\b", RegexOptions.IgnoreCase))
                                            {
                                                // An entry whose Publisher is set but lacks the
                                                // company name is kept even when its display name
                                                // matches.
                                                if (string.IsNullOrEmpty(publisher) || publisher.IndexOf("Ford Motor Company", StringComparison.OrdinalIgnoreCase) >= 0)
                                                {
                                                    try
                                                    {
                                                        uroot32.DeleteSubKeyTree(usub, false);
                                                        Log($"🗑️ Removed uninstall entry: {displayName} (key {uroot}\\{usub})");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Log($"⚠️ Failed to remove uninstall key {uroot}\\{usub}: {ex.Message}");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log($"⚠️ Error reading uninstall subkey {uroot}\\{usub}: {ex.Message}");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"⚠️ Error opening uninstall root {uroot}: {ex.Message}");
                        }
                    }
                }

                // Logged even when individual items failed, because those failures are caught and
                // logged per item.
                Log("✔ IDS COM assembly and uninstall registry cleanup completed.");
            }
            catch (Exception ex)
            {
                Log($"❌ UnregisterAndForceCleanIDSAssemblies exception: {ex.Message}");
            }
        }
    }
}
