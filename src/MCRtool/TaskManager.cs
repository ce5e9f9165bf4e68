/*
 * Reaches the Task Scheduler service through late-bound COM. Connect creates and connects the
 * Schedule.Service object. Walk recursively collects records for every task in a folder and its
 * subfolders, including hidden ones, and records errors per task or per folder instead of
 * throwing. It releases each COM object it obtains. WithoutEnabled removes the Settings/Enabled
 * element from a task's XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

public class TaskRecord { public string Path, Xml; public bool Enabled; public int State; }

public class TaskStateBackup {
    public string Machine;
    public string Path;
    public string DefinitionXml;
    public bool Enabled;
}

public static class Scheduler {
    /// <summary>
    /// Passed to GetTasks so hidden tasks are included.
    /// </summary>
    private const int TASK_ENUM_HIDDEN = 1;

    public static dynamic Connect() {
        // Falls back to the ProgID lookup, which throws if the service is not registered.
        dynamic service = Activator.CreateInstance(Type.GetType("Schedule.Service") ?? Type.GetTypeFromProgID("Schedule.Service", true));
        service.Connect();
        return service;
    }
    public static void Walk(dynamic folder, List<TaskRecord> tasks, List<string> errors) {
        dynamic list = null, subfolders = null;
        try {
            list = folder.GetTasks(TASK_ENUM_HIDDEN);
            foreach (dynamic task in list) {
                // Stays null if reading Path fails, so that error is listed with an empty prefix.
                string path = null;
                try { path = task.Path; tasks.Add(Read(task)); }
                catch (Exception e) { errors.Add(path + ": " + e.Message); }
                finally { Release(task); }
            }
            subfolders = folder.GetFolders(0);
            foreach (dynamic sub in subfolders) {
                try { Walk(sub, tasks, errors); } finally { Release(sub); }
            }
        } catch (Exception e) { errors.Add(folder.Path + ": " + e.Message); }
        finally { Release(list); Release(subfolders); }
    }
    public static TaskRecord Read(dynamic task) {
        return new TaskRecord { Path = task.Path, Xml = task.Xml, Enabled = task.Enabled, State = (int)task.State };
    }
    public static string WithoutEnabled(string xml) {
        XmlDocument doc = new XmlDocument { XmlResolver = null };
        doc.LoadXml(xml);
        // local-name() matches regardless of the task XML's namespace.
        XmlNode enabled = doc.SelectSingleNode("/*/*[local-name()='Settings']/*[local-name()='Enabled']");
        if (enabled != null) enabled.ParentNode.RemoveChild(enabled);
        return doc.OuterXml;
    }
    /// <summary>
    /// Ignores null and non-COM objects.
    /// </summary>
    public static void Release(object o) {
        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }
}
