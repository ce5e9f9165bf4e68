/*
 * Builds an in-memory list of the files under a chosen folder on a BackgroundWorker, then filters
 * it by name on the UI thread and offers Explorer reveal, SHA-256 and CSV export for the results.
 * Build checks the folder, disables the controls and starts the worker. DoWork walks the folders
 * depth-first, skips reparse points and counts failures, then returns an object array that
 * RunWorkerCompleted unpacks into index, skipped, partial and indexedRoot. Render and Export both
 * read index through Matches. Typing in the filter re-renders only after a 200 ms pause, and the
 * closing flag keeps late callbacks away from a closed form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Holds one file's details as they were when indexed. Path is the full path used by Reveal, Hash
/// and Export.
/// </summary>
public class FileRecord { public string Name, Path; public long Size; public DateTime Modified; }
public class FileSearchForm : Form {
    /// <summary>
    /// Stops the walk once this many records are collected, and the result is then marked partial.
    /// </summary>
    private const int MaxIndex = 250000;
    /// <summary>
    /// Limits only the rows added to the ListView; Render still counts every match.
    /// </summary>
    private const int MaxVisible = 5000;
    /// <summary>
    /// Replaced as a whole when indexing completes and never changed during a walk, so filtering
    /// while indexing still reads the previous index.
    /// </summary>
    private List<FileRecord> index = new List<FileRecord>();
    private TextBox root = new TextBox { Width = 300 };
    private TextBox filter = new TextBox { Width = 250 };
    private Button start, cancel;
    private ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    private Label status = new Label { Dock = DockStyle.Bottom, Height = 50 };
    private BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
    /// <summary>
    /// A Windows Forms timer, so Tick and the Render it calls run on the UI thread.
    /// </summary>
    private Timer debounce = new Timer { Interval = 200 };
    /// <summary>
    /// These four fields are set only in RunWorkerCompleted, and only when the walk ended without
    /// an exception.
    /// </summary>
    private string indexedRoot = "";
    private int skipped;
    private bool partial;
    private bool closing;

    public FileSearchForm() {
        Text = "MCRtool — поиск файлов"; Size = new Size(1050, 650); MinimumSize = new Size(800, 500); Font = new Font("Segoe UI", 10f);
        FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(8) };
        p.Controls.Add(new Label { Text = "Папка:", AutoSize = true }); root.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); p.Controls.Add(root);
        Button browse = Button(p, "Выбрать", () => { using (FolderBrowserDialog d = new FolderBrowserDialog()) if (d.ShowDialog() == DialogResult.OK) root.Text = d.SelectedPath; });
        start = Button(p, "Построить индекс", Build); cancel = Button(p, "Остановить", delegate { worker.CancelAsync(); }); cancel.Enabled = false;
        p.Controls.Add(new Label { Text = "Имя содержит:", AutoSize = true }); p.Controls.Add(filter);
        Button(p, "Показать в папке", Reveal); Button(p, "SHA-256", Hash); Button(p, "Экспорт CSV", Export);
        list.Columns.Add("Имя", 220); list.Columns.Add("Размер, байт", 110); list.Columns.Add("Изменён", 155); list.Columns.Add("Полный путь", 500);
        Controls.Add(list); Controls.Add(status); Controls.Add(p);
        // Restarting the timer on each keystroke means Render runs once, 200 ms after the last
        // change.
        filter.TextChanged += delegate { debounce.Stop(); debounce.Start(); };
        debounce.Tick += delegate { debounce.Stop(); Render(); };
        list.DoubleClick += delegate { Safe(Reveal); };
        // Runs on a pool thread, so it touches no controls and uses only its argument, locals and
        // worker's cancellation flag.
        worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
            string startRoot = (string)args.Argument;
            List<FileRecord> found = new List<FileRecord>();
            // An explicit stack replaces recursion, and popping the newest folder first gives
            // depth-first order.
            Stack<string> folders = new Stack<string>();
            folders.Push(startRoot);
            int bad = 0;
            bool limited = false;
            // The walk stops when no folders remain, when cancellation is requested, or when
            // MaxIndex is reached.
            while (folders.Count > 0 && !worker.CancellationPending && !limited) {
                string folder = folders.Pop();
                try {
                    // Reparse points (symbolic links, junctions) are counted as skipped and never
                    // descended into. If the start folder is one, the index ends up empty.
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) { bad++; continue; }
                    foreach (string f in Directory.EnumerateFiles(folder)) {
                        if (worker.CancellationPending) break;
                        try {
                            FileInfo info = new FileInfo(f);
                            // Linked files are skipped the same way, so only ordinary files are
                            // recorded.
                            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) { bad++; continue; }
                            found.Add(new FileRecord { Name = info.Name, Path = info.FullName, Size = info.Length, Modified = info.LastWriteTime });
                        } catch (IOException) { bad++; } catch (UnauthorizedAccessException) { bad++; }
                        // Reaching the cap also stops subfolders from being pushed and ends the
                        // outer loop.
                        if (found.Count >= MaxIndex) { limited = true; break; }
                        // Reports only at multiples of 1000, for example at 1000 and 2000 records,
                        // to keep UI updates infrequent.
                        if (found.Count % 1000 == 0) worker.ReportProgress(0, found.Count);
                    }
                    // A failure in GetAttributes or in either enumeration counts once for the
                    // whole folder, and its remaining files or subfolders are lost.
                    if (!limited && !worker.CancellationPending)
                        foreach (string sub in Directory.EnumerateDirectories(folder)) folders.Push(sub);
                } catch (IOException) { bad++; } catch (UnauthorizedAccessException) { bad++; }
            }
            // args.Cancel is never set, so a cancelled walk still delivers its partial result. The
            // element order must match the unpacking in RunWorkerCompleted.
            args.Result = new object[] { found, bad, limited || worker.CancellationPending, startRoot };
        };
        // UserState is the boxed record count passed to ReportProgress.
        worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) { if (!closing) status.Text = "Индексирование: " + args.UserState + " файлов. Фильтр использует предыдущий индекс до завершения."; };
        worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
            // Once the form is closing, its controls may already be disposed, so nothing is
            // updated.
            if (closing) return;
            start.Enabled = true; cancel.Enabled = false; root.Enabled = true; browse.Enabled = true;
            // Error is set for exceptions DoWork did not catch. The previous index is then kept.
            if (args.Error != null) { MessageBox.Show(args.Error.Message, "Ошибка поиска"); return; }
            object[] r = (object[])args.Result;
            index = (List<FileRecord>)r[0]; skipped = (int)r[1]; partial = (bool)r[2]; indexedRoot = (string)r[3];
            Render();
        };
        FormClosing += delegate {
            closing = true; worker.CancelAsync(); debounce.Stop();
        };
        status.Text = "Индекс хранится в памяти. Выберите папку и начните обход. Символические ссылки и точки соединения пропускаются.";
    }
    /// <summary>
    /// Wraps every click handler in Safe and returns the button so callers can enable or disable
    /// it.
    /// </summary>
    private Button Button(FlowLayoutPanel p, string title, Action action) {
        Button b = new Button { Text = title, AutoSize = true };
        b.Click += delegate { Safe(action); };
        p.Controls.Add(b);
        return b;
    }
    /// <summary>
    /// Shows any exception as a message box, so actions report user errors such as a bad folder or
    /// no selection by throwing.
    /// </summary>
    private void Safe(Action action) {
        try { action(); } catch (Exception e) { MessageBox.Show(e.Message, "MCRtool", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    /// <summary>
    /// Does nothing while a walk is running. GetFullPath and the existence check throw for bad
    /// input, and Safe displays the message.
    /// </summary>
    private void Build() {
        if (worker.IsBusy) return;
        string folder = Path.GetFullPath(root.Text.Trim());
        if (!Directory.Exists(folder)) throw new IOException("Папка не найдена.");
        start.Enabled = false; cancel.Enabled = true; root.Enabled = false;
        // Finds the folder-browse button by its caption, so changing that caption in the
        // constructor breaks this lookup.
        foreach (Control c in start.Parent.Controls) if (c.Text == "Выбрать") c.Enabled = false;
        status.Text = "Индексирование…";
        worker.RunWorkerAsync(folder);
    }
    /// <summary>
    /// An empty filter matches every name, because IndexOf returns 0 for an empty string.
    /// </summary>
    private bool Matches(FileRecord f) {
        return f.Name.IndexOf(filter.Text, StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private void Render() {
        // BeginUpdate suspends redrawing while up to MaxVisible rows are rebuilt from scratch.
        list.BeginUpdate(); list.Items.Clear(); int matched = 0;
        foreach (FileRecord f in index) if (Matches(f)) {
            matched++;
            if (list.Items.Count < MaxVisible) {
                // Tag keeps the record so Selected can return it without parsing the row text.
                ListViewItem item = new ListViewItem(new string[] { f.Name, f.Size.ToString(), f.Modified.ToString("yyyy-MM-dd HH:mm:ss"), f.Path }) { Tag = f };
                list.Items.Add(item);
            }
        }
        list.EndUpdate();
        // The status is updated only when idle, so progress text is not overwritten by a re-render
        // during indexing.
        if (!worker.IsBusy) status.Text = "Индекс: " + index.Count + " | найдено: " + matched + " | показано: " + list.Items.Count + " | пропущено/ошибок: " + skipped + (partial ? " | НЕПОЛНЫЙ (остановка или лимит 250 000)" : "") + "\r\n" + indexedRoot + " — изменения на диске появятся после повторного индексирования.";
    }
    /// <summary>
    /// Throws unless exactly one row is selected. Because MultiSelect is off, in practice this
    /// means none.
    /// </summary>
    private FileRecord Selected() {
        if (list.SelectedItems.Count != 1) throw new InvalidOperationException("Выберите один файл.");
        return (FileRecord)list.SelectedItems[0].Tag;
    }
    private void Reveal() {
        string path = Selected().Path;
        // The explorer /select switch opens the parent folder with the file highlighted. The path
        // is quoted to survive spaces.
        Process.Start(new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
    }
    private void Hash() {
        string path = Selected().Path;
        // A new worker is created for each click, so several hashes can run at once. Each one
        // disposes itself on completion.
        BackgroundWorker hashWorker = new BackgroundWorker();
        status.Text = "Вычисление SHA-256: " + path;
        hashWorker.DoWork += delegate(object sender, DoWorkEventArgs args) {
            // FileShare.Read lets other programs keep reading the file while it is being hashed.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) args.Result = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        };
        hashWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
            // Error carries exceptions from DoWork, such as a file deleted or locked since
            // indexing.
            if (!closing) MessageBox.Show(args.Error == null ? path + "\r\n\r\n" + args.Result : args.Error.Message, "SHA-256");
            hashWorker.Dispose();
        };
        hashWorker.RunWorkerAsync();
    }
    /// <summary>
    /// Prefixes an apostrophe to values starting with a formula or control character so
    /// spreadsheets treat them as text, then doubles quotes. For example, =SUM becomes "'=SUM" and
    /// a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) {
        if (s.Length > 0 && "=+-@\t\r\n".IndexOf(s[0]) >= 0) s = "'" + s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }
    private void Export() {
        using (SaveFileDialog s = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "MCRtool-files.csv" })
        if (s.ShowDialog() == DialogResult.OK) using (StreamWriter w = new StreamWriter(s.FileName, false, new UTF8Encoding(true))) {
            w.WriteLine("Name,Bytes,Modified,Path");
            foreach (FileRecord f in index) if (Matches(f))
                w.WriteLine(Csv(f.Name) + "," + f.Size + "," + Csv(f.Modified.ToString("o")) + "," + Csv(f.Path));
        }
    }
}
