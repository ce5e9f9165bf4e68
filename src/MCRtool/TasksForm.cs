/*
 * Lists Windows scheduled tasks, hidden ones included, and lets the user enable or disable one
 * task, export its XML, or apply a saved state again. A BackgroundWorker reads every task through
 * Scheduler into rows, and Render fills the ListView from rows using the filter box. Toggle and
 * Restore both go through Change, which re-reads the task, checks it against an expected
 * definition, asks for confirmation, writes a backup file with SaveState, and only then sets
 * Enabled. Each Scheduler connection is opened per operation and released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
public class TasksForm : Form {
 /// <summary>
 /// Set when the form starts closing, so the completion handler stops touching controls that are
 /// being torn down.
 /// </summary>
 bool closing;
 ListView list = new ListView{Dock=DockStyle.Fill,View=View.Details,FullRowSelect=true,MultiSelect=false};
 TextBox detail = new TextBox{Dock=DockStyle.Bottom,Height=190,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false};
 TextBox filter = new TextBox{Width=250};
 Label status = new Label{Dock=DockStyle.Bottom,Height=45};
 /// <summary>
 /// Holds the last successful read, unfiltered; filter changes re-render from it without reading
 /// the tasks again.
 /// </summary>
 List<TaskRecord> rows=new List<TaskRecord>();
 BackgroundWorker worker=new BackgroundWorker();
 /// <summary>
 /// Backups go here, next to the executable, and Restore's file dialog opens here.
 /// </summary>
 string data=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"MCRtool-data","tasks");

 public TasksForm(){
  Text="MCRtool — планировщик заданий";Size=new Size(1050,730);MinimumSize=new Size(850,550);Font=new Font("Segoe UI",10);
  FlowLayoutPanel t=new FlowLayoutPanel{Dock=DockStyle.Top,Height=90,Padding=new Padding(8)};
  Button(t,"Обновить",RefreshTasks);t.Controls.Add(filter);
  Button(t,"Отключить",()=>Toggle(false));Button(t,"Включить",()=>Toggle(true));Button(t,"Экспорт XML",Export);Button(t,"Восстановить состояние",Restore);
  Button(t,"Открыть системный редактор",()=>Process.Start(new ProcessStartInfo{FileName=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"mmc.exe"),Arguments="taskschd.msc",UseShellExecute=true}));
  list.Columns.Add("Путь задания",650);list.Columns.Add("Включено",100);list.Columns.Add("Состояние",140);Controls.Add(list);Controls.Add(detail);Controls.Add(status);Controls.Add(t);
  filter.TextChanged+=delegate{Render();};
  list.SelectedIndexChanged+=delegate{detail.Text=list.SelectedItems.Count==1?((TaskRecord)list.SelectedItems[0].Tag).Xml:"";};
  // Runs off the UI thread and touches no controls; it returns {tasks, errors} in that order,
  // which the completion handler unpacks by position.
  worker.DoWork+=delegate(object sender,DoWorkEventArgs args){
   dynamic service=null,folder=null;
   try{service=Scheduler.Connect();folder=service.GetFolder("\\");List<TaskRecord> tasks=new List<TaskRecord>();List<string> errors=new List<string>();Scheduler.Walk(folder,tasks,errors);args.Result=new object[]{tasks,errors};}
   finally{Scheduler.Release(folder);Scheduler.Release(service);}};
  worker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs args){
   if(closing)return;
   // On failure the previous rows and list stay as they were.
   if(args.Error!=null){status.Text="Ошибка: "+args.Error.Message;return;}
   object[] result=(object[])args.Result;rows=(List<TaskRecord>)result[0];List<string> errors=(List<string>)result[1];
   Render();status.Text="Заданий: "+rows.Count+" | ошибок доступа: "+errors.Count+". Отключение не останавливает уже запущенное задание.";
   if(errors.Count>0)detail.Text=string.Join(Environment.NewLine,errors.ToArray());};
  Shown+=delegate{RefreshTasks();};
  FormClosing+=delegate{closing=true;};}

 void Button(FlowLayoutPanel p,string title,Action action){
  Button b=new Button{Text=title,AutoSize=true};
  // Exceptions thrown by any toolbar action, such as Selected's "choose one task", appear as a
  // message box instead of escaping the click handler.
  b.Click+=delegate{try{action();}catch(Exception ex){MessageBox.Show(ex.Message,"MCRtool",MessageBoxButtons.OK,MessageBoxIcon.Error);}};
  p.Controls.Add(b);}

 void RefreshTasks(){
  // RunWorkerAsync throws while the worker is busy, so a second refresh during a read is silently
  // dropped.
  if(worker.IsBusy)return;
  status.Text="Чтение заданий, включая скрытые…";worker.RunWorkerAsync();}

 void Render()
 {
  list.BeginUpdate();
  list.Items.Clear();
  foreach(var r in rows)
  {
   // This is a case-insensitive substring match, and an empty filter matches every path because
   // IndexOf("") returns 0.
   if(r.Path.IndexOf(filter.Text,StringComparison.OrdinalIgnoreCase)>=0)
   {
    ListViewItem i=new ListViewItem(new string[]{r.Path,r.Enabled?"Да":"Нет",State(r.State)});
    i.Tag=r;
    list.Items.Add(i);
   }
  }
  list.EndUpdate();
 }
 /// <summary>
 /// Maps the numeric task state to a label: for example, 4 gives "Выполняется", and 0 or 5 fall
 /// through to "Неизвестно".
 /// </summary>
 static string State(int s){return s==1?"Отключено":s==2?"В очереди":s==3?"Готово":s==4?"Выполняется":"Неизвестно";}
 TaskRecord Selected(){if(list.SelectedItems.Count!=1)throw new InvalidOperationException("Выберите одно задание.");return (TaskRecord)list.SelectedItems[0].Tag;}
 /// <summary>
 /// CreateNew refuses to overwrite, and the GUID keeps two saves in the same second from colliding.
 /// The path left in status.Text is repeated in Change's success message.
 /// </summary>
 void SaveState(TaskRecord r){Directory.CreateDirectory(data);string path=Path.Combine(data,"task-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".mcrtask");using(FileStream s=new FileStream(path,FileMode.CreateNew))new XmlSerializer(typeof(TaskStateBackup)).Serialize(s,new TaskStateBackup{Machine=Environment.MachineName,Path=r.Path,Enabled=r.Enabled,DefinitionXml=r.Xml});status.Text="Копия состояния: "+path;}
 /// <summary>
 /// The definitions are compared only after WithoutEnabled, so a list or backup snapshot still
 /// matches when only the enabled flag differs. The second Read catches edits made while the dialog
 /// was open. Enabled is read back after being set to confirm the change. The refresh after finally
 /// runs only on success; early returns and exceptions skip it.
 /// </summary>
 void Change(string path,bool enabled,string expectedXml){dynamic service=null,folder=null,task=null;try{service=Scheduler.Connect();folder=service.GetFolder("\\");task=folder.GetTask(path);TaskRecord current=Scheduler.Read(task);if(Scheduler.WithoutEnabled(current.Xml)!=Scheduler.WithoutEnabled(expectedXml))throw new InvalidOperationException("Задание изменилось. Обновите список и проверьте его определение.");if(current.Enabled==enabled){MessageBox.Show("Задание уже в выбранном состоянии.");return;}if(MessageBox.Show(path+"\r\n"+(enabled?"Включить":"Отключить")+" задание? Будет сохранена копия текущего состояния.","MCRtool",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;TaskRecord latest=Scheduler.Read(task);if(latest.Xml!=current.Xml||latest.Enabled!=current.Enabled)throw new InvalidOperationException("Задание изменилось во время подтверждения. Обновите список.");SaveState(latest);task.Enabled=enabled;if(((bool)task.Enabled)!=enabled)throw new IOException("Проверка состояния не пройдена.");MessageBox.Show("Состояние изменено.\r\n"+status.Text,"MCRtool");}
 finally{Scheduler.Release(task);Scheduler.Release(folder);Scheduler.Release(service);}RefreshTasks();}
 /// <summary>
 /// The XML shown in the list is the expected definition, so a task edited since the last refresh
 /// is refused.
 /// </summary>
 void Toggle(bool enabled){TaskRecord r=Selected();Change(r.Path,enabled,r.Xml);}
 void Export(){TaskRecord r=Selected();using(SaveFileDialog d=new SaveFileDialog{Filter="Task XML (*.xml)|*.xml",FileName="task.xml"})if(d.ShowDialog()==DialogResult.OK)File.WriteAllText(d.FileName,r.Xml,System.Text.Encoding.Unicode);}
 /// <summary>
 /// Only backups from this machine name, with a path and definition, are accepted. The backup's
 /// definition then becomes Change's expected XML, so the restore fails if the task was redefined
 /// since the backup.
 /// </summary>
 void Restore(){using(OpenFileDialog d=new OpenFileDialog{Filter="MCRtool task state (*.mcrtask)|*.mcrtask",InitialDirectory=data})if(d.ShowDialog()==DialogResult.OK){TaskStateBackup b;XmlReader reader=XmlReader.Create(d.FileName,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4194304});try{b=(TaskStateBackup)new XmlSerializer(typeof(TaskStateBackup)).Deserialize(reader);}finally{reader.Dispose();}if(b.Machine!=Environment.MachineName||String.IsNullOrEmpty(b.Path)||String.IsNullOrEmpty(b.DefinitionXml))throw new InvalidOperationException("Копия другого компьютера или неверный формат.");Change(b.Path,b.Enabled,b.DefinitionXml);}}
}
