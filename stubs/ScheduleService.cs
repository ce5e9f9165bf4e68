// Stand-in for the Windows Task Scheduler service (COM "Schedule.Service"), which Mono cannot activate.
// Compiled only on builds that are not on Windows; Scheduler uses it in place of the COM object.
// It holds only the members MCRtool calls. Its tasks are the .xml files under the folder that
// MCRTOOL_TASKS names: a subfolder is a task folder, and a task's path is \Folder\Name without .xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Schedule {
    public class Service {
        private string root;
        public void Connect() {
            root = Environment.GetEnvironmentVariable("MCRTOOL_TASKS");
            if (!Directory.Exists(root)) throw new DirectoryNotFoundException("MCRTOOL_TASKS: папка заданий не найдена: " + root);
        }
        public TaskFolder GetFolder(string path) { return new TaskFolder(root, path); }
    }
    public class TaskFolder {
        private string root, dir;
        public string Path { get; private set; }
        public TaskFolder(string root, string path) {
            this.root = root;
            Path = path;
            dir = Local(path);
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(path);
        }
        private string Local(string path) { return System.IO.Path.Combine(root, path.Trim('\\').Replace('\\', System.IO.Path.DirectorySeparatorChar)); }
        private string Child(string name) { return Path.TrimEnd('\\') + "\\" + name; }
        public List<TaskFolder> GetFolders(int flags) {
            List<TaskFolder> folders = new List<TaskFolder>();
            foreach (string d in Directory.GetDirectories(dir)) folders.Add(new TaskFolder(root, Child(System.IO.Path.GetFileName(d))));
            return folders;
        }
        public List<RegisteredTask> GetTasks(int flags) {
            List<RegisteredTask> tasks = new List<RegisteredTask>();
            foreach (string f in Directory.GetFiles(dir, "*.xml")) {
                RegisteredTask task = new RegisteredTask(Child(System.IO.Path.GetFileNameWithoutExtension(f)), f);
                if ((flags & 1) != 0 || !task.Hidden) tasks.Add(task);
            }
            return tasks;
        }
        public RegisteredTask GetTask(string path) {
            string file = Local(path) + ".xml";
            if (!File.Exists(file)) throw new FileNotFoundException("Задание не найдено: " + path);
            return new RegisteredTask(path, file);
        }
    }
    public class RegisteredTask {
        private string file;
        public string Path { get; private set; }
        public RegisteredTask(string path, string file) { Path = path; this.file = file; }
        public string Xml { get { return File.ReadAllText(file); } }
        /// <summary>
        /// State here is only ever 3 (ready) or 1 (disabled), derived from Enabled; the real
        /// service also reports running, queued and unknown states.
        /// </summary>
        public int State { get { return Enabled ? 3 : 1; } }
        internal bool Hidden {
            get { try { return Setting(Load(), "Hidden").InnerText.Trim() == "true"; } catch (XmlException) { return false; } }
        }
        public bool Enabled {
            get { return Setting(Load(), "Enabled").InnerText.Trim() != "false"; }
            set { XmlDocument doc = Load(); Setting(doc, "Enabled").InnerText = value ? "true" : "false"; doc.Save(file); }
        }
        private XmlDocument Load() {
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.Load(file);
            return doc;
        }
        private static XmlNode Setting(XmlDocument doc, string name) {
            XmlNode settings = doc.SelectSingleNode("/*/*[local-name()='Settings']");
            if (settings == null) throw new XmlException("Нет элемента Settings.");
            XmlNode node = settings.SelectSingleNode("*[local-name()='" + name + "']");
            if (node == null) node = settings.PrependChild(doc.CreateElement(name, settings.NamespaceURI));
            return node;
        }
    }
}
