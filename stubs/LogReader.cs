// Stand-in of the log-reader control. Neither it nor SQL Server is to be had here: the log is an
// in-memory list (TransactionLog) that the caller fills; only the members called are held.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using DevExpress.XtraBars;
using DevExpress.XtraGrid;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.UI.Dialogs.OptionsControls;
using Quest.LogReader.SqlServer.UI.Wizards;

namespace Quest.LogReader.SqlServer.PL
{
    public class ConnectParams
    {
        public string Server { get; set; }
        public bool NTAuth { get; set; }
        /// <summary>The database read when the connection names none.</summary>
        public string Database { get; set; } = "master";
        public string Login { get; set; }
        public string Password { get; set; }

        public override bool Equals(object obj)
        {
            ConnectParams other = obj as ConnectParams;
            return other != null && Key == other.Key;
        }

        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        string Key
        {
            get { return string.Join("\n", Server, NTAuth, Database, Login, Password); }
        }
    }

    /// <summary>One logged change of a row (Id) of a table (INSERT, UPDATE or DELETE) and the row's data Before it.</summary>
    public class LogRecord
    {
        public string Database { get; set; }
        public string Table { get; set; }
        public string Operation { get; set; }
        public int Id { get; set; }
        public string Before { get; set; }
    }

    /// <summary>The transaction logs of the databases, in the order the changes were made.</summary>
    public static class TransactionLog
    {
        public static readonly List<LogRecord> Records = new List<LogRecord>();
    }
}

namespace Quest.LogReader.SqlServer.UI
{
    public enum ActionCode
    {
        ReadLogFile,
        UndoRedoWizard,
        RestoreTableWizard,
        TableHistoryWizard,
        RefreshLog,
        TraceStart,
        TraceStop,
        ExportTo
    }

    public class ShowModeInfo
    {
        public string ModeName { get; set; }
        public string HelpPage { get; set; }
    }

    public static class Settings
    {
        public delegate void HelpRequestEventHandler(object sender, HelpRequestEventArgs e);

        public class HelpRequestEventArgs : EventArgs
        {
            public string HelpPage { get; set; }
            public bool Handled { get; set; }
        }

        public static bool IsPlugin { get; set; }

        public static event HelpRequestEventHandler HelpRequested;

        public static readonly List<ConnectParams> RegisteredServers = new List<ConnectParams>();

        internal static bool RequestHelp(object sender, string helpPage)
        {
            HelpRequestEventArgs e = new HelpRequestEventArgs { HelpPage = helpPage };
            if (IsPlugin && HelpRequested != null)
            {
                HelpRequested(sender, e);
            }
            return e.Handled;
        }
    }

    /// <summary>Shows the log of the connection's database, or the history of one table, in a grid.</summary>
    public class MainContainerControlPlugin : UserControl
    {
        static readonly string[] ExportTargets = { "txt", "csv" };

        readonly TextBox filter = new TextBox { Dock = DockStyle.Top, Visible = false };
        ConnectParams connection;
        GridControl grid;
        List<LogRecord> shown;
        string historyTable;
        bool tracing, showFilter, showGrouping;

        public MainContainerControlPlugin()
        {
            filter.TextChanged += (sender, e) => ShowRows();
            Controls.Add(filter);
        }

        public event EventHandler ActionsChanged;
        public event EventHandler ModeChanged;
        public event UndoRedoWizard.ShowGeneratedSqlEventHandler ShowGeneratedSql;

        public ShowModeInfo ShowMode { get; private set; }

        public string ModeHelpPage
        {
            get { return ShowMode == null ? string.Empty : ShowMode.HelpPage; }
        }

        public void SetConnection(ConnectParams connection)
        {
            this.connection = connection;
            ActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool HasFilter
        {
            get { return grid != null; }
        }

        /// <summary>Shows the filter box; while shown, only rows whose table or operation hold its text stay.</summary>
        public bool ShowFilter
        {
            get { return showFilter; }
            set { showFilter = filter.Visible = value; ShowRows(); }
        }

        public bool HasGrouping
        {
            get { return grid != null; }
        }

        public bool ShowGrouping
        {
            get { return showGrouping; }
            set { showGrouping = value; ShowRows(); }
        }

        public GridControl GetActiveGrid()
        {
            return grid;
        }

        public bool ValidateAction(ActionCode code)
        {
            if (connection == null)
            {
                return false;
            }
            switch (code)
            {
                case ActionCode.ReadLogFile:
                    return true;
                case ActionCode.TraceStart:
                    return !tracing;
                case ActionCode.TraceStop:
                    return tracing;
                case ActionCode.RefreshLog:
                case ActionCode.ExportTo:
                    return grid != null;
                default:
                    return shown != null && shown.Count > 0;
            }
        }

        public void ExecuteAction(ActionCode code)
        {
            if (!ValidateAction(code))
            {
                return;
            }
            switch (code)
            {
                case ActionCode.ReadLogFile:
                    Show("Log", "/SQL_Server/Log_View.htm", null);
                    break;
                case ActionCode.TableHistoryWizard:
                    Show("Table History", "SQL_Server/Table_History.htm", Selected().Table);
                    break;
                case ActionCode.RefreshLog:
                    ShowRows();
                    break;
                case ActionCode.TraceStart:
                case ActionCode.TraceStop:
                    tracing = code == ActionCode.TraceStart;
                    ActionsChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case ActionCode.ExportTo:
                    Export(ExportTargets[0]);
                    break;
                case ActionCode.UndoRedoWizard:
                    Generate(shown);
                    break;
                case ActionCode.RestoreTableWizard:
                    Generate(Log().Where(r => r.Table == Selected().Table));
                    break;
            }
        }

        /// <summary>Puts one item a target on the popup; each writes the shown rows to LogReader.target in the temp folder.</summary>
        public void InitializeExportToItems(BarButtonItem button, PopupMenu popup)
        {
            popup.Items.Clear();
            foreach (string target in ExportTargets)
            {
                popup.Items.Add("Export to " + target.ToUpper(), null, (sender, e) => Export(target));
            }
        }

        public void Print()
        {
            Quest.Toad.Gui.PreviewDocument.Of(this).ShowPreview(this);
        }

        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            hevent.Handled = Settings.RequestHelp(this, ModeHelpPage);
            base.OnHelpRequested(hevent);
        }

        void Show(string mode, string helpPage, string table)
        {
            historyTable = table;
            if (grid == null)
            {
                grid = new GridControl { Dock = DockStyle.Fill, Name = "LogGrid" };
                Controls.Add(grid);
                grid.BringToFront();
            }
            ShowRows();
            ShowMode = new ShowModeInfo { ModeName = mode, HelpPage = helpPage };
            ModeChanged?.Invoke(this, EventArgs.Empty);
            ActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        IEnumerable<LogRecord> Log()
        {
            return TransactionLog.Records.Where(r => string.Equals(r.Database, connection.Database, StringComparison.OrdinalIgnoreCase));
        }

        void ShowRows()
        {
            if (grid == null)
            {
                return;
            }
            IEnumerable<LogRecord> rows = Log().Where(r => historyTable == null || r.Table == historyTable)
                .Where(r => !showFilter || (r.Table + " " + r.Operation).IndexOf(filter.Text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (OptionsGeneralControl.NewestFirst)
            {
                rows = rows.Reverse();
            }
            shown = rows.OrderBy(r => showGrouping ? r.Table : string.Empty).ToList();
            grid.DataSource = shown;
        }

        LogRecord Selected()
        {
            LogRecord current = grid.CurrentRow == null ? null : grid.CurrentRow.DataBoundItem as LogRecord;
            return current ?? shown[0];
        }

        void Export(string target)
        {
            string separator = target == "csv" ? "," : "\t";
            File.WriteAllLines(Path.Combine(Path.GetTempPath(), "LogReader." + target),
                shown.Select(r => string.Join(separator, r.Table, r.Operation, r.Id, r.Before)));
        }

        void Generate(IEnumerable<LogRecord> records)
        {
            string script = UndoRedoWizard.UndoScript(connection, records);
            ShowGeneratedSql?.Invoke(this, new UndoRedoWizard.ShowGeneratedSqlEventArgs(connection, script));
        }
    }
}

namespace Quest.LogReader.SqlServer.UI.Wizards
{
    /// <summary>Writes the script that undoes logged changes, the last logged first.</summary>
    public class UndoRedoWizard
    {
        public delegate void ShowGeneratedSqlEventHandler(object sender, ShowGeneratedSqlEventArgs e);

        public class ShowGeneratedSqlEventArgs : EventArgs
        {
            public ShowGeneratedSqlEventArgs(ConnectParams connection, string script)
            {
                Connection = connection;
                Script = script;
            }

            public ConnectParams Connection { get; }
            public string Script { get; }
        }

        internal static string UndoScript(ConnectParams connection, IEnumerable<LogRecord> records)
        {
            StringBuilder script = new StringBuilder("USE [" + connection.Database + "]\r\n");
            foreach (LogRecord r in records.OrderByDescending(TransactionLog.Records.IndexOf))
            {
                if (r.Operation == "INSERT")
                {
                    script.AppendFormat("DELETE FROM [{0}] WHERE Id = {1};\r\n", r.Table, r.Id);
                }
                else if (r.Operation == "DELETE")
                {
                    script.AppendFormat("INSERT INTO [{0}] (Id, Data) VALUES ({1}, {2});\r\n", r.Table, r.Id, Quote(r.Before));
                }
                else
                {
                    script.AppendFormat("UPDATE [{0}] SET Data = {2} WHERE Id = {1};\r\n", r.Table, r.Id, Quote(r.Before));
                }
            }
            return script.ToString();
        }

        static string Quote(string value)
        {
            return "N'" + value.Replace("'", "''") + "'";
        }
    }
}

namespace Quest.LogReader.SqlServer.UI.Dialogs.OptionsControls
{
    public class OptionsGeneralControl : UserControl
    {
        internal static bool NewestFirst;

        readonly CheckBox newestFirst = new CheckBox { Text = "Show the newest changes first", AutoSize = true, Checked = NewestFirst };

        public OptionsGeneralControl()
        {
            Controls.Add(newestFirst);
        }

        public void SaveOptions()
        {
            NewestFirst = newestFirst.Checked;
        }
    }
}
