/*
 * xUnit tests that drive the log reader document form through a shared, static plugin host. Each
 * test gets a freshly shown main form, an emptied connection registry holding one open
 * Windows-authenticated connection to Sales, and a transaction log seeded with one Sales INSERT
 * and one Stock UPDATE. Helpers build connection mediators, append log records, open documents
 * with or without a database locator, reach the grid's rows, run idle handlers on throwaway action
 * items, raise help requests and capture modal print previews. Because every fixture mutates
 * static state, the assembly turns off test parallelization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using DevExpress.XtraBars;

using Quest.LogReader.SqlServer.PL;
using Quest.LogReader.SqlServer.UI;
using Quest.LogReader.SqlServer.Wrapper;
using Quest.Toad.Db;
using Quest.Toad.Gui;
using Quest.Toad.Notification;
using Quest.Toad.Plugin;
using Quest.Toad.Trl;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LogReaderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so this setup and Dispose bracket every test. The main
    /// form is shown before any document opens, and both connection lists are emptied first so the
    /// connection opened here is the only one; later tests restore it as Connections[0].
    /// </summary>
    public LogReaderTests()
    {
        Plugin.MainForm = new MainForm();
        Plugin.MainForm.Show();
        Plugin.AvailableConnections.Clear();
        Plugin.Connections.Clear();
        Plugin.CurrentConnection = Plugin.OpenConnection(Mediator("sqlserver", "Sales", null));
        // Clearing the log first keeps records added by earlier tests out. The two seeds sit in
        // different databases so a test can tell which database a document read.
        TransactionLog.Records.Clear();
        Record("Sales", "INSERT", null);
        Record("Stock", "UPDATE", "old");
    }

    public void Dispose()
    {
        Plugin.MainForm.Dispose();
    }

    /// <summary>
    /// A null user selects Windows authentication with no user name or password. Otherwise the
    /// password is the encrypted "pw", which later assertions expect back in plain form. The
    /// default host db1 matches the locator prefix built in Open.
    /// </summary>
    static IConnectMediator Mediator(string provider, string database, string user, string host = "db1")
    {
        IConnectMediator mediator = Plugin.CreateConnectionMediator(provider);
        mediator.HostName = host;
        mediator.Database = database;
        mediator.WindowsAuthentication = user == null;
        mediator.UserName = user;
        mediator.Password = user == null ? null : Plugin.Encrypt("pw");
        return mediator;
    }

    static void Record(string database, string operation, string before)
    {
        // Every record shares table Orders and Id 1, so only database, operation and before image
        // vary; the expected undo script relies on this.
        TransactionLog.Records.Add(new LogRecord { Database = database, Table = "Orders", Operation = operation, Id = 1, Before = before });
    }

    static LogReaderForm Open(string database = null)
    {
        return (LogReaderForm)LogReaderForm.CreateLogReaderDocument(null, database == null ? null : new ITrl[] { new Trl("sqlserver://db1/" + database) });
    }

    static MainContainerControlPlugin Control(LogReaderForm document)
    {
        // Single throws unless exactly one container control exists, so this also checks the
        // document's layout.
        return document.Controls.OfType<MainContainerControlPlugin>().Single();
    }

    static List<LogRecord> Rows(LogReaderForm document)
    {
        return (List<LogRecord>)Control(document).GetActiveGrid().DataSource;
    }

    /// <summary>
    /// Runs an idle handler and reports the item's Enabled state; a caller-supplied item can be
    /// inspected afterwards for ItemType and EditValue.
    /// </summary>
    static bool Idle(Action<ActionItem> idle, ActionItem item = null)
    {
        item = item ?? new ActionItem(new ToolStripButton());
        idle(item);
        return item.Enabled;
    }

    static string Help(Control control)
    {
        // OnHelpRequested is protected, so reflection raises the help request directly; the topic
        // the handler chose is then read from Plugin.Topic.
        typeof(Control).GetMethod("OnHelpRequested", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new HelpEventArgs(default(System.Drawing.Point)) });
        return Plugin.Topic;
    }

    static string Preview(Action print)
    {
        string shown = null;
        // print() blocks while a modal preview is open, so a 100 ms timer on the UI thread records
        // each modal form's title plus its first child's control count and closes it. With title
        // "Print preview: LogGrid" and one control this yields "Print preview: LogGrid 1"; with no
        // modal form the result stays null.
        Timer timer = new Timer { Interval = 100, Enabled = true };
        timer.Tick += (s, e) =>
        {
            foreach (Form preview in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                shown = preview.Text + " " + preview.Controls[0].Controls.Count;
                preview.Close();
            }
        };
        print();
        timer.Dispose();
        return shown;
    }

    [Fact]
    public void CreateLogReaderDocument_ReadsNewDocument_ReusesWithoutTrl_ReadsTrlDatabase()
    {
        // The first open shows only the Sales seed from the current connection. Reopening without
        // a locator must return the same document and not reread, so the added DELETE stays
        // hidden; a Stock locator reloads that same document rather than adding a second.
        LogReaderForm document = Open();
        Assert.Equal("Sales", Rows(document).Single().Database);
        Record("Sales", "DELETE", "x");
        Assert.Same(document, Open());
        Assert.Single(Rows(document));
        Open("Stock");
        Assert.Equal("Stock", Rows(document).Single().Database);
        Assert.Single(Plugin.MainForm.Documents);
    }

    [Fact]
    public void Constructor_RegistersSqlServerConnectionsOnce()
    {
        // Three SQL Server mediators differ only in provider casing and two repeat Sales; the
        // Oracle one must be ignored. The expectation [Sales, Stock] shows case-insensitive
        // matching, duplicates dropped and first-seen order kept.
        Plugin.AvailableConnections.AddRange(new[] {
            Mediator("sqlserver", "Sales", null), Mediator("SqlServer", "Stock", "sa"), Mediator("SQLSERVER", "Sales", null), Mediator("Oracle", "HR", "scott") });
        new LogReaderForm().Dispose();
        Assert.Equal(new[] { "Sales", "Stock" }, Settings.RegisteredServers.Select(s => s.Database));
    }

    [Fact]
    public void ConvertConnection_CopiesLoginOnlyForSqlAuthentication()
    {
        // With Windows authentication no login is copied and a null database leaves the
        // ConnectParams default; with a SQL login, server, database, user and decrypted password
        // all carry over.
        ConnectParams windows = LogReaderForm.convertConnection(Mediator("sqlserver", null, null));
        Assert.True(windows.NTAuth);
        Assert.Null(windows.Login);
        Assert.Equal(new ConnectParams().Database, windows.Database);
        ConnectParams login = LogReaderForm.convertConnection(Mediator("sqlserver", "Sales", "sa"));
        Assert.Equal(new[] { "db1", "Sales", "sa", "pw" }, new[] { login.Server, login.Database, login.Login, login.Password });
    }

    [Fact]
    public void HelpRequest_ShowsDefaultOrStrippedPage()
    {
        // A document with nothing loaded answers with the Log_Reader page, a loaded one with
        // Log_View.
        LogReaderForm document = new LogReaderForm();
        Assert.Equal("LogReader.chm::/SQL_Server/Log_Reader.htm", Help(Control(document)));
        document = Open();
        Assert.Equal("LogReader.chm::/SQL_Server/Log_View.htm", Help(Control(document)));
    }

    [Fact]
    public void ModeChange_SetsHelpTopic_ActionsChangeDoesNot()
    {
        LogReaderForm document = Open();
        Assert.Equal("LogReader.chm::/SQL_Server/Log_View.htm", Help(document));
        // Starting a trace leaves the topic alone; only the table history mode change moves it to
        // Table_History.
        document.TraceStart();
        document.TableHistoryWizard();
        Assert.Equal("LogReader.chm::/SQL_Server/Table_History.htm", Help(document));
    }

    [Fact]
    public void Actions_FollowControlState()
    {
        // With no current connection a blank document disables every action checked here.
        Plugin.CurrentConnection = null;
        LogReaderForm document = new LogReaderForm();
        Assert.False(Idle(document.RefreshLogIdle) || Idle(document.TraceStartIdle) || Idle(document.UndoRedoWizardIdle) || Idle(document.ExportToIdle));

        Plugin.CurrentConnection = Plugin.Connections[0];
        document = Open("Stock");
        Assert.True(Idle(document.RefreshLogIdle) && Idle(document.TraceStartIdle) && Idle(document.RestoreTableWizardIdle) && Idle(document.TableHistoryWizardIdle));
        // Trace stop stays disabled until a trace starts, and start and stop then swap.
        Assert.False(Idle(document.TraceStopIdle));
        document.TraceStart();
        Assert.True(Idle(document.TraceStopIdle) && !Idle(document.TraceStartIdle));
        document.TraceStop();
        Assert.True(Idle(document.TraceStartIdle));

        // The apostrophe checks quote doubling in the generated script. After refresh Stock shows
        // the seeded UPDATE and this DELETE, and the export writes one line per row.
        Record("Stock", "DELETE", "it's");
        document.RefreshLog();
        Assert.Equal(2, Rows(document).Count);
        document.ExportTo();
        Assert.Equal(2, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "LogReader.txt")).Length);
        document.UndoRedoWizard();
        // The script undoes rows newest first: the DELETE with before image "it's" becomes an
        // INSERT of N'it''s', then the UPDATE restores N'old'.
        Assert.Equal("USE [Stock]\r\nINSERT INTO [Orders] (Id, Data) VALUES (1, N'it''s');\r\nUPDATE [Orders] SET Data = N'old' WHERE Id = 1;\r\n",
            Plugin.MainForm.Documents.OfType<EditorDocument>().Single().Script);
    }

    [Fact]
    public void FilterAndGrouping_ToggleAndCheckItems()
    {
        Plugin.CurrentConnection = null;
        LogReaderForm document = new LogReaderForm();
        ActionItem filter = new ActionItem(new ToolStripMenuItem());
        // Toggling the filter on a blank document is made before the idle check, which must still
        // report it disabled and not a checked item.
        document.AdvancedFilter();
        Assert.False(Idle(document.FilterIdle, filter) || Idle(document.GroupingIdle));
        Assert.NotEqual(ActionItemTypeEnum.OneChecked, filter.ItemType);

        Plugin.CurrentConnection = Plugin.Connections[0];
        document = Open();
        ActionItem grouping = new ActionItem(new ToolStripMenuItem());
        // Once loaded, both items are enabled, the filter item turns into a checked item, and both
        // start unchecked.
        Assert.True(Idle(document.FilterIdle, filter) && Idle(document.GroupingIdle, grouping));
        Assert.Equal(new object[] { ActionItemTypeEnum.OneChecked, false, false }, new[] { filter.ItemType, filter.EditValue, grouping.EditValue });
        document.AdvancedFilter();
        document.AdvancedGrouping();
        // EditValue only reflects the toggles after the idle handlers run again.
        document.FilterIdle(filter);
        document.GroupingIdle(grouping);
        Assert.Equal(new object[] { true, true }, new[] { filter.EditValue, grouping.EditValue });
    }

    [Fact]
    public void ExportToIdle_GivesBarButtonTheExportDropDown()
    {
        LogReaderForm document = Open();
        // A bar button gets a drop-down style with TXT and CSV entries; a plain tool strip button
        // is still enabled but gets no owner attached.
        BarButtonItem button = new BarButtonItem(new BarManager(), "Export");
        Assert.True(Idle(document.ExportToIdle, new ActionItem(button)));
        Assert.Equal(BarButtonStyle.DropDown, button.ButtonStyle);
        Assert.True(button.DropDownEnabled);
        Assert.Equal(new[] { "Export to TXT", "Export to CSV" }, button.DropDownControl.Items.Cast<ToolStripItem>().Select(i => i.Text));
        ToolStripButton plain = new ToolStripButton();
        Assert.True(Idle(document.ExportToIdle, new ActionItem(plain)));
        Assert.Null(plain.Owner);
    }

    [Fact]
    public void Print_PreviewsGridRows_OrPrintsControl()
    {
        Plugin.CurrentConnection = null;
        LogReaderForm document = new LogReaderForm();
        // An empty document supplies its own print document and previews with a blank name; a
        // loaded one returns null and previews the grid.
        Assert.NotNull(document.GetPrintDocument());
        Assert.Equal("Print preview:  1", Preview(() => document.DoPrint(false)));

        Plugin.CurrentConnection = Plugin.Connections[0];
        document = Open();
        Assert.Null(document.GetPrintDocument());
        Assert.Equal("Print preview: LogGrid 1", Preview(document.DoPrintPreview));
    }

    [Fact]
    public void DocumentFlags_AndConnectionClosed_KeepDocumentOpen()
    {
        LogReaderForm document = Open();
        // Expected flags: cannot handle the current connection, fixed caption, printable,
        // closable, no passthrough, no saving.
        Assert.Equal(new object[] { false, "Quest Log Reader", true, true, false, false },
            new object[] { document.CanHandle(Plugin.CurrentConnection), document.ModuleCaption(), document.CanPrint, document.CanClose, document.Passthrough, document.CanSaveFile });
        // Closing the connection the document uses must not dispose it.
        document.ConnectionClosedHandler(this, new ConnectionEventArgs(Plugin.CurrentConnection));
        Assert.False(document.IsDisposed);
    }

    [Fact]
    public void ShowGeneratedSql_OpensScriptOnConnectionInDocumentedOrder()
    {
        // Returns the connection of the one editor document the undo wizard adds.
        Func<LogReaderForm, IConnection> scriptConnection = document =>
        {
            List<DocumentForm> before = Plugin.MainForm.Documents.ToList();
            document.UndoRedoWizard();
            return ((EditorDocument)Plugin.MainForm.Documents.Except(before).Single()).Connection;
        };
        Assert.Same(Plugin.CurrentConnection, scriptConnection(Open()));

        // Candidates for the Stock document: same host only, same database with a SQL login, and
        // an equal Windows connection. Checking and removing each in turn shows the order equal,
        // then database, then host.
        IConnection host = Plugin.OpenConnection(Mediator("SqlServer", "Other", null));
        IConnection database = Plugin.OpenConnection(Mediator("SqlServer", "Stock", "sa"));
        IConnection equal = Plugin.OpenConnection(Mediator("SqlServer", "Stock", null));
        LogReaderForm stock = Open("Stock");
        foreach (IConnection expected in new[] { equal, database, host })
        {
            Assert.Same(expected, scriptConnection(stock));
            Plugin.Connections.Remove(expected);
        }
        // A Stock connection on db2 matches nothing, so a new db1 Stock connection is opened and
        // registered.
        Plugin.Connections.Add(Plugin.OpenConnection(Mediator("SqlServer", "Stock", null, "db2")));
        IConnection opened = scriptConnection(stock);
        Assert.Equal(new[] { "db1", "Stock" }, new[] { opened.ConnectOptions.HostName, opened.ConnectOptions.Database });
        Assert.Contains(opened, Plugin.Connections);
        // Reopening Stock while a SQL-login connection is current lets the later script connection
        // carry that password even after every connection is dropped.
        Plugin.CurrentConnection = Plugin.OpenConnection(Mediator("SqlServer", "Stock", "sa"));
        Open("Stock");
        Plugin.CurrentConnection = null;
        Plugin.Connections.Clear();
        Assert.Equal("pw", Plugin.Decrypt(scriptConnection(stock).ConnectOptions.Password));
    }

    [Fact]
    public void Images_GiveElevenNamedImagesAndIconsEnum()
    {
        LogReaderImages images = new LogReaderImages();
        Assert.Equal(11, images.GetImageList().Images.Count);
        // The ExportLog enum value indexes the key export.bmp, tying the enum order to the image
        // list order.
        Assert.Equal("export.bmp", images.GetImageList().Images.Keys[(int)LogReaderImages.Icons.ExportLog]);
        Assert.Equal(typeof(LogReaderImages.Icons), images.GetIconsType());
    }

    [Fact]
    public void Settings_SaveConfigKeepsOption_CaptionIsFixed_HelpContext()
    {
        LogReaderSettings settings = new LogReaderSettings();
        // Reaches the only check box inside the settings panel's first child.
        Func<LogReaderSettings, CheckBox> option = s => s.Controls[0].Controls.OfType<CheckBox>().Single();
        option(settings).Checked = true;
        // A change counts only after SaveConfig; unchecking and saving again keeps the stored
        // option from leaking into later tests.
        Assert.False(option(new LogReaderSettings()).Checked);
        settings.SaveConfig();
        Assert.True(option(new LogReaderSettings()).Checked);
        option(settings).Checked = false;
        settings.SaveConfig();
        Assert.Throws<Exception>(() => settings.Caption = "x");
        Assert.Equal(new[] { "Log_Reader_Options.htm", "LogReader.chm" }, new[] { settings.HelpContext(), settings.HelpFile() });
    }
}
