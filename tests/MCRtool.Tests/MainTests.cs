/*
 * Each test starts with the current user's Software key wiped and with DisableTaskMgr and
 * ProxyEnable both set to 1. It opens the main window and waits until its log mentions hosts, the
 * sign that the startup diagnosis has finished. Buttons are pressed through Press, which answers
 * message boxes and file dialogs. Repair checks those two entries, applies them and returns the
 * one backup file. Dispose deletes only the backup-*.xml files beside the test binaries, so each
 * test sees only the backups it made itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The main window as Main() starts it, against the current user's registry in the tests' own HOME.
public class MainTests : IDisposable {
    /// <summary>
    /// Both paths are relative to HKEY_CURRENT_USER.
    /// </summary>
    const string Sys = @"Software\Microsoft\Windows\CurrentVersion\Policies\System", Net = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    string backups = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MCRtool-data");
    MainForm main;

    public MainTests() {
        // Deletes the whole Software subtree and does not throw when it is absent.
        Ui.ClearRegistry();
        Set(Sys, "DisableTaskMgr", 1, RegistryValueKind.DWord);
        Set(Net, "ProxyEnable", 1, RegistryValueKind.DWord);
        main = new MainForm();
        main.Show();
        Ui.Until(() => Log.Contains("hosts"));
    }
    public void Dispose() {
        Ui.CloseAll();
        // Removes only the backup files; the folder itself is left in place.
        foreach (string f in Directory.Exists(backups) ? Directory.GetFiles(backups, "backup-*.xml") : new string[0]) File.Delete(f);
    }
    static void Set(string path, string name, object value, RegistryValueKind kind) {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path)) key.SetValue(name, value, kind);
    }
    static object Get(string path, string name) {
        // Gives null both for a missing key and for a missing value, so Assert.Null also covers a
        // deleted value.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key == null ? null : key.GetValue(name);
    }
    string Log { get { return Ui.Find<TextBox>(main).Text; } }
    void Check(params string[] names) {
        CheckedListBox options = Ui.Find<CheckedListBox>(main);
        // Unchecks every item whose Entry name is not listed, so Check() with no names clears
        // every item.
        for (int i = 0; i < options.Items.Count; i++) options.SetItemChecked(i, names.Contains(((Entry)options.Items[i]).Name));
    }
    /// <summary>
    /// Message boxes are answered with answer (Yes by default), file dialogs with file, and the
    /// texts of the shown boxes are returned.
    /// </summary>
    List<string> Press(string button, string answer = "Yes", string file = null) { return Ui.Answer(() => Ui.Click(main, button), answer, file); }
    string Repair() {
        Check("DisableTaskMgr", "ProxyEnable");
        Press("Исправить выбранное");
        // Single also asserts that the repair wrote exactly one backup.
        return Directory.GetFiles(backups, "backup-*.xml").Single();
    }

    [Fact]
    public void DiagnoseShowsValuesUnsetOnesRunEntriesAndAValueOfAnotherKindWithItsError() {
        Set(Net, "AutoConfigURL", "http://127.0.0.1/proxy.pac", RegistryValueKind.String);
        // A one-byte binary value stands in for a value of an unexpected kind, which the diagnosis
        // reports as an error.
        Set(@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoRun", new byte[] { 1 }, RegistryValueKind.Binary);
        Set(@"Software\Microsoft\Windows\CurrentVersion\Run", "Updater", @"C:\Users\Public\updater.exe", RegistryValueKind.String);
        Press("Диагностика");
        Assert.Contains("Снять запрет Диспетчера задач: 1" + Environment.NewLine, Log);
        Assert.Contains("Удалить адрес сценария настройки прокси (PAC): http://127.0.0.1/proxy.pac" + Environment.NewLine, Log);
        Assert.Contains("Снять запрет командной строки: не задано" + Environment.NewLine, Log);
        Assert.Contains("NoRun: Неожиданный тип значения: NoRun" + Environment.NewLine, Log);
        Assert.Contains(@"/Run | Updater = C:\Users\Public\updater.exe", Log);
    }

    [Fact]
    public void RepairDeletesTheValuesSetsProxyEnableToZeroAndBacksUpTheOldOnes() {
        string backup = File.ReadAllText(Repair());
        Assert.Null(Get(Sys, "DisableTaskMgr"));
        // ProxyEnable is set to 0 rather than deleted, while DisableTaskMgr is removed.
        Assert.Equal(0, Get(Net, "ProxyEnable"));
        Assert.Contains("<Name>DisableTaskMgr</Name>", backup);
        Assert.Contains("<Name>ProxyEnable</Name>", backup);
        // Splitting and subtracting one counts the occurrences; both old values were 1, so there
        // must be exactly two.
        Assert.Equal(2, backup.Split(new[] { "<Value>1</Value>" }, StringSplitOptions.None).Length - 1);
        Assert.Contains("Исправлено: Отключить ручной прокси текущего пользователя", Log);
    }

    [Fact]
    public void RepairChangesNothingWhenNotConfirmedOrWhenNothingIsChecked() {
        Check("DisableTaskMgr");
        Press("Исправить выбранное", "No");
        Check();
        // With nothing checked, the refusal is the only message box shown, and no confirmation is
        // asked.
        Assert.Equal(new[] { "Выберите исправления." }, Press("Исправить выбранное"));
        Assert.Equal(1, Get(Sys, "DisableTaskMgr"));
        // Passes when the folder is missing or holds no backups.
        Assert.False(Directory.Exists(backups) && Directory.GetFiles(backups, "backup-*.xml").Any());
    }

    [Fact]
    public void RestoreBringsTheRepairedValuesBack() {
        string backup = Repair();
        Assert.Null(Get(Sys, "DisableTaskMgr"));
        Press("Восстановить копию", "Yes", backup);
        Assert.Equal(1, Get(Sys, "DisableTaskMgr"));
        // ProxyEnable goes back from 0 to 1.
        Assert.Equal(1, Get(Net, "ProxyEnable"));
    }

    [Fact]
    public void RestoreRefusesAnotherAccountsCopyAndAValueNotInTheList() {
        string backup = Repair(), text = File.ReadAllText(backup);
        // Replaces the account SID in the copy, so it no longer matches the current user.
        File.WriteAllText(backup, System.Text.RegularExpressions.Regex.Replace(text, "<User>[^<]*</User>", "<User>S-1-5-21-1-2-3-1001</User>"));
        Assert.Equal(new[] { "Копия принадлежит другой учётной записи." }, Press("Восстановить копию", "Yes", backup));
        // Starts again from the original text, so the account matches and only the unsupported
        // name is tested.
        File.WriteAllText(backup, text.Replace("<Name>DisableTaskMgr</Name>", "<Name>NoDrives</Name>"));
        Assert.Equal(new[] { "Копия содержит неподдерживаемое значение." }, Press("Восстановить копию", "Yes", backup));
        // Neither refused restore touches the registry; the values stay as the repair left them.
        Assert.Null(Get(Sys, "DisableTaskMgr"));
        Assert.Equal(0, Get(Net, "ProxyEnable"));
    }

    [Fact]
    public void SaveReportWritesTheLogAsUtf8() {
        // The log is captured before the press, so the file is compared with the text as it was
        // when saved.
        string log = Log, target = Path.Combine(Ui.Temp(), "report.txt");
        Press("Сохранить отчёт", file: target);
        // Reading the file as UTF-8 checks that the Cyrillic text was written in that encoding.
        Assert.Equal(log, File.ReadAllText(target, Encoding.UTF8));
    }
}
