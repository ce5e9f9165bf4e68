using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

public class TaskRecord { public string Path, Xml; public bool Enabled; public int State; }

public class TaskStateBackup {
    public string Machine;
    public string Path;
    public string DefinitionXml;
    public bool Enabled;
}
