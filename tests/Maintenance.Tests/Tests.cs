/*
 * Drives the installer and uninstaller assemblies in-process through their extern aliases, and
 * their built executables as child processes, then checks install, uninstall and path rules
 * against the real registry and data folder. Main finds the non-public static methods whose names
 * start with "Test_" by reflection and calls Reset before each one, so registry keys and data left
 * by one test cannot leak into the next. A test counts as failed only when its invocation throws.
 * A Windows Forms timer answers message boxes from the shared Answers queue and records their text
 * in Shown, which Check adds to its failure message.
 */
extern alias installer;
extern alias uninstaller;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using InstallerProgram = installer::Program;
using InstallationPlan = installer::InstallationPlan;
using InstallerForm = installer::InstallerForm;
using UninstallProgram = uninstaller::UninstallProgram;
using UninstallForm = uninstaller::UninstallForm;
using UninstallOptions = uninstaller::VelriLia.Maintenance.WindowsOptions;

// Runs each test on one STA thread (as the Windows Forms programs do) and ends with "N passed, N failed".
// HOME must point at a scratch folder: the data folder and Mono's registry live under it.
internal static class Tests {
    /// <summary>
    /// The per-user uninstall registration; Reset deletes it so that nothing counts as installed
    /// until a test runs the embedded setup.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLia";
    /// <summary>
    /// Answers are used in queue order. A test queues them before the step that raises the box, and
    /// Reset drops any that were not used.
    /// </summary>
    static readonly Queue<DialogResult> Answers = new Queue<DialogResult>();
    /// <summary>
    /// Text of every message box shown during the current test, in the order shown.
    /// </summary>
    static readonly List<string> Shown = new List<string>();

    [STAThread]
    static int Main() {
        int passed = 0, failed = 0;
        // The timer ticks only while a message loop pumps, that is inside Application.Run or a
        // modal MessageBox. Every 50 ms it answers any visible box, so no test blocks on a modal
        // dialog.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate { AnswerMessageBoxes(); };
        timer.Start();
        // The filter leaves out helpers such as Check and Run. Reflection gives no fixed method
        // order, so the tests must not rely on each other; Reset gives each one a fresh start.
        foreach (var test in typeof(Tests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Where(m => m.Name.StartsWith("Test_"))) {
            Reset();
            // Invoke wraps an exception thrown by the test in TargetInvocationException, so the
            // report shows the inner exception. Any other exception type would escape Main.
            try { test.Invoke(null, null); passed++; Console.WriteLine("ok   " + test.Name); }
            catch (TargetInvocationException e) { failed++; Console.WriteLine("FAIL " + test.Name + ": " + e.InnerException); }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // Exit code 1 when at least one test failed, 0 otherwise.
        return failed == 0 ? 0 : 1;
    }

    // Each MessageBox is recorded and answered with the next queued answer (OK when none is queued).
    static void AnswerMessageBoxes() {
        // The forms are copied to an array first because setting DialogResult closes the box,
        // which changes Application.OpenForms while it is being read.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) {
            // Finds the message-box form by its type name. Hidden forms are skipped, so a box
            // already answered is not recorded a second time.
            if (form.GetType().Name != "MessageBoxForm" || !form.Visible) continue;
            Shown.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
            // With nothing queued the box gets OK.
            form.DialogResult = Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
        }
    }

    static void Reset() {
        Answers.Clear(); Shown.Clear();
        // Passing false makes DeleteSubKeyTree do nothing when the key is absent, so Reset also
        // works on a fresh HOME.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallOptions.SettingsKey, false);
        if (Directory.Exists(UninstallOptions.DataRoot)) Directory.Delete(UninstallOptions.DataRoot, true);
    }

    /// <summary>
    /// On failure the message lists every shown box, e.g. "expected: data kept (shown: first |
    /// second)".
    /// </summary>
    static void Check(bool condition, string what) { if (!condition) throw new Exception("expected: " + what + (Shown.Count > 0 ? " (shown: " + string.Join(" | ", Shown) + ")" : "")); }

    /// <summary>
    /// Passes only when the action throws a message that contains the text. The throw after the try
    /// sits outside the catch, so a silent action fails the test.
    /// </summary>
    static void Throws(Action action, string text) {
        try { action(); } catch (Exception e) { Check(e.Message.Contains(text), "«" + text + "», got «" + e.Message + "»"); return; }
        throw new Exception("expected a refusal «" + text + "»");
    }

    /// <summary>
    /// Reads a private instance field (a control or a flag) by reflection. This ties the tests to
    /// the forms' field names.
    /// </summary>
    static object Field(object owner, string name) { return owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }

    static void RunMain(Type program, params object[] arguments) {
        // The argument array is passed as one object so that Main receives a string[]. Callers
        // cast it to object, or params would spread the strings into separate arguments.
        program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, arguments);
    }

    static int Run(string exe, string arguments) {
        // Starts the file directly instead of through the shell, and waits with no timeout.
        using (var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false })) { process.WaitForExit(); return process.ExitCode; }
    }

    // Extracts the installer's embedded setup and runs it with the installer's arguments.
    static string InstallWithEmbeddedSetup() {
        // The GUID in "N" form (32 hex digits) gives each call its own folder.
        string temporary = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporary);
        string setup = Path.Combine(temporary, "VelriLia-inner-Setup.exe"), target = Path.Combine(temporary, "VelriLia");
        // Writes the setup bundled as the "VelopackSetup" resource of the installer assembly to a
        // file, so that it can be executed.
        using (var source = typeof(InstallationPlan).Assembly.GetManifestResourceStream("VelopackSetup"))
        using (var output = File.Create(setup)) source.CopyTo(output);
        // A silent setup into the temporary target; a non-zero exit fails the test at this point.
        Check(Run(setup, "--silent --installto \"" + target + "\"") == 0, "setup exits 0");
        return target;
    }

    // Builds the uninstall dialog for the registered folder, ticks erase as asked, presses "Удалить"
    // and runs the form until it closes or the step has finished.
    static void RunUninstallForm(bool erase) {
        // The form is built for the folder that setup registered.
        var form = new UninstallForm(UninstallOptions.InstallationDirectory());
        ((CheckBox)Field(form, "erase")).Checked = erase;
        var click = new System.Windows.Forms.Timer { Interval = 100 };
        // Clicks once, 100 ms after the loop starts. The timer stops itself first so that it never
        // clicks twice.
        click.Tick += delegate { click.Stop(); ((Button)Field(form, "remove")).PerformClick(); };
        var stop = new System.Windows.Forms.Timer { Interval = 200 };
        // Closes the form only after a box has appeared, no step is busy, the form still exists
        // and the remove button is enabled again. This covers both a declined warning and a
        // finished step.
        stop.Tick += delegate { if (Shown.Count > 0 && !(bool)Field(form, "busy") && !form.IsDisposed && ((Button)Field(form, "remove")).Enabled) form.Close(); };
        click.Start(); stop.Start();
        // Blocks until the form closes; both timers fire inside this loop.
        Application.Run(form);
        // Disposing the timers keeps them from ticking inside later tests' message loops.
        click.Dispose(); stop.Dispose();
    }

    static void Test_X1_UninstallKeepsLocalData() {
        string root = InstallWithEmbeddedSetup();
        // Registers autostart for the installed folder, so the test can check that uninstalling
        // removes the Run value.
        UninstallOptions.SetAutoStart(true, root);
        Directory.CreateDirectory(UninstallOptions.DataRoot);
        // A marker database that must survive an uninstall without erase.
        File.WriteAllText(Path.Combine(UninstallOptions.DataRoot, "velrilia.db3"), "mail");
        // Started plainly, the uninstaller copies itself to a fresh temporary folder and restarts
        // from there with --confirm.
        var before = Directory.GetDirectories(Path.GetTempPath(), "VelriLia-remove-*");
        // Under mono with no arguments, the uninstaller must exit 0 once it has started its
        // temporary copy.
        Check(Run("mono", "\"" + typeof(UninstallForm).Assembly.Location + "\"") == 0, "the first start exits at once");
        // Single over the set difference asserts that exactly one new folder appeared.
        string copy = Directory.GetDirectories(Path.GetTempPath(), "VelriLia-remove-*").Except(before).Single();
        Check(File.Exists(Path.Combine(copy, "Uninstall.exe")), "the copy in " + copy);
        // Gives the restarted copy time to start, then stops it so that only the in-process form
        // below does the removal.
        Thread.Sleep(500);
        // Finds the copy by reading each process's /proc command line. Errors from processes that
        // have exited or cannot be read are ignored.
        foreach (var process in Process.GetProcesses()) {
            try { if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(copy)) process.Kill(); } catch (Exception) { }
        }

        RunUninstallForm(false);
        // SequenceEqual requires that only the kept-data message was shown.
        Check(Shown.SequenceEqual(new[] { "Приложение удалено. Локальные данные сохранены." }), "the kept-data message");
        // InstallationDirectory returns null once the Uninstall key is gone.
        Check(!Directory.Exists(root) && UninstallOptions.InstallationDirectory() == null, "folder and Uninstall key gone");
        Check(!UninstallOptions.AutoStart, "Run value gone");
        Check(File.Exists(Path.Combine(UninstallOptions.DataRoot, "velrilia.db3")), "data kept");
    }

    static void Test_X2_UninstallErasesLocalData() {
        string root = InstallWithEmbeddedSetup();
        Directory.CreateDirectory(Path.Combine(UninstallOptions.DataRoot, "mail"));
        File.WriteAllText(Path.Combine(UninstallOptions.DataRoot, "mail", "1.eml"), "x");
        // Stores a setting so that the settings key exists, which the final check expects erase to
        // remove.
        UninstallOptions.MemoryLimitMb = 512;
        // "No" to the warning changes nothing.
        Answers.Enqueue(DialogResult.No);
        RunUninstallForm(true);
        Check(Directory.Exists(root) && Directory.Exists(UninstallOptions.DataRoot), "nothing removed after No");
        // Clearing is needed: otherwise the stop timer would see the earlier box and close the
        // second form before the step ran, and Last would still see the first run's text.
        Shown.Clear();
        Answers.Enqueue(DialogResult.Yes);
        RunUninstallForm(true);
        // Last rather than Single, because the warning box answered with Yes is also recorded.
        Check(Shown.Last() == "Приложение и локальные данные удалены.", "the erased message");
        Check(!Directory.Exists(root) && !Directory.Exists(UninstallOptions.DataRoot), "folder and data gone");
        // OpenSubKey returns null when the key does not exist.
        Check(Registry.CurrentUser.OpenSubKey(UninstallOptions.SettingsKey) == null, "settings key gone");
    }

    static void Test_X_UninstallRefusals() {
        // After Reset nothing is registered, so even a confirmed start reports that no installed
        // copy was found.
        RunMain(typeof(UninstallProgram), (object)new[] { "--confirm" });
        Check(Shown.Last() == "Установленная копия VelriLia не найдена.", "nothing installed");
        string root = InstallWithEmbeddedSetup();
        // An unknown argument is refused before any removal.
        RunMain(typeof(UninstallProgram), (object)new[] { "--silent" });
        Check(Shown.Last() == "Неверные параметры удаления.", "wrong arguments");
        // Another VelriLia process keeps the data even though the app itself is removed.
        Directory.CreateDirectory(UninstallOptions.DataRoot);
        // A copy of /bin/sleep named VelriLia in a fresh folder runs for 30 seconds, so it counts
        // as another running copy while the uninstall runs.
        string fake = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "proc-" + Guid.NewGuid().ToString("N"))).FullName, "VelriLia");
        Run("cp", "/bin/sleep \"" + fake + "\"");
        using (var running = Process.Start(new ProcessStartInfo(fake, "30") { UseShellExecute = false })) {
            try {
                Answers.Enqueue(DialogResult.Yes);
                RunUninstallForm(true);
            } finally { running.Kill(); }
        }
        Check(Shown.Last() == "Приложение удалено, но другая копия VelriLia ещё работает. Локальные данные сохранены.", "the running-copy refusal");
        // The app folder is removed while the data folder stays.
        Check(!Directory.Exists(root) && Directory.Exists(UninstallOptions.DataRoot), "app gone, data kept");
    }

    static void Test_I1_NewInstallOpensAndRefusesNonWindowsPath() {
        // After Reset InstalledDirectory finds no install, so the form opens in new-install mode.
        var form = new InstallerForm(InstallerProgram.InstalledDirectory());
        var destination = (TextBox)Field(form, "destination");
        Check(((Button)Field(form, "install")).Text == "Установить", "the install action");
        // The default is a VelriLia folder under LocalApplicationData, and it stays editable.
        Check(destination.Text == Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelriLia") && !destination.ReadOnly, "the default folder");
        var click = new System.Windows.Forms.Timer { Interval = 100 };
        click.Tick += delegate { click.Stop(); ((Button)Field(form, "install")).PerformClick(); };
        var stop = new System.Windows.Forms.Timer { Interval = 200 };
        // Any shown box ends the run; here that box is the path refusal.
        stop.Tick += delegate { if (Shown.Count > 0) form.Close(); };
        click.Start(); stop.Start();
        Application.Run(form);
        click.Dispose(); stop.Dispose();
        // Only drive-letter paths pass ValidatePath: on this host every install ends in this refusal.
        Check(Shown.Single() == "Укажите полный путь на локальном диске, например D:\\Apps\\VelriLia.", "the path refusal");
        // The embedded setup lays out and registers an install with this release's manifest.
        string root = InstallWithEmbeddedSetup();
        // The install's registered location is read back as the folder that setup used.
        Check(InstallerProgram.InstalledDirectory() == root, "registered InstallLocation");
        var manifest = new System.Xml.XmlDocument();
        // The sq.version manifest under "current" carries the package id and version.
        manifest.Load(Path.Combine(root, "current", "sq.version"));
        Check(manifest.SelectSingleNode("/package/metadata/id").InnerText == "VelriLia", "the package id");
        // Both sides go through DisplayVersion, so a hotfix version would be mapped the same way
        // on each side.
        Check(InstallationPlan.DisplayVersion(manifest.SelectSingleNode("/package/metadata/version").InnerText).Equals(InstallationPlan.DisplayVersion(InstallationPlan.ReleaseVersion)), "the release version");
        Check(File.Exists(Path.Combine(root, "Update.exe")) && File.Exists(Path.Combine(root, "VelriLia.exe")), "Update.exe and VelriLia.exe");
    }

    static void Test_I2_UpdateReinstallAndDowngradeRules() {
        // ActionText compares an installed display version with the release: none gives install,
        // older gives update, equal gives reinstall.
        Check(InstallationPlan.ActionText(null) == "Установить", "install");
        Check(InstallationPlan.ActionText(InstallationPlan.DisplayVersion("0.2.1")) == "Обновить", "update");
        Check(InstallationPlan.ActionText(InstallationPlan.DisplayVersion("0.2.2")) == "Переустановить", "reinstall");
        // A hotfix of 0.2.2 is shown as 0.2.1.N, so the 0.2.2 release updates it.
        Check(InstallationPlan.DisplayVersion("0.2.2-hotfix.3").Equals(new Version(0, 2, 1, 3)), "hotfix display version");
        Check(InstallationPlan.ActionText(InstallationPlan.DisplayVersion("0.2.2-hotfix.3")) == "Обновить", "hotfix update");
        Throws(() => InstallationPlan.ActionText(InstallationPlan.DisplayVersion("0.2.3-hotfix.1")), "Уже установлена более новая версия 0.2.2.1. Понижение версии отключено.");
        // 0.2.0-hotfix.1 would need a patch number below zero and is refused as an invalid hotfix.
        Throws(() => InstallationPlan.DisplayVersion("0.2.0-hotfix.1"), "Некорректная версия исправления.");
        // A pre-release tag other than hotfix is an unknown format.
        Throws(() => InstallationPlan.DisplayVersion("0.3.0-beta"), "Неизвестный формат версии");
        // A registered install is read through the same path rules, so here the form refuses to open.
        InstallWithEmbeddedSetup();
        // The installer's Main takes no arguments here, so nothing is passed.
        RunMain(typeof(InstallerProgram));
        // Single also checks that exactly one box appeared.
        Check(Shown.Single().StartsWith("Укажите полный путь на локальном диске"), "the registered path refusal");
    }

    static void Test_InstallerPathRules() {
        // Empty, relative, network-share, forward-slash and wildcard paths all get the same
        // refusal.
        foreach (string bad in new[] { "", "Apps\\VelriLia", "\\\\server\\share\\VelriLia", "D:/Apps", "D:\\Apps\\Velri*Lia" })
            Throws(() => InstallerProgram.ValidatePath(bad), "Укажите полный путь на локальном диске");
        // A bare drive root is refused with its own message.
        Throws(() => InstallerProgram.ValidatePath("D:\\"), "не корень диска");
        // A folder name ending in a dot is refused, and the next line refuses one ending in a
        // space.
        Throws(() => InstallerProgram.ValidatePath("D:\\Apps.\\VelriLia"), "Имена папок не должны заканчиваться точкой или пробелом.");
        Throws(() => InstallerProgram.ValidatePath("D:\\Apps \\VelriLia"), "Имена папок не должны заканчиваться точкой или пробелом.");
        // ValidateDestination also refuses a relative path.
        Throws(() => InstallerProgram.ValidateDestination("relative"), "Укажите полный путь на локальном диске");
    }
}
