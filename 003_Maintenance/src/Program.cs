/*
 * Runs a Windows Forms setup dialog that installs the application into an empty folder or, when
 * the per-user uninstall entry names an existing copy, updates or reinstalls that copy in place.
 * Main looks up the registered folder, and InstallerForm reads that folder's version through
 * InstallationPlan to choose the action label before any click. On install, the registry lookup
 * and target validation are repeated on a worker thread. An embedded setup program is then
 * extracted to a temporary folder and run silently into the target. The installed manifest must
 * then report ReleaseVersion before auto-start is set and the app is launched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using VelriLia.Maintenance;

internal static class Program {
    /// <summary>
    /// Checks the 64-bit registry view first, then the 32-bit one, and returns the first non-blank
    /// InstallLocation. The path is normalized to a full path without a trailing backslash so it
    /// compares equal to validated paths. Returns null when neither view has the entry.
    /// </summary>
    internal static string InstalledDirectory() {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
            using (var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\VelriLia")) {
                string location = key == null ? null : key.GetValue("InstallLocation") as string;
                if (!string.IsNullOrWhiteSpace(location)) return Path.GetFullPath(location).TrimEnd('\\');
            }
        }
        return null;
    }

    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try {
            // An exception from the form constructor, such as ActionText refusing a downgrade or
            // ReadVersion failing on a registered folder, is shown here as a warning, and the
            // program exits without opening the window.
            Application.Run(new InstallerForm(InstalledDirectory()));
        } catch (Exception exception) {
            MessageBox.Show(exception.Message, "Установка VelriLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Used for fresh installs: the folder must either not exist yet or be empty, and a populated
    /// folder is refused so existing files are not mixed with the new copy.
    /// </summary>
    internal static string ValidateDestination(string value) {
        string root = ValidatePath(value);
        if (Directory.Exists(root) && HasEntries(root)) throw new IOException("Выберите пустую папку. Для существующей установки используйте предложенное обновление или переустановку.");
        return root;
    }

    internal static string ValidatePath(string value) {
        // Accepts only drive-letter absolute paths such as D:\Apps\VelriLia. UNC paths, relative
        // paths and the listed characters that are invalid in Windows names are rejected before
        // GetFullPath sees them.
        if (string.IsNullOrWhiteSpace(value) || value.Length < 3 || !char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\' || value.IndexOfAny(new[] { '"', '<', '>', '|', '*', '?' }) >= 0) throw new IOException("Укажите полный путь на локальном диске, например D:\\Apps\\VelriLia.");
        string full = Path.GetFullPath(value).TrimEnd('\\');
        string suffix = value.Substring(3);
        // Segments ending in a dot or space are refused because Windows trims them, so the folder
        // actually created would differ from the one typed.
        foreach (string part in suffix.Split('\\')) if (part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("Имена папок не должны заканчиваться точкой или пробелом.");
        // A length under 4 after trimming means a bare drive root, since C:\ becomes C: with
        // length 2. Any colon after the drive letter is also refused.
        if (full.Length < 4 || full.IndexOf(':', 2) >= 0) throw new IOException("Выберите отдельную папку приложения, не корень диска.");
        string data = WindowsOptions.DataRoot;
        // Rejects the data folder itself and any ancestor of it. The trailing backslash in the
        // prefix test matters: with full = C:\Ap, "C:\Ap\" is not a prefix of C:\Apps\..., so a
        // mere name prefix is not treated as a parent folder.
        if (string.Equals(full, data, StringComparison.OrdinalIgnoreCase) || data.StartsWith(full + "\\", StringComparison.OrdinalIgnoreCase)) throw new IOException("Папка установки не должна содержать пользовательские данные приложения.");
        // Walks from the target up to the drive root and refuses if any existing level is a
        // symbolic link or junction. Levels that are not yet created are skipped.
        for (var current = new DirectoryInfo(full); current != null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Выберите папку без символических ссылок и перенаправлений.");
        if (File.Exists(full)) throw new IOException("По этому пути уже существует файл.");
        return full;
    }

    /// <summary>
    /// Reads only the first entry instead of listing the whole folder.
    /// </summary>
    static bool HasEntries(string path) { using (var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator()) return entries.MoveNext(); }
}

/// <summary>
/// A single dialog whose controls switch between fresh-install mode, with an editable path and
/// browsing enabled, and update mode, with the path locked to the registered folder. The busy flag
/// blocks closing while the worker runs.
/// </summary>
internal sealed class InstallerForm : Form {
    readonly TextBox destination = new TextBox();
    readonly Button browse = new Button();
    readonly Button install = new Button();
    readonly Label status = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly CheckBox autoStart = new CheckBox();
    bool busy;
    readonly string installedRoot;
    readonly Version installedVersion;
    readonly string actionText;

    internal InstallerForm(string existingDirectory) {
        installedRoot = existingDirectory;
        // ReadVersion and ActionText can throw here, for a broken manifest or for an installed
        // version newer than ReleaseVersion. That aborts construction, and the exception reaches
        // the catch in Main.
        installedVersion = installedRoot == null ? null : InstallationPlan.ReadVersion(installedRoot);
        actionText = InstallationPlan.ActionText(installedVersion);
        Text = "Установка VelriLia";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(570, 292);
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label { Text = "VelriLia 0.2.2", Font = new Font("Segoe UI", 20F, FontStyle.Bold), Location = new Point(22, 16), AutoSize = true });
        Controls.Add(new Label { Text = "Папка установки", Location = new Point(24, 72), AutoSize = true });
        destination.SetBounds(24, 100, 408, 30);
        // A fresh install defaults to a VelriLia folder under the user's local application data.
        // An update shows the registered folder read-only.
        destination.Text = installedRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelriLia");
        destination.ReadOnly = installedRoot != null;
        browse.Enabled = installedRoot == null;
        browse.Text = "Обзор…";
        browse.SetBounds(442, 98, 104, 32);
        browse.Click += delegate {
            using (var dialog = new FolderBrowserDialog {
                Description = "Выберите отдельную пустую папку для VelriLia",
                ShowNewFolderButton = true
            }) {
                if (Directory.Exists(destination.Text)) dialog.SelectedPath = destination.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK) destination.Text = dialog.SelectedPath;
            }
        };
        autoStart.SetBounds(24, 139, 522, 28);
        autoStart.Text = "Запускать VelriLia при входе в Windows";
        // Auto-start is preset only for an existing install that already has a Run entry; a fresh
        // install starts unchecked.
        autoStart.Checked = installedRoot != null && WindowsOptions.AutoStart;
        status.SetBounds(24, 177, 522, 42);
        status.Text = installedRoot == null ? "Письма и настройки хранятся отдельно от файлов приложения." : "Установлена версия " + installedVersion + ". " + actionText + " с сохранением писем, календаря и настроек.";
        progress.SetBounds(24, 235, 350, 24);
        progress.Style = ProgressBarStyle.Marquee;
        progress.Visible = false;
        install.Text = actionText;
        install.SetBounds(402, 231, 144, 36);
        install.Click += async delegate { await InstallAsync(); };
        Controls.AddRange(new Control[] { destination, browse, autoStart, status, progress, install });
        AcceptButton = install;
        // Closing is cancelled while busy so the window cannot disappear under the running worker.
        // InstallAsync clears busy before its own Close call.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    async Task InstallAsync() {
        string target;
        try {
            // Re-reads the registry at click time. If an install or uninstall happened since the
            // form opened, the cached installedRoot and installedVersion no longer apply, and the
            // user must reopen the installer.
            string confirmed = Program.InstalledDirectory();
            if (!string.Equals(confirmed, installedRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Список установленных приложений изменился. Откройте установщик заново.");
            target = InstallationPlan.ValidateTarget(destination.Text.Trim(), installedRoot, installedVersion);
        }
        catch (Exception exception) { MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Only updates and reinstalls ask for confirmation, with No as the default button; a fresh
        // install proceeds directly.
        if (installedRoot != null && MessageBox.Show(this, actionText + " VelriLia в " + target + "?\n\nПриложение будет закрыто. Сохраните незавершённые письма и правки. Локальные данные и настройки сохранятся.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        busy = true;
        // The checkbox value is captured before the controls are disabled and before the await, so
        // later UI changes cannot affect it.
        var enableAutoStart = autoStart.Checked;
        autoStart.Enabled = false;
        destination.Enabled = browse.Enabled = install.Enabled = false;
        progress.Visible = true;
        status.Text = "Идёт установка. Пожалуйста, подождите…";
        // A unique temporary folder is used for each run. The finally block deletes the extracted
        // file, then removes the folder only if it is empty.
        string temporary = Path.Combine(Path.GetTempPath(), "VelriLia-setup-" + Guid.NewGuid().ToString("N"));
        try {
            int code = await Task.Run(delegate {
                // The registry and target checks are repeated on the worker just before writing,
                // narrowing the gap between validation and use.
                if (!string.Equals(Program.InstalledDirectory(), installedRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("Установленная копия изменилась. Откройте установщик заново.");
                InstallationPlan.ValidateTarget(target, installedRoot, installedVersion);
                Directory.CreateDirectory(target);
                // Creates and immediately deletes a uniquely named file to prove write access. An
                // UnauthorizedAccessException raised here lands in the dedicated catch below.
                string writeTest = Path.Combine(target, ".write-test-" + Guid.NewGuid().ToString("N"));
                using (new FileStream(writeTest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                Directory.CreateDirectory(temporary);
                string inner = Path.Combine(temporary, "VelriLia-inner-Setup.exe");
                // The embedded setup program is copied out with CreateNew, so an existing file at
                // that path makes the copy fail rather than being overwritten.
                using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("VelopackSetup"))
                using (var output = new FileStream(inner, FileMode.CreateNew, FileAccess.Write)) source.CopyTo(output);
                // The target is quoted so a path with spaces passes as one argument; ValidatePath
                // has already refused double quotes inside it.
                var startInfo = new ProcessStartInfo(inner, "--silent --installto \"" + target + "\"") { UseShellExecute = false, CreateNoWindow = true };
                using (var process = Process.Start(startInfo)) { process.WaitForExit(); return process.ExitCode; }
            });
            // Any nonzero exit code from the inner setup counts as failure, and its value is shown
            // to the user.
            if (code != 0) throw new IOException("Установщик завершился с кодом " + code + ".");
            // Compares the manifest now in the target with ReleaseVersion mapped the same way, so
            // 0.2.2 must read back as 0.2.2.0. A mismatch stops before auto-start and launch.
            if (!InstallationPlan.ReadVersion(target).Equals(InstallationPlan.DisplayVersion(InstallationPlan.ReleaseVersion))) throw new IOException("Не удалось подтвердить установленную версию. Запуск отменён.");
            // Runs only after the version check, so the Run entry is never written for a folder
            // whose contents were not confirmed; SetAutoStart also needs VelriLia.exe to exist.
            WindowsOptions.SetAutoStart(enableAutoStart, target);
            status.Text = "Установка завершена.";
            var startProcess = new ProcessStartInfo(Path.Combine(target, "VelriLia.exe")) { UseShellExecute = false, WorkingDirectory = target };
            Process.Start(startProcess);
            // Cleared before Close so the FormClosing handler lets the window close.
            busy = false;
            Close();
        } catch (UnauthorizedAccessException) { MessageBox.Show(this, "Нет прав записи. Выберите другую папку, доступную текущему пользователю.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        catch (Exception exception) { MessageBox.Show(this, "Не удалось установить приложение: " + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally {
            // Cleanup errors are swallowed so they cannot replace the result already shown.
            try {
                File.Delete(Path.Combine(temporary, "VelriLia-inner-Setup.exe"));
                if (Directory.Exists(temporary)) Directory.Delete(temporary, false);
            } catch { }
            busy = false;
            // After a successful Close the form is disposed, and its controls are left alone.
            // Otherwise they are re-enabled for a retry, with browsing still locked in update
            // mode.
            if (!IsDisposed) {
                destination.Enabled = install.Enabled = true; browse.Enabled = installedRoot == null; autoStart.Enabled = true; progress.Visible = false;
                status.Text = "Нажмите «" + actionText + "», чтобы повторить попытку.";
            }
        }
    }
}

/// <summary>
/// Holds the version logic and update-target checks used by the form. It maps package version
/// strings to System.Version and decides whether an installed copy may be reinstalled or updated.
/// </summary>
internal static class InstallationPlan {
    internal const string ReleaseVersion = "0.2.2";

    /// <summary>
    /// Requires current\sq.version to be a real directory and a real file, not reparse points. The
    /// file is parsed with DTDs and external resolution disabled and is accepted only when its
    /// package id is VelriLia.
    /// </summary>
    internal static Version ReadVersion(string root) {
        string installation = Program.ValidatePath(root);
        var current = new DirectoryInfo(Path.Combine(installation, "current"));
        if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Не найден безопасный каталог установленного приложения.");
        string path = Path.Combine(current.FullName, "sq.version");
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Не найден манифест установленного VelriLia. Установка отменена, файлы не изменены.");
        var document = new System.Xml.XmlDocument { XmlResolver = null };
        using (var input = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null })) document.Load(input);
        // local-name() matches the elements whatever XML namespace the manifest declares.
        var id = document.SelectSingleNode("/*[local-name()='package']/*[local-name()='metadata']/*[local-name()='id']");
        var value = document.SelectSingleNode("/*[local-name()='package']/*[local-name()='metadata']/*[local-name()='version']");
        if (id == null || id.InnerText != "VelriLia" || value == null) throw new IOException("Папка не принадлежит установке VelriLia.");
        return DisplayVersion(value.InnerText);
    }

    internal static Version DisplayVersion(string packageVersion) {
        var match = System.Text.RegularExpressions.Regex.Match(packageVersion, "^(\\d+)\\.(\\d+)\\.(\\d+)(?:-hotfix\\.(\\d+))?$");
        if (!match.Success) throw new IOException("Неизвестный формат версии установленного приложения.");
        int major = int.Parse(match.Groups[1].Value), minor = int.Parse(match.Groups[2].Value), patch = int.Parse(match.Groups[3].Value);
        if (match.Groups[4].Success) {
            if (patch < 1) throw new IOException("Некорректная версия исправления.");
            return new Version(major, minor, patch - 1, int.Parse(match.Groups[4].Value));
        }
        return new Version(major, minor, patch, 0);
    }

    /// <summary>
    /// Null means nothing is installed. An equal version gives the reinstall label, an older one
    /// the update label, and a newer one throws, so downgrades are blocked.
    /// </summary>
    internal static string ActionText(Version installed) {
        if (installed == null) return "Установить";
        int compare = installed.CompareTo(DisplayVersion(ReleaseVersion));
        if (compare > 0) throw new IOException("Уже установлена более новая версия " + installed + ". Понижение версии отключено.");
        return compare == 0 ? "Переустановить" : "Обновить";
    }

    /// <summary>
    /// A fresh install needs only an empty destination. An update must target exactly the
    /// registered folder, whose manifest still reports the version seen when the form opened. That
    /// version must still pass the downgrade rule, and the folder's whole tree must contain no
    /// reparse points.
    /// </summary>
    internal static string ValidateTarget(string target, string installedRoot, Version expectedVersion) {
        if (installedRoot == null) return Program.ValidateDestination(target);
        string selected = Program.ValidatePath(target);
        if (!string.Equals(selected, Program.ValidatePath(installedRoot), StringComparison.OrdinalIgnoreCase)) throw new IOException("Обновлять можно только найденную установленную копию.");
        var actual = ReadVersion(selected);
        if (!actual.Equals(expectedVersion)) throw new IOException("Установленная версия изменилась. Закройте и снова откройте установщик.");
        // Called only for its exception on a newer version; the returned label is discarded.
        ActionText(actual);
        CheckTree(selected);
        return selected;
    }

    /// <summary>
    /// Recurses through every directory, checking attributes before descending so a linked
    /// directory is never followed.
    /// </summary>
    static void CheckTree(string path) {
        foreach (string entry in Directory.EnumerateFileSystemEntries(path)) {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Папка установки содержит перенаправления. Обновление отменено.");
            if ((attributes & FileAttributes.Directory) != 0) CheckTree(entry);
        }
    }
}
