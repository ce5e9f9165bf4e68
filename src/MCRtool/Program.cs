/*
 * Reads a fixed set of current-user registry values for policy switches and proxy settings, and
 * lists Run/RunOnce values, startup folder files and the hosts file for viewing only. Checked
 * values can then be cleared. Repair and Restore follow the same sequence: read the current
 * values, write them as an XML Snapshot backup into MCRtool-data beside the executable, write the
 * new values, then read each one back to verify it. Restore accepts only snapshots of the same
 * account whose entries are unique members of the target list with allowed kinds. Every button
 * action runs inside AddButton's handler, which logs and displays any exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Describes one registry value. Exists false means the value is absent, Kind holds a
/// RegistryValueKind name and Value its invariant text. The public fields are also the XML backup
/// format.
/// </summary>
public class Entry {
    public string Path;
    public string Name;
    public string Label;
    public string Kind;
    public string Value;
    public bool Exists;
    /// <summary>
    /// CheckedListBox shows items by ToString, so the list displays Label.
    /// </summary>
    public override string ToString() { return Label; }
}
public class Snapshot {
    /// <summary>
    /// Holds the account string from User(), which Restore compares before applying anything.
    /// </summary>
    public string User;
    public List<Entry> Entries = new List<Entry>();
}
public class MainForm : Form {
    /// <summary>
    /// The backup folder, which sits beside the executable rather than in the user profile.
    /// </summary>
    private string data;
    private CheckedListBox options = new CheckedListBox();
    private TextBox output = new TextBox();
    /// <summary>
    /// The list of values that Repair and Restore may change. Add keeps it in the same order as the
    /// options items.
    /// </summary>
    private List<Entry> targets = new List<Entry>();

    public MainForm() {
        Text = "MCRtool | Portable 0.2";
        Size = new Size(1000, 740);
        MinimumSize = new Size(800, 600);
        Font = new Font("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MCRtool-data");

        Label header = new Label { Text = "MCRtool — восстановление настроек Windows\r\nВыберите исправления после диагностики. Изменённая настройка сама по себе не доказывает заражение.", Dock = DockStyle.Top, Height = 65, Padding = new Padding(12) };
        FlowLayoutPanel tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 88, Padding = new Padding(8) };
        AddButton(tools, "Диагностика", Scan);
        AddButton(tools, "Исправить выбранное", Repair);
        AddButton(tools, "Восстановить копию", Restore);
        AddButton(tools, "Сохранить отчёт", SaveReport);
        AddButton(tools, "Поиск файлов", delegate { new FileSearchForm().Show(this); });
        AddButton(tools, "Планировщик", delegate { new TasksForm().Show(this); });

        options.Dock = DockStyle.Top;
        options.Height = 230;
        options.CheckOnClick = true;
        output.Dock = DockStyle.Fill;
        output.Multiline = true;
        output.ReadOnly = true;
        output.ScrollBars = ScrollBars.Both;
        output.WordWrap = false;

        Controls.Add(output);
        Controls.Add(options);
        Controls.Add(tools);
        Controls.Add(header);

        string system = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
        string explorer = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        Add(system, "DisableTaskMgr", "Снять запрет Диспетчера задач");
        Add(system, "DisableRegistryTools", "Снять запрет редактора реестра");
        Add(@"Software\Policies\Microsoft\Windows\System", "DisableCMD", "Снять запрет командной строки");
        Add(explorer, "NoControlPanel", "Снять запрет Панели управления");
        Add(explorer, "NoRun", "Снять запрет окна «Выполнить»");
        Add(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", "Отключить ручной прокси текущего пользователя");
        Add(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL", "Удалить адрес сценария настройки прокси (PAC)");
        // Runs a diagnosis once, when the window first appears.
        Shown += delegate { Scan(); };
    }
    private void Add(string path, string name, string label) {
        Entry entry = new Entry { Path = path, Name = name, Label = label };
        targets.Add(entry);
        options.Items.Add(entry, false);
    }
    /// <summary>
    /// Any exception from an action is both written to the log and shown, so Read and Write
    /// failures surface without crashing the form.
    /// </summary>
    private void AddButton(FlowLayoutPanel p, string title, Action action) {
        Button b = new Button { Text = title, AutoSize = true };
        b.Click += delegate {
            try { action(); } catch (Exception e) { Log("ОШИБКА: " + e.Message); MessageBox.Show(e.Message, "MCRtool", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        p.Controls.Add(b);
    }
    private void Log(string text) { output.AppendText(text + Environment.NewLine); }

    /// <summary>
    /// Every read and write of the target values goes through this HKCU root.
    /// </summary>
    private RegistryKey Root() {
        return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    }
    /// <summary>
    /// Returns a fresh Entry with Exists false if the key or value is missing, and throws for kinds
    /// other than DWord, String and ExpandString. DoNotExpandEnvironmentNames keeps %VAR% text
    /// intact so Write can restore it exactly. A DWord comes back as a signed int, for example
    /// 0xFFFFFFFF becomes "-1", which int.Parse in Write reads back.
    /// </summary>
    private Entry Read(Entry source) {
        Entry e = new Entry { Path = source.Path, Name = source.Name, Label = source.Label };
        using (RegistryKey root = Root())
        using (RegistryKey key = root.OpenSubKey(e.Path)) {
            if (key == null || Array.IndexOf(key.GetValueNames(), e.Name) < 0) return e;
            RegistryValueKind kind = key.GetValueKind(e.Name);
            if (kind != RegistryValueKind.DWord && kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString)
                throw new InvalidOperationException("Неожиданный тип значения: " + e.Name);
            e.Exists = true;
            e.Kind = kind.ToString();
            e.Value = Convert.ToString(key.GetValue(e.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), CultureInfo.InvariantCulture);
        }
        return e;
    }
    /// <summary>
    /// When Exists is false, it deletes the value and tolerates a missing key or value. Otherwise
    /// CreateSubKey creates the path if needed. Enum.Parse throws if Kind is not a
    /// RegistryValueKind name.
    /// </summary>
    private void Write(Entry e) {
        using (RegistryKey root = Root()) {
            if (!e.Exists) {
                using (RegistryKey key = root.OpenSubKey(e.Path, true)) if (key != null) key.DeleteValue(e.Name, false);
                return;
            }
            using (RegistryKey key = root.CreateSubKey(e.Path)) {
                RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), e.Kind);
                object value = e.Value;
                // DWord text is turned back into an int. String kinds are written as the stored
                // text.
                if (kind == RegistryValueKind.DWord) value = int.Parse(e.Value, CultureInfo.InvariantCulture);
                key.SetValue(e.Name, value, kind);
            }
        }
    }
    /// <summary>
    /// Returns the account SID string, or the account name if NotImplementedException is thrown.
    /// </summary>
    private string User() {
        try { return WindowsIdentity.GetCurrent().User.Value; }
        catch (NotImplementedException) { return WindowsIdentity.GetCurrent().Name; }
    }
    /// <summary>
    /// The timestamp plus a GUID makes the name unique, and CreateNew throws rather than overwrite.
    /// Callers back up before writing, so a failed backup leaves the registry untouched.
    /// </summary>
    private string Backup(List<Entry> entries) {
        Directory.CreateDirectory(data);
        string path = Path.Combine(data, "backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".xml");
        using (FileStream stream = new FileStream(path, FileMode.CreateNew))
            new System.Xml.Serialization.XmlSerializer(typeof(Snapshot)).Serialize(stream, new Snapshot { User = User(), Entries = entries });
        Log("Резервная копия: " + path);
        return path;
    }
    /// <summary>
    /// Clears the log and rebuilds it. Each section catches its own errors so one failure does not
    /// hide the rest.
    /// </summary>
    private void Scan() {
        output.Clear();
        Log("MCRtool 0.2 | " + DateTime.Now + " | " + Environment.OSVersion);
        Log("Область исправлений: текущий пользователь. Проверяйте корпоративные политики с администратором.");
        foreach (Entry e in targets) {
            try { Entry v = Read(e); Log(e.Label + ": " + (v.Exists ? v.Value : "не задано")); }
            catch (Exception ex) { Log(e.Name + ": " + ex.Message); }
        }
        Log("\r\nАвтозагрузка (только просмотр):");
        // Covers two hives, two views and two keys, giving 8 reads on a 64-bit system and 4 on
        // 32-bit.
        foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (RegistryView view in Environment.Is64BitOperatingSystem ? new[] { RegistryView.Registry64, RegistryView.Registry32 } : new[] { RegistryView.Registry32 })
        foreach (string p in new[] { @"Run", @"RunOnce" }) {
            try {
                using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\" + p))
                    if (key != null) foreach (string name in key.GetValueNames()) Log(hive + "/" + view + "/" + p + " | " + name + " = " + key.GetValue(name));
            } catch (Exception e) { Log(e.Message); }
        }
        // Lists only files directly inside the per-user and all-users startup folders, not
        // subfolders.
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup }) {
            try { string d = Environment.GetFolderPath(folder); if (Directory.Exists(d)) foreach (string f in Directory.GetFiles(d)) Log("Startup: " + f); }
            catch (Exception e) { Log(e.Message); }
        }
        Log("\r\nhosts (только просмотр):");
        try { Log(File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\etc\hosts"))); }
        catch (Exception e) { Log(e.Message); }
    }
    /// <summary>
    /// Reading the checked items first captures their current values. A Read exception here stops
    /// Repair before any backup or write.
    /// </summary>
    private void Repair() {
        List<Entry> selected = new List<Entry>();
        foreach (Entry item in options.CheckedItems) selected.Add(Read(item));
        if (selected.Count == 0) { MessageBox.Show("Выберите исправления."); return; }
        StringBuilder preview = new StringBuilder();
        foreach (Entry e in selected) preview.AppendLine(e.Label + " | было: " + (e.Exists ? e.Value : "не задано"));
        if (MessageBox.Show(preview + "\r\nПрименить с резервной копией?", "MCRtool", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The backup holds the values from before the change, so Restore can undo this repair.
        Backup(selected);
        foreach (Entry e in selected) {
            try {
                // ProxyEnable is set to DWord 0 instead of being deleted. Every other target is
                // removed.
                if (e.Name == "ProxyEnable") Write(new Entry { Path = e.Path, Name = e.Name, Exists = true, Kind = "DWord", Value = "0" });
                else Write(new Entry { Path = e.Path, Name = e.Name, Exists = false });
                Entry after = Read(e);
                // Re-reads each value. A mismatch is logged for that entry only, and the remaining
                // entries are still processed.
                if (e.Name == "ProxyEnable" ? !after.Exists || after.Value != "0" : after.Exists) throw new IOException("Проверка записи не пройдена");
                Log("Исправлено: " + e.Label);
            } catch (Exception ex) { Log("Не исправлено: " + e.Label + " | " + ex.Message); }
        }
        Log("Закройте и снова откройте затронутые приложения. Для применения прокси может потребоваться выход из учётной записи.");
    }
    private void Restore() {
        using (OpenFileDialog dialog = new OpenFileDialog {
            Filter = "MCRtool backup (*.xml)|*.xml",
            InitialDirectory = Directory.Exists(data) ? data : AppDomain.CurrentDomain.BaseDirectory })
        {
            if (dialog.ShowDialog() != DialogResult.OK) return;
            Snapshot s;
            // Prohibiting DTDs, having no resolver and a 1 MiB character limit keep the parse to
            // the given file's own content.
            using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(dialog.FileName, new System.Xml.XmlReaderSettings {
                   DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1048576 }))
                s = (Snapshot)new System.Xml.Serialization.XmlSerializer(typeof(Snapshot)).Deserialize(reader);
            if (s.User != User()) throw new InvalidOperationException("Копия принадлежит другой учётной записи.");
            // A snapshot must hold between one and targets.Count entries. With seven targets, a
            // file of eight entries is rejected.
            if (s.Entries == null || s.Entries.Count == 0 || s.Entries.Count > targets.Count) throw new InvalidOperationException("Некорректная копия.");
            HashSet<string> used = new HashSet<string>();
            foreach (Entry e in s.Entries) {
                // Each entry must match a target's Path and Name and appear only once, using the
                // key "path|name".
                if (!targets.Exists(t => t.Path == e.Path && t.Name == e.Name) || !used.Add(e.Path + "|" + e.Name)) throw new InvalidOperationException("Копия содержит неподдерживаемое значение.");
                if (e.Exists) {
                    // int.Parse throws on a non-numeric DWord, rejecting the whole file before
                    // anything is written.
                    if (e.Kind == "DWord") int.Parse(e.Value, CultureInfo.InvariantCulture);
                    else if (e.Kind != "String" && e.Kind != "ExpandString") throw new InvalidOperationException("Неподдерживаемый тип.");
                }
            }
            if (MessageBox.Show("Восстановить " + s.Entries.Count + " значений из копии?", "MCRtool", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            List<Entry> current = new List<Entry>();
            foreach (Entry e in s.Entries) current.Add(Read(e));
            // The current state is backed up first, so a restore can itself be undone.
            Backup(current);
            foreach (Entry e in s.Entries) {
                try {
                    Write(e);
                    Entry check = Read(e);
                    // Verification compares existence, and for present values also kind and text.
                    if (check.Exists != e.Exists || (e.Exists && (check.Kind != e.Kind || check.Value != e.Value))) throw new IOException("Проверка восстановления не пройдена");
                    Log("Восстановлено: " + e.Name);
                } catch (Exception ex) { Log("Не восстановлено: " + e.Name + " | " + ex.Message); }
            }
        }
    }
    private void SaveReport() {
        using (SaveFileDialog d = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = "MCRtool-report.txt" })
            if (d.ShowDialog() == DialogResult.OK) { File.WriteAllText(d.FileName, output.Text, Encoding.UTF8); Log("Отчёт сохранён."); }
    }
    /// <summary>
    /// Windows Forms dialogs need the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
