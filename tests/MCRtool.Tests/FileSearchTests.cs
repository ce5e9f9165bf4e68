/*
 * Builds a temporary tree with three real files and two symbolic links made by the external ln
 * command. It points MCRTOOL_LAUNCHED at a file whose appearance shows that a program was started,
 * opens the search window from the main form, and waits for the first index to finish. Tests read
 * the window through helpers: the text box placed after a label, the bottom-docked status label,
 * and the path column of the result list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// File search, opened from the main window, over a small tree with a link to a folder and one to a file.
public class FileSearchTests : IDisposable {
    /// <summary>
    /// tree and launched sit in two separate fresh temporary folders, so launched.txt is never
    /// inside the indexed tree.
    /// </summary>
    string tree = Ui.Temp(), launched = Path.Combine(Ui.Temp(), "launched.txt");
    string a, b, sum;
    MainForm main = new MainForm();
    FileSearchForm form;

    public FileSearchTests() {
        // B.TXT is upper case for the case-insensitive filter, and =sum.txt starts with "=" for
        // the CSV formula check.
        a = Write("a.txt", "abc"); b = Write("sub/B.TXT", "b"); sum = Write("sub/deep/=sum.txt", "=1+2");
        // WaitForExit makes sure both links exist before the index is built; they account for the
        // 2 skipped entries in the status line.
        Process.Start("ln", "-s '" + tree + "/sub' '" + tree + "/link-to-folder'").WaitForExit();
        Process.Start("ln", "-s '" + a + "' '" + tree + "/link-to-file.txt'").WaitForExit();
        Environment.SetEnvironmentVariable("MCRTOOL_LAUNCHED", launched);
        main.Show();
        Ui.Click(main, "Поиск файлов");
        form = Ui.Opened<FileSearchForm>();
        After("Папка:").Text = tree;
        Ui.Click(form, "Построить индекс");
        // Indexing finishes while Until pumps the message loop, so nothing may be read before the
        // status starts with "Индекс:".
        Ui.Until(() => Status.StartsWith("Индекс:"));
    }
    public void Dispose() { Ui.CloseAll(); Directory.Delete(tree, true); }
    string Write(string name, string text) {
        string path = Path.Combine(tree, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }
    /// <summary>
    /// Looks up the label by its text, then takes the control that comes right after it in the same
    /// parent, so this relies on each text box being added directly after its label; anything else
    /// gives an invalid cast.
    /// </summary>
    TextBox After(string label) { Control.ControlCollection c = Ui.Find<Label>(form, l => l.Text == label).Parent.Controls; return (TextBox)c[c.GetChildIndex(Ui.Find<Label>(form, l => l.Text == label)) + 1]; }
    string Status { get { return Ui.Find<Label>(form, l => l.Dock == DockStyle.Bottom).Text; } }
    ListView List { get { return Ui.Find<ListView>(form); } }
    /// <summary>
    /// Column 3 holds the full path, and sorting makes the comparison independent of list order.
    /// </summary>
    IEnumerable<string> Paths { get { return List.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text).OrderBy(p => p); } }
    /// <summary>
    /// The unfiltered list has 3 items, so this wait only ends for a filter that drops at least one
    /// of them.
    /// </summary>
    void Filter(string text) { After("Имя содержит:").Text = text; Ui.Until(() => List.Items.Count < 3); }
    /// <summary>
    /// Single throws unless exactly one row has that path.
    /// </summary>
    void Select(string path) { List.Items.Cast<ListViewItem>().Single(i => i.SubItems[3].Text == path).Selected = true; }

    [Fact]
    public void BuildIndexesEveryRealFileSkipsLinksAndRefusesAMissingFolder() {
        Assert.Equal(new[] { a, b, sum }.OrderBy(p => p), Paths);
        // 3 indexed files and 2 skipped links, followed by a line break and the indexed folder.
        Assert.StartsWith("Индекс: 3 | найдено: 3 | показано: 3 | пропущено/ошибок: 2\r\n" + tree, Status);
        After("Папка:").Text = Path.Combine(tree, "missing");
        Assert.Equal(new[] { "Папка не найдена." }, Ui.Answer(() => Ui.Click(form, "Построить индекс")));
    }

    [Fact]
    public void NameFilterIgnoresCase() {
        Filter("b.txt");
        Assert.Equal(new[] { b }, Paths);
    }

    [Fact]
    public void ShowInFolderStartsExplorerWithTheSelectedFileAndNeedsASelection() {
        Assert.Equal(new[] { "Выберите один файл." }, Ui.Answer(() => Ui.Click(form, "Показать в папке")));
        Select(b);
        Ui.Click(form, "Показать в папке");
        Ui.Until(() => File.Exists(launched));
        Assert.Equal("explorer.exe /select," + b, File.ReadAllText(launched).Trim());
    }

    [Fact]
    public void Sha256ShowsTheHashOfTheSelectedFile() {
        Select(a);
        // done waits for the first message box instead of returning as soon as the click handler
        // returns.
        List<string> shown = Ui.Answer(() => Ui.Click(form, "SHA-256"), done: s => s.Any());
        // The hash is SHA-256 of the three bytes "abc" written to a, after the path and a blank
        // line.
        Assert.Equal(a + "\r\n\r\nba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", shown.Single());
    }

    [Fact]
    public void ExportCsvWritesTheMatchingFilesQuotedAndDefusesAFormula() {
        string target = Path.Combine(Ui.Temp(), "files.csv");
        // "SUM" matches only =sum.txt, regardless of case.
        Filter("SUM");
        Ui.Answer(() => Ui.Click(form, "Экспорт CSV"), file: target, done: _ => File.Exists(target));
        // The name is quoted and given a leading apostrophe in front of "="; Bytes is unquoted 4,
        // the length of "=1+2"; Modified is the local last-write time in round-trip "o" format.
        Assert.Equal(new[] { "Name,Bytes,Modified,Path", "\"'=sum.txt\",4,\"" + File.GetLastWriteTime(sum).ToString("o") + "\",\"" + sum + "\"" },
            File.ReadAllLines(target));
    }
}
