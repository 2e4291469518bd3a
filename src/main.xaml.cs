/*
 * Provides a console-style PowerShell panel. Text typed into the input box runs as a script on one
 * PowerShell instance, and everything the script prints is appended to one text buffer, which the
 * console element shows through data binding. Main creates the ps_runspace in its Loaded handler,
 * sends input to Start from the Run button or Shift+Enter, and steps through the History list with
 * the Up and Down keys. ps_runspace runs each script asynchronously, and its stream handlers
 * format each record and append it to buffer, whose setter raises PropertyChanged. Each script
 * ends by printing a prompt line, which the next Start call trims and extends with the echoed
 * command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using UI;

namespace UI.Body.Powershell
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : UserControl
    {
        /// <summary>
        /// Created in UserControl_Loaded and set as the console's DataContext; the handlers below
        /// dereference it, so they rely on Loaded having run.
        /// </summary>
        public ps_runspace psi_;
        public List<ps_runspace> runspace;
        private List<string> psi_data = new List<string>();

        public Main()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the input box's text as a script and clears the box. While a script is running the
        /// click is ignored and the text is kept, since one PowerShell instance runs one script at
        /// a time.
        /// </summary>
        private void Event_PSSate_Start_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (psi_.instance.InvocationStateInfo.State == PSInvocationState.Running)
                return;
            psi_.Start(input.Text);
            this.input.Text = "";
        }

        /// <summary>
        /// Appends a numbered listing of every History entry to the console buffer; it does not
        /// touch a running script.
        /// </summary>
        private void Event_PSSate_Stop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            for (int index = 0; index < psi_.History.Count; index++) {
                // Each entry is numbered by its own position. The start-up empty entry shows as
                // "   0: ".
                psi_.buffer += String.Format("{0,4}: {1}\r\n",index,psi_.History[index]);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            psi_ = new ps_runspace();
            // Binding the console to psi_ means each change to buffer, announced through
            // PropertyChanged, refreshes the shown text.
            this.console.DataContext = psi_;
            // Preloads a sample script. Its write-host lines arrive through the Information stream
            // and its bare string through the output pipeline, and the sleep shows output
            // appearing while the script still runs.
            this.input.Text = "write-host 'Pew Pew'; start-sleep 5; 'Object Data output string'; write-host 'fin'\r\n";
            this.input.Text += "1..5 | % { write-host 'hello world' }\r\n";

        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scroll_sender = sender as ScrollViewer;
            // Only new output, which changes the content's height, snaps the view back to the end,
            // so the newest output stays visible and the user can still scroll back.
            if (e.ExtentHeightChange != 0) scroll_sender.ScrollToEnd();
        }
        /// <summary>
        /// Shift+Enter runs the input, and Up or Down without Shift step through History;
        /// History_POS is -1 when not browsing.
        /// </summary>
        private void Event_input_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                
                    if ("Return" == e.Key.ToString())
                    {
                        // Like the Run button, this does nothing while a script runs, so the typed
                        // text stays in the box; the key is still handled, so no new line is added.
                        e.Handled = true;
                        if (psi_.instance.InvocationStateInfo.State == PSInvocationState.Running)
                            return;
                        psi_.Start(input.Text);
                        // Running ends any browsing, so the next Up starts again from the newest
                        // entry.
                        psi_.History_POS = -1;
                        this.input.Text = "";
                    }
            }
            else if (Keyboard.IsKeyDown(Key.Up))
            {
                    // Starting from -1 begins just past the end. The floor of 2 before the
                    // decrement keeps the position at 1 or more, so entry 0, the empty start-up
                    // entry, is never shown. With History ["", "a", "b"], -1 becomes 3 and then 2,
                    // showing "b"; the next Up shows "a"; further Ups stay on "a".
                    if (psi_.History_POS == -1) psi_.History_POS = psi_.History.Count;
                    if (psi_.History_POS < 2) psi_.History_POS = 2;
                    psi_.History_POS--;
                    // With only the start-up entry (Count 1) the position ends at 1, past the end,
                    // so the box is left unchanged.
                    if (psi_.History_POS > psi_.History.Count - 1) return;
                    input.Text = psi_.History[psi_.History_POS];
                }
                else if(Keyboard.IsKeyDown(Key.Down))
                {
                    // Down does nothing unless browsing, and it stops at the last entry, so
                    // repeated presses keep showing the newest command.
                    if (psi_.History_POS == -1) return;
                    psi_.History_POS++;
                    if (psi_.History_POS > psi_.History.Count - 1) psi_.History_POS = psi_.History.Count - 1;
                    input.Text = psi_.History[psi_.History_POS];
                }
            
        }
        /// <summary>
        /// Wraps one PowerShell instance; buffer holds the whole console text and only grows by
        /// appends, apart from the two characters Start trims.
        /// </summary>
        public class ps_runspace : INotifyPropertyChanged
        {
            public PowerShell instance;
            public event PropertyChangedEventHandler PropertyChanged;
            string stdio;
            public IAsyncResult instance_syncresult;
            public string buffer
            {
                get
                {
                    return stdio;
                }
                set
                {
                    stdio = value;
                    OnPropertyChanged("buffer");
                }
            }
            private PSDataCollection<PSObject> psObjectOutput;
            /// <summary>
            /// Registers each stream handler before the first Start. Start("") then records the
            /// empty first History entry and runs just the prompt script, which prints the first
            /// prompt line.
            /// </summary>
            public ps_runspace()
            {
                instance = System.Management.Automation.PowerShell.Create();
                // stdio starts null, and appending to null yields just this line, so buffer is
                // non-empty before Start trims it.
                buffer += "Copyright (C) 2016 Microsoft Corporation. All rights reserved.\r\n";
                buffer = buffer ?? "";
                History = new List<string>();
                History_POS = -1;
                instance.InvocationStateChanged +=new EventHandler<PSInvocationStateChangedEventArgs>(Event_InvocationStateChanged);
                instance.Streams.Debug.DataAdded +=new EventHandler<DataAddedEventArgs>(Event_Debug_DataAdded);
                instance.Streams.Error.DataAdded +=new EventHandler<DataAddedEventArgs>(Event_Error_DataAdded);
                instance.Streams.Information.DataAdded += new EventHandler<DataAddedEventArgs>(Event_Information_DataAdded);
                instance.Streams.Verbose.DataAdded +=new EventHandler<DataAddedEventArgs>(Event_Verbose_DataAdded);
                psObjectOutput = new PSDataCollection<PSObject>();
                psObjectOutput.DataAdded +=new EventHandler<DataAddedEventArgs>(Event_Object_DataAdded);
                Start("");
            }            
            public void Start(string stdin)
            {
                if (this.instance.InvocationStateInfo.State == PSInvocationState.Running)
                    return;
                // AddScript adds to the existing command list, so clearing it keeps earlier
                // scripts from running again.
                this.instance.Commands.Clear();
                // The prompt is written after the user's script, on its own line; $pwd is read
                // when that line runs, so a cd in the script shows in the new prompt.
                string script = "\r\nwrite-host \"PS $pwd>\"\r\n";
                History.Add(stdin);

                this.instance.AddScript(stdin + script);
                // Removes the "\r\n" that ends the last prompt line and echoes the command after
                // it. With buffer ending "PS C:\>\r\n" and stdin "dir", it ends "PS C:\> dir\r\n".
                // This needs buffer to hold at least two characters.
                buffer = buffer.Substring(0, buffer.Length - 2);
                buffer +=String.Format(" {0}\r\n", stdin);
                // Objects from the output pipeline go to psObjectOutput and are formatted by
                // Event_Object_DataAdded. The other streams are handled by their own DataAdded
                // handlers.
                this.instance.BeginInvoke<PSObject,PSObject>(null, psObjectOutput);
                
            }
            private void Event_Information_DataAdded(object sender, DataAddedEventArgs e)
            {
                InformationRecord line = (sender as PSDataCollection<InformationRecord>)[e.Index];
                // write-host records carry a HostInformationMessage, and its NoNewLine flag (set
                // by -NoNewline) decides whether a line break follows. Other information records
                // are printed with their ToString.
                if (line.MessageData.GetType().ToString() == "System.Management.Automation.HostInformationMessage")
                {
                    HostInformationMessage buff = line.MessageData as HostInformationMessage;
                    buffer += buff.Message.ToString();
                    if (buff.NoNewLine == false) buffer += "\r\n"; 
                    return;
                }
                buffer += String.Format("{0}\r\n", line.ToString());
            }
            ///////////// handlers - start
            
            private void Event_InvocationStateChanged(object sender, PSInvocationStateChangedEventArgs e)
            {
                // A failed script never reaches its own prompt line, so the reason and the prompt
                // are written here.
                if (e.InvocationStateInfo.State != PSInvocationState.Failed) return;
                buffer += String.Format("{0}\r\n", e.InvocationStateInfo.Reason.Message);
                // This prompt ends with "\r\n" like the scripted one, so the next Start trims it
                // the same way.
                buffer += String.Format("PS {0}>\r\n", instance.Runspace.SessionStateProxy.Path.CurrentLocation);
            }
            private void Event_Debug_DataAdded(object sender, DataAddedEventArgs e)
            {
                buffer += "Debug: \r\n";
                buffer += String.Format("{0}\r\n", 
                    (sender as PSDataCollection<DebugRecord>)[e.Index].ToString());
            }
            private void Event_Object_DataAdded(object sender, DataAddedEventArgs e)
            {
                PSObject buff = (sender as PSDataCollection<PSObject>)[e.Index];
                // A $null output has nothing to print.
                if (buff == null) return;
                // Picks a layout by the wrapped object's full type name; any type not listed falls
                // through to PSObject.ToString.
                switch (buff.BaseObject.GetType().ToString())
                {
                    case "System.String":
                        buffer += String.Format("{0}\r\n", 
                            buff.ToString());
                        break;
                    case "System.IO.DirectoryInfo":
                        // The header is written for each directory object, so several directories
                        // repeat it, and the Length column stays blank for them. FileInfo rows get
                        // no header of their own.
                        buffer += String.Format("{0,7}  {1,20}  {2,20}  {3}\r\n", "Mode", "LastWriteTime", "Length", "Name");
                        buffer += String.Format("{0,7}  {1,20}  {2,20}  {3}\r\n", "----", "-------------", "------", "----");
                        System.IO.DirectoryInfo dir = (buff.BaseObject) as System.IO.DirectoryInfo;
                        buffer += String.Format("{0,7}  {1,20}  {2,20}  {3}\r\n", dir.Attributes, dir.LastWriteTime, "", dir.Name);
                        break;
                    case "System.IO.FileInfo":
                        System.IO.FileInfo file = (buff.BaseObject) as System.IO.FileInfo;
                        buffer += String.Format("{0,7}  {1,20}  {2,20}  {3}\r\n", file.Attributes, file.LastWriteTime, file.Length, file.Name);
                        break;
                    default:
                        buffer += String.Format("{0}\r\n",
                            buff.ToString());
                        break;
                }
            }
            private void Event_Verbose_DataAdded(object sender, DataAddedEventArgs e)
            {
                buffer += "Verbose: \r\n";
                buffer += String.Format("{0}\r\n", 
                    (sender as PSDataCollection<VerboseRecord>)[e.Index].ToString());
            }
            private void Event_Error_DataAdded(object sender, DataAddedEventArgs e)
            {
                ErrorRecord record = (sender as PSDataCollection<ErrorRecord>)[e.Index];
                // Rebuilds a PowerShell-style error view from the record's InvocationInfo: command
                // and message, position, the source line, and an underline.
                buffer += String.Format("{0}: {1} \r\n", record.InvocationInfo.MyCommand, record.ToString());
                buffer+= String.Format("At line:{0} char:{1}\r\n", record.InvocationInfo.ScriptLineNumber.ToString(), record.InvocationInfo.OffsetInLine.ToString());
                buffer+= String.Format("+ {0}\r\n",record.InvocationInfo.Line.ToString());
                // Underlines from the error's offset to the end of the line. For a Line of length
                // 9 and OffsetInLine 1, this gives one space, then eight tildes.
                buffer+= String.Format("+{0}{1}\r\n", new string(' ', record.InvocationInfo.OffsetInLine), new string('~', record.InvocationInfo.Line.Length - record.InvocationInfo.OffsetInLine));
                buffer+= String.Format("  + CategoryInfo : {0}\r\n", record.CategoryInfo.ToString());
                buffer+= String.Format("  + FullyQualifiedErrorId : {0}\r\n\r\n", record.FullyQualifiedErrorId.ToString());
            }
///////////// handlers -end
            protected void OnPropertyChanged(string name)
            {
                // Copying the delegate first means the null check and the call use the same
                // subscriber list.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
            /// <summary>
            /// Commands in the order they were run; entry 0 is the empty string from the
            /// constructor's Start call. History_POS is the browsing index, or -1 when not
            /// browsing.
            /// </summary>
            public List<string> History;
            public int History_POS;
        }
    }
}
