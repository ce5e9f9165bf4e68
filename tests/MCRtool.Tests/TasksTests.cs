/*
 * Copies every file under the repository's stubs/tasks into a fresh temporary folder and sets
 * MCRTOOL_TASKS to it, so the Schedule stub serves those files as tasks. It also sets
 * MCRTOOL_LAUNCHED, then opens the planner from the main window and waits for a status line
 * starting with "Заданий". Press clicks a button, answers the dialogs and returns once the status
 * line starts with "Заданий". Dispose deletes both the per-computer state copies and the temporary
 * tasks, so every test begins without copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The Planner, opened from the main window, over a copy of stubs/tasks.
public class TasksTests : IDisposable {
    /// <summary>
    /// The tasks and launched.txt are kept in two separate temporary folders.
    /// </summary>
    string tasks = Ui.Temp(), launched = Path.Combine(Ui.Temp(), "launched.txt");
    /// <summary>
    /// Folder where the planner keeps its *.mcrtask state copies, beside the test binaries.
    /// </summary>
    string copies = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MCRtool-data", "tasks");
    MainForm main = new MainForm();
    TasksForm form;

    public TasksTests() {
        string samples = Path.Combine(Ui.Repo, "stubs", "tasks");
        foreach (string f in Directory.GetFiles(samples, "*", SearchOption.AllDirectories)) {
            // Keeps the relative path, so samples/Maintenance/Cleanup.xml becomes
            // tasks/Maintenance/Cleanup.xml, which the stub lists as \Maintenance\Cleanup.
            string to = tasks + f.Substring(samples.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f, to);
        }
        // Both variables are set before the planner is opened.
        Environment.SetEnvironmentVariable("MCRTOOL_TASKS", tasks);
        Environment.SetEnvironmentVariable("MCRTOOL_LAUNCHED", launched);
        main.Show();
        Ui.Click(main, "Планировщик");
        form = Ui.Opened<TasksForm>();
        Ui.Until(() => Status.StartsWith("Заданий"));
    }
    public void Dispose() {
        Ui.CloseAll();
        if (Directory.Exists(copies)) Directory.Delete(copies, true);
        Directory.Delete(tasks, true);
    }
    string Status { get { return Ui.Find<Label>(form, l => l.Dock == DockStyle.Bottom).Text; } }
    ListView List { get { return Ui.Find<ListView>(form); } }
    /// <summary>
    /// Joins every subitem of the rows with that path using "|", for example "\Backup|Да|Готово";
    /// the array is empty when no row has the path.
    /// </summary>
    string[] Row(string path) { return List.Items.Cast<ListViewItem>().Where(i => i.Text == path).Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray(); }
    /// <summary>
    /// A name may include a subfolder written with "/", as in Maintenance/Cleanup.
    /// </summary>
    string Task(string name) { return Path.Combine(tasks, name + ".xml"); }
    void Select(string path) { List.Items.Cast<ListViewItem>().Single(i => i.Text == path).Selected = true; }
    List<string> Press(string button, string answer = "Yes", string file = null) {
        return Ui.Answer(() => Ui.Click(form, button), answer, file, _ => Status.StartsWith("Заданий"));
    }

    [Fact]
    public void RefreshListsHiddenAndNestedTasksFiltersThemAndShowsTheSelectedXml() {
        // Готово pairs with Да and Отключено with Нет, matching the two states the stub's State
        // can return.
        Assert.Equal(new[] { @"\Backup|Да|Готово", @"\Maintenance\Cleanup|Нет|Отключено", @"\Updater|Да|Готово" },
            List.Items.Cast<ListViewItem>().SelectMany(i => Row(i.Text)).OrderBy(r => r));
        // The single-line text box is the filter, and "MAINT" matches regardless of case.
        Ui.Find<TextBox>(form, t => !t.Multiline).Text = "MAINT";
        Assert.Equal(new[] { @"\Maintenance\Cleanup" }, List.Items.Cast<ListViewItem>().Select(i => i.Text));
        Select(@"\Maintenance\Cleanup");
        // The multiline box shows the selected task's XML exactly as stored in its file.
        Assert.Equal(File.ReadAllText(Task(@"Maintenance/Cleanup")), Ui.Find<TextBox>(form, t => t.Multiline).Text);
    }

    [Fact]
    public void DisableThenEnableRewriteTheTaskFileAndKeepACopyOfEachState() {
        Select(@"\Backup");
        Press("Отключить");
        Assert.Equal(new[] { @"\Backup|Нет|Отключено" }, Row(@"\Backup"));
        Assert.Contains("<Enabled>false</Enabled>", File.ReadAllText(Task("Backup")));
        // The copy holds the state before disabling, that is, still enabled.
        Assert.Contains("<Enabled>true</Enabled>", File.ReadAllText(Directory.GetFiles(copies, "*.mcrtask").Single()));
        Select(@"\Backup");
        Press("Включить");
        Assert.Equal(new[] { @"\Backup|Да|Готово" }, Row(@"\Backup"));
        // Checks only that false is gone, because the task's trigger also contains an Enabled
        // element set to true.
        Assert.DoesNotContain("<Enabled>false</Enabled>", File.ReadAllText(Task("Backup")));
        // Each toggle leaves its own copy, so there are two after disabling and enabling.
        Assert.Equal(2, Directory.GetFiles(copies, "*.mcrtask").Length);
    }

    [Fact]
    public void ATaskWhoseTriggerChangedOnDiskAfterRefreshIsNotToggled() {
        // Changes only the LogonTrigger's Enabled element; the search string has to match the
        // sample's line break and indentation exactly, otherwise Replace changes nothing.
        string changed = File.ReadAllText(Task("Backup")).Replace("<Enabled>true</Enabled>\n    </LogonTrigger>", "<Enabled>false</Enabled>\n    </LogonTrigger>");
        File.WriteAllText(Task("Backup"), changed);
        Select(@"\Backup");
        // Calls Answer directly, without Press's wait on the status line, and answers Yes to any
        // confirmation.
        List<string> shown = Ui.Answer(() => Ui.Click(form, "Отключить"), "Yes");
        Assert.StartsWith("Задание изменилось.", shown.Single());
        Assert.Equal(changed, File.ReadAllText(Task("Backup")));
        // The refusal happens before any copy is written, so the copies folder is never created.
        Assert.False(Directory.Exists(copies));
    }

    [Fact]
    public void ExportWritesTheSelectedTasksXml() {
        string target = Path.Combine(Ui.Temp(), "task.xml");
        Select(@"\Updater");
        Ui.Answer(() => Ui.Click(form, "Экспорт XML"), file: target, done: _ => File.Exists(target));
        Assert.Equal(File.ReadAllText(Task("Updater")), File.ReadAllText(target));
    }

    [Fact]
    public void RestoreSetsTheCopiedStateBackAndRefusesAnotherComputersCopy() {
        Select(@"\Backup");
        Press("Отключить");
        string copy = Directory.GetFiles(copies, "*.mcrtask").Single();
        // Restores the copy taken before disabling, which brings the task back to enabled.
        Press("Восстановить состояние", "Yes", copy);
        Assert.Equal(new[] { @"\Backup|Да|Готово" }, Row(@"\Backup"));
        // The trailing "<" makes only the whole machine name match.
        File.WriteAllText(copy, File.ReadAllText(copy).Replace("<Machine>" + Environment.MachineName + "<", "<Machine>OTHER-PC<"));
        List<string> shown = Ui.Answer(() => Ui.Click(form, "Восстановить состояние"), "Yes", copy);
        Assert.Equal("Копия другого компьютера или неверный формат.", shown.Single());
    }

    [Fact]
    public void SystemEditorStartsMmcWithTaskschd() {
        Ui.Click(form, "Открыть системный редактор");
        Ui.Until(() => File.Exists(launched));
        // The launched file records the command line that was started.
        Assert.Equal("mmc.exe taskschd.msc", File.ReadAllText(launched).Trim());
    }

    [Fact]
    public void ATaskFileThatIsNotXmlIsCountedAndNamedAndTheRestStillList() {
        // The stub treats an unreadable file as not hidden, so it is listed, but reading its
        // Enabled setting fails.
        File.WriteAllText(Task("Broken"), "not a task");
        Press("Обновить");
        // The three valid tasks are still counted, and the broken one is counted as one access
        // error.
        Assert.StartsWith("Заданий: 3 | ошибок доступа: 1.", Status);
        // The error text in the multiline box starts with the path of the failing task.
        Assert.StartsWith(@"\Broken: ", Ui.Find<TextBox>(form, t => t.Multiline).Text);
    }
}
