/*
 * Runs MainForm's cleanup on sample data and checks what it leaves behind, calling its private
 * worker and step methods through reflection and reading its private progress bar and cancel flag.
 * Each test builds fake install files, desktop shortcuts and registry keys, runs the worker or a
 * single step, then asserts which items are gone and which bystanders remain. The constructor
 * moves the current directory and desktop into a fresh temporary folder. Dispose restores the
 * directory and removes the folder, the machine registry store, the current-user test keys, the
 * log and the backups, so no test sees another's leftovers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CleanupIDS.Tests
{
    /// <summary>
    /// Drives MainForm's private steps as its worker does, each test in its own working folder and
    /// desktop. Mono reads MONO_REGISTRY_PATH once, so the machine store is set before the first
    /// registry call and emptied after each test.
    /// </summary>
    [Collection("Working folder")]
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// On Unix a backslash is not a separator, so this is one relative name; once the
        /// constructor sets the current directory, the bare InstallPath and Path.Combine(folder,
        /// InstallPath) reach the same folder.
        /// </summary>
        const string InstallPath = @"C:\Program Files (x86)\Ford Motor Company\IDS";
        /// <summary>
        /// A new GUID per test run keeps the machine store apart from any other run's.
        /// </summary>
        static readonly string RegistryStore = Path.Combine(Path.GetTempPath(), "CleanupIDS.Tests.registry." + Guid.NewGuid());
        /// <summary>
        /// The log and backup folder sit beside the test assembly and are shared by every test, so
        /// both are cleared in the constructor or Dispose.
        /// </summary>
        static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CleanupIDS.log");
        static readonly string BackupsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegistryBackups");

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and form.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "CleanupIDS.Tests." + Guid.NewGuid());
        readonly string previousFolder = Environment.CurrentDirectory;
        readonly MainForm form = new MainForm();
        /// <summary>
        /// Stays null unless a test starts the process.
        /// </summary>
        Process sleeper;

        static CleanupTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryStore);
        }

        public CleanupTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Desktop"));
            Environment.CurrentDirectory = folder;
            // Points the desktop location into the test folder, where the shortcut assertions
            // look.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(folder, "Desktop"));
            // Removes any earlier log so assertions see only this test's run.
            File.Delete(LogPath);
            // Reading Handle creates the form's window handle before any step runs.
            var handle = form.Handle;
        }

        public void Dispose()
        {
            form.Dispose();
            // Kills a still-running copy of the program before its folder is deleted.
            if (sleeper != null && !sleeper.HasExited) sleeper.Kill();
            // The directory is restored before the folder is deleted so the process is not left in
            // a removed directory.
            Environment.CurrentDirectory = previousFolder;
            Directory.Delete(folder, true);
            if (Directory.Exists(RegistryStore)) Directory.Delete(RegistryStore, true);
            // The false argument makes a missing key no error; these current-user keys are removed
            // one by one.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Test Default Value", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Test Bystander", false);
            File.Delete(LogPath);
            if (Directory.Exists(BackupsFolder)) Directory.Delete(BackupsFolder, true);
        }

        void Call(string method, params object[] args)
        {
            // A missing method makes GetMethod return null and Invoke throw, and any error inside
            // the method arrives wrapped in TargetInvocationException.
            typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }

        /// <summary>
        /// Runs the worker on the test thread with a null sender and no argument, so the test
        /// returns only after the run ends.
        /// </summary>
        void RunWorker() => Call("Worker_DoWork", null, new DoWorkEventArgs(null));

        int Progress => ((ProgressBar)typeof(MainForm).GetField("progressBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Value;

        static void SetValue(RegistryKey root, string path, string name, string value)
        {
            // CreateSubKey opens or creates the key, and an empty name writes its default value.
            using (var key = root.CreateSubKey(path)) key.SetValue(name, value);
        }

        static bool Exists(RegistryKey root, string path)
        {
            // OpenSubKey returns null for a missing key, which gives false.
            using (var key = root.OpenSubKey(path)) return key != null;
        }

        [Fact]
        public void CleanupRun_RemovesWhatNamesTheInstallFolder_AndKeepsBystanders()
        {
            string runtime = Path.Combine(folder, InstallPath, "Runtime");
            Directory.CreateDirectory(runtime);
            // The copy gives a running process whose file lies inside the install folder.
            File.Copy("/bin/sleep", Path.Combine(runtime, "sleep"));
            // Mono's Process.Start finds no program whose path holds backslashes, so sh starts the
            // copy, given its path as $0.
            sleeper = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec \\\"$0\\\" 600\" \"" + Path.Combine(runtime, "sleep") + "\"") { UseShellExecute = false });
            // Waits up to 5000 ms for exec to replace sh, so the pid shows the copy; a timeout
            // returns false and does not fail the test.
            SpinWait.SpinUntil(() => Process.GetProcessById(sleeper.Id).MainModule.FileName.EndsWith("sleep"), 5000);
            string readOnly = Path.Combine(folder, InstallPath, "ReadOnly.txt");
            File.WriteAllText(readOnly, "x");
            // A read-only file checks that the folder is still removed.
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            // Each fake shortcut holds its target path as text after a short prefix, one inside
            // the install folder and one outside.
            File.WriteAllText(Path.Combine(folder, "Desktop", "IDS.lnk"), "L\0\0\0" + InstallPath + @"\IDS.exe");
            File.WriteAllText(Path.Combine(folder, "Desktop", "Other.lnk"), "L\0\0\0" + @"C:\Other\Other.exe");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Ford Motor Company\IDS", "Version", "1");
            // The key name contains the letters "ids" inside a word, and the test expects it to
            // survive.
            SetValue(Registry.LocalMachine, @"SOFTWARE\Kids Games", "Level", "3");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Vendor", "InstallDir", InstallPath + @"\Runtime");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Bystander", "InstallDir", @"C:\Other");
            // The empty name puts the install path in the default value.
            SetValue(Registry.CurrentUser, @"SOFTWARE\Test Default Value", "", InstallPath);
            SetValue(Registry.CurrentUser, @"SOFTWARE\Test Bystander", "", @"C:\Other");
            // {A} and {B} name assembly files that the test expects to match, and {C} names a file
            // that must not.
            SetValue(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{A}\InprocServer32", "CodeBase", @"file:///C:/x/GivisConnect.dll");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Classes\Record\{B}\1.0", "Assembly", "FordWebServices.dll");
            SetValue(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{C}\InprocServer32", "CodeBase", @"file:///C:/x/Other.dll");
            string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
            SetValue(Registry.LocalMachine, uninstall + "Ford", "DisplayName", "IDS");
            SetValue(Registry.LocalMachine, uninstall + "Ford", "Publisher", "Ford Motor Company");
            // No publisher, but the display name matches, so the test expects removal.
            SetValue(Registry.LocalMachine, uninstall + "NoPublisher", "DisplayName", "IDS Runtime");
            // The display name matches but another publisher is set, and the test expects the key
            // to stay.
            SetValue(Registry.LocalMachine, uninstall + "Other", "DisplayName", "IDS Viewer");
            SetValue(Registry.LocalMachine, uninstall + "Other", "Publisher", "Another Company");
            SetValue(Registry.LocalMachine, uninstall + "Solids", "DisplayName", "Solids Modeler");

            RunWorker();

            Assert.True(sleeper.HasExited);
            Assert.False(Directory.Exists(InstallPath));
            Assert.Equal(new[] { "Other.lnk" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(folder, "Desktop")), Path.GetFileName));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Ford Motor Company"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Kids Games"));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Vendor"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Bystander"));
            Assert.False(Exists(Registry.CurrentUser, @"SOFTWARE\Test Default Value"));
            Assert.True(Exists(Registry.CurrentUser, @"SOFTWARE\Test Bystander"));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{A}"));
            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\Record\{B}"));
            Assert.True(Exists(Registry.LocalMachine, @"SOFTWARE\Classes\CLSID\{C}"));
            Assert.False(Exists(Registry.LocalMachine, uninstall + "Ford"));
            Assert.False(Exists(Registry.LocalMachine, uninstall + "NoPublisher"));
            Assert.True(Exists(Registry.LocalMachine, uninstall + "Other"));
            Assert.True(Exists(Registry.LocalMachine, uninstall + "Solids"));
            // A full run ends with the bar at 90, as it also does when the install folder is
            // missing.
            Assert.Equal(90, Progress);
            string log = File.ReadAllText(LogPath);
            foreach (var step in new[] { "Shutting down IDS applications...", "Deleting IDS Files...", "Deleting IDS Shortcuts...",
                "Backing up and deleting registry keys", "=== Starting IDS .NET assembly cleanup ===", "Completed main cleanup steps" })
                Assert.Contains(step, log);
        }

        [Fact]
        public void RegistryStep_DeletesTheClsidThatPointsIntoTheInstallFolder()
        {
            // One default value points into the install folder; the other points elsewhere and
            // must survive.
            SetValue(Registry.ClassesRoot, @"CLSID\{11111111-0000-0000-0000-000000000001}\InprocServer32", "", InstallPath + @"\Runtime\Foo.dll");
            SetValue(Registry.ClassesRoot, @"CLSID\{11111111-0000-0000-0000-000000000002}\InprocServer32", "", @"C:\Other\Bar.dll");

            Call("CleanRegistryKeysReferencingInstallPath");

            Assert.False(Exists(Registry.ClassesRoot, @"CLSID\{11111111-0000-0000-0000-000000000001}"));
            Assert.True(Exists(Registry.ClassesRoot, @"CLSID\{11111111-0000-0000-0000-000000000002}"));
        }

        [Fact]
        public void RegistryStep_ExportsAKeyBeforeDeletingIt()
        {
            SetValue(Registry.LocalMachine, @"SOFTWARE\Vendor", "InstallDir", InstallPath);

            Call("CleanRegistryKeysReferencingInstallPath");

            Assert.False(Exists(Registry.LocalMachine, @"SOFTWARE\Vendor"));
            // Assert.Single fails if the step wrote no .reg file or more than one.
            string backup = File.ReadAllText(Assert.Single(Directory.GetFiles(BackupsFolder, "*.reg")));
            // The export doubles each backslash, as in "C:\\Program Files (x86)\\...".
            Assert.Contains("\"InstallDir\"=\"" + InstallPath.Replace(@"\", @"\\") + "\"", backup);
        }

        [Fact]
        public void Cancel_StopsTheRunAfterTheFirstStep()
        {
            Directory.CreateDirectory(InstallPath);
            // Cancelling before the run starts is expected to stop it before files are deleted and
            // leave the progress at 0.
            typeof(MainForm).GetField("cancelRequested", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true);

            RunWorker();

            Assert.True(Directory.Exists(InstallPath));
            Assert.Equal(0, Progress);
            Assert.DoesNotContain("Deleting IDS Files...", File.ReadAllText(LogPath));
        }

        [Fact]
        public void MissingInstallFolder_IsLogged_AndTheRunGoesOn()
        {
            // No install folder is created, so the file step meets a missing folder and the run is
            // expected to log it and go on.
            RunWorker();

            string log = File.ReadAllText(LogPath);
            Assert.Contains("Install folder not found: " + InstallPath, log);
            Assert.Contains("Completed main cleanup steps", log);
            Assert.Equal(90, Progress);
        }
    }
}
