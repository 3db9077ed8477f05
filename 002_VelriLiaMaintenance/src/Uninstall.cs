/*
 * Uninstalls a per-user application in two stages. Main finds the installation through the
 * uninstall registry entry. Started with no arguments, it copies its own executable to a new
 * temporary directory and launches that copy with --confirm, so the removal runs from outside the
 * launch location. The copy shows UninstallForm, whose RemoveAsync runs Update.exe on a worker
 * thread, confirms that the registry entry is gone, clears the Run autostart value and can erase
 * local data. WindowsOptions holds the registry and file helpers, and erasure first rejects any
 * reparse point in or above the data root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using VelriLia.Maintenance;

internal static class UninstallProgram
{
    [STAThread]
    static void Main(String[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // Null means no uninstall entry in either registry view points at a folder that
            // contains Update.exe; otherwise this is a full path with no trailing backslash.
            var root = WindowsOptions.InstallationDirectory();
            if (root == null) throw new IOException("Установленная копия VelriLia не найдена.");
            if (args.Length == 0)
            {
                // The "N" format gives 32 hex digits without dashes, so each run gets its own
                // directory name.
                var temporaryDirectory = Path.Combine(Path.GetTempPath(), "VelriLia-remove-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temporaryDirectory);
                var program = Path.Combine(temporaryDirectory, "Uninstall.exe");
                File.Copy(Application.ExecutablePath, program);
                // The first instance returns without waiting for the copy it started.
                Process.Start(new ProcessStartInfo(program, "--confirm") { UseShellExecute = false });
                return;
            }
            // Any other argument count or value is rejected, so the form opens only for exactly
            // one "--confirm".
            if (args.Length != 1 || args[0] != "--confirm") throw new IOException("Неверные параметры удаления.");
            Application.Run(new UninstallForm(root));
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Удаление VelriLia", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
internal sealed class UninstallForm : Form
{
    /// <summary>
    /// root is fixed at construction and checked against the registry again before the uninstaller
    /// runs.
    /// </summary>
    private readonly String root; private readonly CheckBox erase = new CheckBox();
    private readonly Button remove = new Button(); private readonly Button cancel = new Button(); private readonly Label status = new Label();
    /// <summary>
    /// While busy is true, the FormClosing handler cancels every close attempt, including the
    /// title-bar close box.
    /// </summary>
    private Boolean busy;
    internal UninstallForm(String directory)
    {
        this.root = directory;
        Text = "Удаление VelriLia"; Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new System.Drawing.Size(550, 270); Font = new System.Drawing.Font("Segoe UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        status.SetBounds(20, 20, 510, 80); status.Text = "Удалить VelriLia? Приложение будет закрыто. Сохраните незавершённые письма и правки.\n\n" + root;
        erase.SetBounds(20, 110, 510, 55); erase.Text = "Также удалить настройки, доступы к аккаунтам, локальные письма, календарь и резервные копии";
        Controls.Add(new Label { Text = "Данные на почтовых серверах и в облаке VelriLia не удаляются.", Location = new System.Drawing.Point(20, 173), Size = new System.Drawing.Size(510, 40) });
        remove.Text = "Удалить"; remove.SetBounds(280, 222, 120, 32); cancel.Text = "Отмена"; cancel.SetBounds(410, 222, 120, 32);
        // RemoveAsync catches its own exceptions, so the awaited async handler does not raise them
        // to the message loop.
        cancel.Click += (sender, arguments) => Close(); remove.Click += async (sender, arguments) => await RemoveAsync();
        Controls.AddRange(new Control[] { status, erase, remove, cancel });
        CancelButton = cancel; FormClosing += (sender, arguments) => { arguments.Cancel = busy; };
    }
    private async Task RemoveAsync()
    {
        // The checkbox is read here on the UI thread, and the worker lambda uses only this
        // captured value.
        var eraseData = erase.Checked;
        // Declining the warning returns before any control is disabled or anything is changed.
        if (eraseData && MessageBox.Show(this, "Локальные данные будут удалены без возможности восстановления, включая несинхронизированные записи календаря. Продолжить?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        busy = true; remove.Enabled = cancel.Enabled = erase.Enabled = false; status.Text = "Удаление приложения…";
        try
        {
            await Task.Run(() =>
            {
                // If the registry now reports another directory or none, this stops before the
                // external uninstaller runs.
                if (!String.Equals(root, WindowsOptions.InstallationDirectory(), StringComparison.OrdinalIgnoreCase)) throw new IOException("Установка изменилась. Откройте удаление заново.");
                // Reject unsafe data redirections before invoking any external uninstaller.
                if (eraseData) WindowsOptions.ValidateDataTree(WindowsOptions.DataRoot);
                // UseShellExecute false starts Update.exe directly, and CreateNoWindow hides any
                // console window.
                using (var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "Update.exe"), "uninstall --silent") { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // This waits with no timeout, and a nonzero exit code stops the work with
                    // local data untouched.
                    process.WaitForExit(); if (process.ExitCode != 0) throw new IOException("Ошибка удаления: " + process.ExitCode);
                }
                // Removal counts as confirmed only when InstallationDirectory now returns null.
                if (WindowsOptions.InstallationDirectory() != null) throw new IOException("Не удалось подтвердить удаление приложения. Данные сохранены.");
                WindowsOptions.SetAutoStart(false, root);
                if (eraseData)
                {
                    // Each Process object is disposed, and any live process named VelriLia blocks
                    // data deletion.
                    foreach (var running in Process.GetProcessesByName("VelriLia")) using (running)
                        if (!running.HasExited) throw new IOException("Приложение удалено, но другая копия VelriLia ещё работает. Локальные данные сохранены.");
                    WindowsOptions.DeleteLocalData();
                }
            });
            // busy is cleared before Close so that the FormClosing handler lets this close go
            // through.
            busy = false;
            MessageBox.Show(this, eraseData ? "Приложение и локальные данные удалены." : "Приложение удалено. Локальные данные сохранены.", Text);
            Close();
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            // This also runs after a successful Close. The IsDisposed check skips resetting
            // controls on a form that has been disposed, and after an error it re-enables them for
            // another attempt.
            busy = false;
            if (!IsDisposed)
            {
                remove.Enabled = cancel.Enabled = erase.Enabled = true;
                status.Text = "Удаление не завершено. Можно повторить попытку или закрыть окно.";
            }
        }
    }
}
namespace VelriLia.Maintenance
{
internal static class WindowsOptions
{
    internal const String SettingsKey = @"Software\VelriLia\Client";
    internal const String RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal static String InstallationDirectory()
    {
        // The 64-bit view of HKCU is checked before the 32-bit view, and the first valid entry
        // wins.
        foreach (var view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var uninstall = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLia"))
            {
                var path = uninstall == null ? null : uninstall.GetValue("InstallLocation") as String;
                // For example, "C:\Apps\VelriLia\" becomes "C:\Apps\VelriLia", the form that the
                // case-insensitive comparison in RemoveAsync expects.
                if (!String.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "Update.exe"))) return Path.GetFullPath(path).TrimEnd('\\');
            }
        return null;
    }
    internal static Boolean AutoStart
    {
        // True whenever a VelriLia value exists under Run, whatever its content.
        get { using (var hive = Registry.CurrentUser.OpenSubKey(RunKey)) return hive != null && hive.GetValue("VelriLia") != null; }
    }
    internal static void SetAutoStart(Boolean enabled, String root)
    {
        using (var hive = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // Passing false to DeleteValue means a missing value is not an error.
            if (!enabled) { hive.DeleteValue("VelriLia", false); return; }
            var executable = Path.Combine(root, "VelriLia.exe");
            if (!File.Exists(executable)) throw new IOException("Автозапуск доступен после установки приложения.");
            // The quotes keep a path with spaces together as one command.
            hive.SetValue("VelriLia", "\"" + executable + "\"", RegistryValueKind.String);
        }
    }
    internal static Int32 MemoryLimitMb
    {
        // A missing key, a missing value or a value that is not a DWORD all read as 0.
        get { using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey)) { var value = key == null ? null : key.GetValue("MemoryLimitMb"); return value is Int32 ? (Int32)value : 0; } }
        set { using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey)) key.SetValue("MemoryLimitMb", value, RegistryValueKind.DWord); }
    }
    internal static String DataRoot
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "User Name", "app.velrilia.client"); }
    }
    internal static void DeleteLocalData()
    {
        // The tree is validated again right before deletion, because it may have changed since the
        // earlier check in RemoveAsync.
        ValidateDataTree(DataRoot);
        if (Directory.Exists(DataRoot)) DeleteTree(DataRoot);
        // With false, an absent settings key does not throw.
        Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
    }
    /// <summary>
    /// Deletes depth first and throws on a reparse point before following it, whether it is the
    /// starting directory or any entry below it.
    /// </summary>
    private static void DeleteTree(String directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Перенаправление в каталоге данных.");
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Перенаправление в каталоге данных.");
            if ((attributes & FileAttributes.Directory) != 0) DeleteTree(path); else File.Delete(path);
        }
        // The non-recursive delete succeeds because every entry has already been removed above.
        Directory.Delete(directory, false);
    }
    internal static void ValidateDataTree(String root)
    {
        // The argument must resolve to DataRoot itself. DataRoot plus a trailing backslash passes
        // because only the argument is trimmed, and any other folder throws.
        if (!String.Equals(Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(WindowsOptions.DataRoot), StringComparison.OrdinalIgnoreCase)) throw new IOException("Неверный каталог данных приложения.");
        // Walks from root up through every ancestor to the drive root, skipping ones that do not
        // exist and rejecting any reparse point.
        for (var current = new DirectoryInfo(root); current != null; current = current.Parent) if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Каталог данных содержит перенаправление.");
        if (Directory.Exists(root)) CheckChildren(root);
    }
    /// <summary>
    /// Recurses through subdirectories, and throws on a reparse point before it would descend into
    /// it.
    /// </summary>
    private static void CheckChildren(String root)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(root))
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Каталог данных содержит перенаправление.");
            if ((attributes & FileAttributes.Directory) != 0) CheckChildren(path);
        }
    }
}
}
