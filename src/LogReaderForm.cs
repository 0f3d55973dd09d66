/*
 * Hosts the log reader control inside a document window of the plugin host and connects the two.
 * CreateLogReaderDocument either reactivates the single document whose Guid is kept in a static
 * field or creates and registers a new one, gives it a connection converted from the host's
 * current connection, and starts a log read. The public action methods pass an ActionCode to the
 * hosted control, and their Idle partners set menu item state from the control's answers.
 * Connections go into the control as ConnectParams and come back from the undo/redo wizard, where
 * they are matched against the host's open connections before a generated script opens in an
 * editor.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Resources;
using System.Windows.Forms;

using DevExpress.XtraPrinting;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraGrid;
using DevExpress.XtraBars;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.UI;
using Quest.LogReader.SqlServer.UI.Wizards;

using Quest.Toad.Plugin;
using Quest.Toad.Db;
using Quest.Toad.Gui;
using Quest.Toad.Notification;
using Quest.Toad.Trl;

namespace Quest.LogReader.SqlServer.Wrapper
{
    /// <summary>
    /// Summary description for LogReaderForm.
    /// </summary>
    public class LogReaderForm : DocumentForm
    {
        #region "Plugin DLL Header"

        #region "Form Override"
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
        }

        #endregion

        #region "Trl Document Handler"

        /// <summary>
        /// Entry point used when the host opens the log reader, optionally with trace items. If a
        /// document with the stored m_controlGUID is still among MainForm.Documents, it is
        /// activated and reused; otherwise a new one is added and its Guid stored. A log read
        /// starts for a new document, but for a reused one only when a current connection exists
        /// and TrlArray is non-empty, so reactivating without trace items keeps the existing view.
        /// </summary>
        public static DocumentForm CreateLogReaderDocument(object sender, ITrl[] TrlArray)
        {
            bool bViewLog = false;
            bool bCreate  = false;

            LogReaderForm doc = null;

            // Guid.Empty means no document has been created yet; a stored Guid whose document has
            // since closed finds no match and falls through to creation.
            if (m_controlGUID != Guid.Empty)
            {
                foreach(DocumentForm doc2 in Plugin.MainForm.Documents)
                {
                    if ( doc2.Guid == m_controlGUID && doc2 is LogReaderForm ) 
                    {
                        doc = (LogReaderForm)doc2;
                        Plugin.MainForm.ActiveDocument = doc;
                        break;
                    }
                }
            }

            if (doc == null)
            {
                doc = new LogReaderForm();
                Plugin.MainForm.AddDocument(doc);
                m_controlGUID  = doc.Guid;

                bCreate = true;
            }

            ConnectParams cp = null;

            if(Plugin.CurrentConnection != null) 
            {
                cp = LogReaderForm.convertConnection(Plugin.CurrentConnection.ConnectOptions);

                // Only the first trace item is used; its Parser.Schema, when not null, replaces
                // the database of the converted connection.
                if(TrlArray != null && TrlArray.Length > 0) 
                {
                    ITrl trl = TrlArray[0];
                    if(trl.Parser.Schema != null) 
                    {
                        cp.Database = trl.Parser.Schema;
                    }

                    bViewLog = true;
                }

                // For a new document this repeats the constructor's SetConnection, but a reused
                // document needs it to pick up the current connection and any database taken from
                // the trace item.
                doc.m_control.SetConnection(cp);
            }

            if(bCreate || bViewLog )
            {
                doc.ReadLogFile();
            }

            return (doc);
        }

        #endregion


        /// <summary>
        /// Runs once before the class is first used, so the Settings flag is set and the help
        /// handler subscribed a single time however many documents are created.
        /// </summary>
        static LogReaderForm()
        {
            Settings.IsPlugin = true;
            Settings.HelpRequested += new Settings.HelpRequestEventHandler(Settings_HelpRequested);        
        }

        #endregion

        #region "Methods"

        /// <summary>
        /// Shows help requested through Settings from LogReader.chm and marks the request handled.
        /// An empty page falls back to the general log reader page, and every leading slash is
        /// removed, so "//SQL_Server/x.htm" becomes "SQL_Server/x.htm".
        /// </summary>
        static void Settings_HelpRequested(object sender, Settings.HelpRequestEventArgs e)
        {
            string helpPage = e.HelpPage;
            if (helpPage == string.Empty)
            {
                helpPage = "SQL_Server/Log_Reader.htm";
            }
            while (helpPage.StartsWith("/"))
            {
                helpPage = helpPage.Remove(0, 1);            
            }
            Plugin.ShowTopic(helpPage, "LogReader.chm", true);
            e.Handled = true;

        }
        #endregion

        #region "Class Private Members"

        private MainContainerControlPlugin  m_control;
        private string                      currentDb = string.Empty;

        private string                      m_key = string.Empty;
        private static ListDictionary       m_docs = new ListDictionary();
        private string                      m_currentMode = string.Empty;
        /// <summary>
        /// Static, so shared by every instance; it holds the Guid of the one document
        /// CreateLogReaderDocument reuses.
        /// </summary>
        private static Guid                 m_controlGUID = Guid.Empty;

        #endregion

        /// <summary>
        /// Settings.RegisteredServers is rebuilt on every construction: it is cleared, then
        /// refilled from the host's available connections whose provider type is "sqlserver" in any
        /// letter case, skipping entries that Contains already reports as present.
        /// </summary>
        public LogReaderForm()
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();
            helpTopicProvider.SetHelpFile(this, "LogReader.chm");
            helpTopicProvider.SetHelpTopic(this, "SQL_Server/Log_Reader.htm");

            m_control = new MainContainerControlPlugin();
            m_control.Dock = DockStyle.Fill;
            this.Controls.Add(m_control);

            // Both events go to one handler, which acts only when the mode name changed, so action
            // changes within one mode leave the help topic alone.
            this.m_control.ActionsChanged += new EventHandler(m_control_ModeChanged);
            this.m_control.ModeChanged += new EventHandler(m_control_ModeChanged);

            this.Caption  = " ";
            this.FileName = null;

            //Adding Connection to Settings
            Settings.RegisteredServers.Clear();
            
            ConnectParams cp;
            foreach(IConnectMediator mediator in Plugin.AvailableConnections)
            {
                if (mediator.ProviderType.ToLower() == "sqlserver")
                {
                    cp = LogReaderForm.convertConnection(mediator);
                    if (!Settings.RegisteredServers.Contains(cp))
                    {
                        Settings.RegisteredServers.Add(cp);
                    }
                }
            }
            
            if(Plugin.CurrentConnection != null) 
            {
                m_control.SetConnection(convertConnection(Plugin.CurrentConnection.ConnectOptions));
            }

            // Scripts produced by the undo/redo wizard arrive through this event and are opened in
            // a host editor by control_ShowGeneratedSql.
            m_control.ShowGeneratedSql += new Quest.LogReader.SqlServer.UI.Wizards.UndoRedoWizard.ShowGeneratedSqlEventHandler(control_ShowGeneratedSql);
        }

        /// <summary>
        /// Keeps the form's help topic in step with the control's mode. Nothing happens while
        /// ShowMode is null; the mode's help page gets the same empty fallback and leading-slash
        /// stripping as Settings_HelpRequested.
        /// </summary>
        private void m_control_ModeChanged(object sender, EventArgs e)
        {
            if (m_control.ShowMode != null)
            {
                if (m_currentMode != m_control.ShowMode.ModeName)
                {
                    m_currentMode = m_control.ShowMode.ModeName;

                    string helpPage = m_control.ModeHelpPage;
                    if (helpPage == string.Empty)
                    {
                        helpPage = "SQL_Server/Log_Reader.htm";
                    }
                    while (helpPage.StartsWith("/"))
                    {
                        helpPage = helpPage.Remove(0, 1);            
                    }
                    helpTopicProvider.SetHelpTopic(this, helpPage);
                }
            }            
        }

        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(LogReaderForm));
            this.ClientSize = new System.Drawing.Size(616, 485);
            this.helpTopicProvider.SetHelpFile(this, "");
            this.helpTopicProvider.SetHelpTopic(this, "");
            this.Name       = "LogReaderForm";
        }

        #region "Log Reader Action Code wrappers"

        public void ReadLogFile()
        {
            m_control.ExecuteAction(ActionCode.ReadLogFile);
        }

        /* -- actions shown on menu */

        public void UndoRedoWizard()
        {
            m_control.ExecuteAction(ActionCode.UndoRedoWizard);
        }
        

        public void RestoreTableWizard()
        {
            m_control.ExecuteAction(ActionCode.RestoreTableWizard);
        }

        public void TableHistoryWizard()
        {
            m_control.ExecuteAction(ActionCode.TableHistoryWizard);
        }


        /// <summary>
        /// Each Idle method enables its item only when ValidateAction accepts the matching
        /// ActionCode.
        /// </summary>
        public void UndoRedoWizardIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.UndoRedoWizard);
        }
        
        public void RestoreTableWizardIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.RestoreTableWizard);
        }

        public void TableHistoryWizardIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.TableHistoryWizard);
        }

        /// <summary>
        /// Toggles the filter panel; does nothing when the control reports no filter.
        /// </summary>
        public void AdvancedFilter()
        {
            if (m_control.HasFilter)
            {
                m_control.ShowFilter = !m_control.ShowFilter;
            }
        }

        /// <summary>
        /// Disables the item and returns when no filter exists; otherwise makes it a checkable item
        /// whose value mirrors ShowFilter, so the menu shows whether the panel is open.
        /// </summary>
        public void FilterIdle(ActionItem item)
        {
            item.Enabled = m_control.HasFilter;
            if (!item.Enabled)
            {
                return;
            }

            if (item.ItemType != ActionItemTypeEnum.OneChecked)
            {
                item.ItemType = ActionItemTypeEnum.OneChecked;
            }

            if (item.Enabled && m_control.HasFilter)
            {
                item.EditValue = m_control.ShowFilter;
            }
            return;
        }

        public void AdvancedGrouping()
        {
            if (m_control.HasGrouping)
            {
                m_control.ShowGrouping = !m_control.ShowGrouping;
            }
        }

        /// <summary>
        /// Same pattern as FilterIdle, driven by HasGrouping and ShowGrouping.
        /// </summary>
        public void GroupingIdle(ActionItem item)
        {
            item.Enabled = m_control.HasGrouping;
            if (!item.Enabled)
            {
                return;
            }

            if (item.ItemType != ActionItemTypeEnum.OneChecked)
            {
                item.ItemType = ActionItemTypeEnum.OneChecked;
            }

            if (item.Enabled && m_control.HasGrouping)
            {
                item.EditValue = m_control.ShowGrouping;
            }
            return;
        }
        #region "RefreshLog"

        public void RefreshLog()
        {
            m_control.ExecuteAction(ActionCode.RefreshLog);
        }

        public void RefreshLogIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.RefreshLog);
        }
        #endregion 


        #region "TraceStart"

        public void TraceStart()
        {
            m_control.ExecuteAction(ActionCode.TraceStart);
        }

        public void TraceStartIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.TraceStart);
        }
        #endregion 

        #region "TraceStop"

        public void TraceStop()
        {
            m_control.ExecuteAction(ActionCode.TraceStop);
        }

        public void TraceStopIdle(ActionItem item)
        {
            item.Enabled = m_control.ValidateAction(ActionCode.TraceStop);
        }
        #endregion 

        public void ExportTo()
        {
            m_control.ExecuteAction(ActionCode.ExportTo);
        }

        /// <summary>
        /// Reconfigures the export button as a drop-down on every call, reusing its existing popup
        /// or creating one on the button's bar manager, then lets the control fill that popup with
        /// export entries. Items whose implementation is not a BarButtonItem only get Enabled set.
        /// </summary>
        public void ExportToIdle(ActionItem item)
        {
            if (item.Implementation is BarButtonItem)
            {
                BarButtonItem button = (BarButtonItem)item.Implementation;

                button.ButtonStyle = BarButtonStyle.DropDown;
                button.PaintStyle = BarItemPaintStyle.CaptionGlyph;

                //DropDownControl necessary for making active popups work.  Can have
                //more than one, but we will use only one with no modifications.
                PopupMenu popup = button.DropDownControl ?? new PopupMenu(button.Manager);
                button.DropDownControl = popup;

                button.DropDownEnabled = true;

                m_control.InitializeExportToItems(button, popup);
            }

            item.Enabled = m_control.ValidateAction(ActionCode.ExportTo);
        }

        #endregion 

        /// <summary>
        /// Maps a host connection description to the ConnectParams the log reader control uses.
        /// Database is copied only when not null, otherwise ConnectParams keeps its own value;
        /// login and password are copied only without Windows authentication, the stored password
        /// going through Plugin.Decrypt.
        /// </summary>
        public static ConnectParams convertConnection(IConnectMediator source)
        {
            ConnectParams dest = new ConnectParams();
            dest.Server = source.HostName;
            dest.NTAuth = source.WindowsAuthentication;
            if(source.Database != null) 
            {
                dest.Database = source.Database;
            }
            if(!source.WindowsAuthentication)
            {
                dest.Login = source.UserName;
                dest.Password = Plugin.Decrypt(source.Password);
            }
            return (dest);
        }

        public override void ConnectionClosedHandler(object sender, ConnectionEventArgs args)
        {
            base.ConnectionClosedHandler (sender, args);
        }
        
        #region DocumentForm
        public override bool CanHandle(IConnection connection)
        {
            return (false);
        }

        public override string ModuleCaption()
        {
            return ("Quest Log Reader");
        }
        
        public override bool CanPrint
        {
            get { return true; }
        }

        /// <summary>
        /// With an active grid, prints it through a DevExpress PrintableComponentLink whose preview
        /// dialog is owned by the control, disposing the link and printing system after the dialog
        /// returns. Without one, the control prints itself.
        /// </summary>
        public override void DoPrint(bool prompt)
        {
            GridControl grid = m_control.GetActiveGrid();
            if (grid != null)
            {
                PrintingSystem printingSystem = new PrintingSystem();
                PrintableComponentLink link   = new PrintableComponentLink(printingSystem);
                link.Component                = grid;
                link.CreateDocument();
                link.ShowPreviewDialog(m_control);
                link.Dispose();
                printingSystem.Dispose();
            }
            else
            {
                m_control.Print();
            }
            return;
        }

        public override void DoPrintPreview()
        {
            DoPrint(true);
        }

        /// <summary>
        /// Returns null while a grid is active, because grid output comes from the link built in
        /// DoPrint; otherwise the base form supplies the document.
        /// </summary>
        public override PrintDocument GetPrintDocument()
        {
            if (m_control.GetActiveGrid() != null)
            {
                return (null);
            }
            return (base.GetPrintDocument());
        }

        public override bool CanClose
        {
        	get
        	{
                return(true);
    		}
        }
        
        public override bool Passthrough
        {
            get	{ return (false); }
        }

        public override bool CanSaveFile
        {
            get { return (false); }
        }
        
        #endregion

        /// <summary>
        /// Opens a script from the undo/redo wizard in a host editor on a connection matching the
        /// wizard's target. A mediator is built from the wizard's ConnectParams, then the search
        /// widens step by step: the current connection if equal, any open connection equal to it,
        /// the first with the same provider, host and database, the first with the same provider
        /// and host, and only then a newly opened one. The script is not opened if OpenConnection
        /// returns null.
        /// </summary>
        private void control_ShowGeneratedSql(object sender, Quest.LogReader.SqlServer.UI.Wizards.UndoRedoWizard.ShowGeneratedSqlEventArgs e)
        {
            IConnection connection = Plugin.CurrentConnection;

            IConnectMediator connect = Plugin.CreateConnectionMediator("SqlServer");
            connect.SavePassword = true;
            connect.WindowsAuthentication = e.Connection.NTAuth;
            connect.HostName = e.Connection.Server;
            connect.Database = e.Connection.Database;
            if (!e.Connection.NTAuth)
            {
                connect.UserName = e.Connection.Login;
                // The password goes back through Plugin.Encrypt, as convertConnection reads it
                // through Plugin.Decrypt.
                connect.Password = Plugin.Encrypt(e.Connection.Password);
            }


            if( ( connection != null ) && ( ! connection.Equals(connect) ) )
            {
                connection = null;
            }

            if(connection == null)
            {
                foreach (IConnection conn in Plugin.Connections)
                {					
                    if (conn.Equals(connect))
                    {
                        connection = conn;
                        break;	// exit after first match					
                    }
                }
            }

            if(connection == null)
            {
                foreach (IConnection conn in Plugin.Connections)
                {					
                    if( ( conn.ConnectOptions.ProviderType == connect.ProviderType ) && 
                        ( conn.ConnectOptions.HostName     == connect.HostName     ) &&
                        ( conn.ConnectOptions.Database     == connect.Database     ) )
                    {
                        connection = conn;
                        break;	// exit after first match					
                    }
                }
            }

            // Matching on host alone can choose another database: with the wizard targeting host A
            // database X and only host A database Y open, the Y connection is used.
            if(connection == null)
            {
                foreach (IConnection conn in Plugin.Connections)
                {					
                    if( ( conn.ConnectOptions.ProviderType == connect.ProviderType ) && 
                        ( conn.ConnectOptions.HostName     == connect.HostName     ) )
                    {
                        connection = conn;
                        break;	// exit after first match					
                    }
                }
            }

            // Nothing so far
            if(connection == null)
            {
                connection = Plugin.OpenConnection(connect);
            }

            if(connection != null)
            {
                Plugin.OpenScriptInEditor(e.Script, connection);            
            }			
        }
    }
}
