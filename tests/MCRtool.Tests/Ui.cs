using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the windows as a user does: buttons by their text, message boxes and file dialogs answered while shown.
public static class Ui {
    public static readonly string Repo = Up(AppDomain.CurrentDomain.BaseDirectory);
    // test.runsettings gives the tests a HOME of their own, for Mono's registry and its file dialogs; these fall back to its Desktop.
    static Ui() {
        if (Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) != "mcrtool-tests-home") throw new InvalidOperationException("Run the tests with test.runsettings.");
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        // Stubs goes first on PATH, so programs the app starts are found there before any
        // installed ones.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
    public static void ClearRegistry() { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software", false); }
    /// <summary>
    /// Walks up from the build output to the first directory that holds stubs, and takes it as the
    /// repository root.
    /// </summary>
    static string Up(string dir) { return Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Up(Path.GetDirectoryName(dir.TrimEnd('/'))); }

    public static T Find<T>(Control root, Func<T, bool> match = null) where T : Control {
        foreach (Control c in root.Controls) {
            T found = c as T != null && (match == null || match((T)c)) ? (T)c : Find(c, match);
            if (found != null) return found;
        }
        return null;
    }
    public static void Click(Control root, string text) { Find<Button>(root, b => b.Text == text).PerformClick(); }
    public static T Opened<T>() where T : Form { return Application.OpenForms.OfType<T>().Last(); }

    // Runs the action, then waits for done, given the texts shown so far. Each message box is answered with the button named
    // answer (else its only one), each file dialog with file, the topmost first. Mono fires no tick while one runs, so a click
    // that may show a dialog of its own is left to the message loop. Returns the texts of the message boxes shown.
    public static List<string> Answer(Action action, string answer = "OK", string file = null, Func<List<string>, bool> done = null) {
        List<string> shown = new List<string>();
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            Form f = Application.OpenForms[Application.OpenForms.Count - 1];
            if (f.GetType().Name == "MessageBoxForm") {
                shown.Add((string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f));
                (Find<Button>(f, b => b.Text == answer) ?? Find<Button>(f)).PerformClick();
            } else if (f.GetType().Name == "DialogForm") {
                ComboBox name = Find<ComboBox>(f, c => c.DropDownStyle == ComboBoxStyle.DropDown);
                // The name is already set, so the posted click is still pending; clicking again
                // would press the button twice.
                if (name.Text == file) return;
                name.Text = file;
                // The click is posted to the message loop, so a message box it raises is answered
                // by later ticks instead of blocking this one.
                f.BeginInvoke(new Action(Find<Button>(f, b => b.Text == "Open" || b.Text == "Save").PerformClick));
            }
        };
        timer.Start();
        // The timer is disposed even on failure, so it cannot answer dialogs in later tests.
        try { action(); Until(() => done == null || done(shown)); } finally { timer.Dispose(); }
        return shown;
    }
    public static void Until(Func<bool> done) {
        DateTime end = DateTime.Now.AddSeconds(30);
        while (!done()) {
            // The wait gives up after 30 seconds.
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            System.Threading.Thread.Sleep(10);
        }
    }
    public static string Temp() { string d = Path.Combine(Path.GetTempPath(), "mcrtool-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    /// <summary>
    /// Copied first, because closing a form removes it from OpenForms while the loop runs.
    /// </summary>
    public static void CloseAll() { foreach (Form f in new ArrayList(Application.OpenForms)) f.Close(); Application.DoEvents(); }
}
