// The host's part, on the host stand-in: a main window that loads the plug-in's classes and calls them as
// the host would. Its connections and transaction logs are made up here; no SQL Server is reached.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraBars;

using Quest.LogReader.SqlServer.PL;
using Quest.Toad.Core.Util;
using Quest.Toad.Db;
using Quest.Toad.Gui;
using Quest.Toad.Help;
using Quest.Toad.Plugin;
using Quest.Toad.Settings;
using Quest.Toad.Trl;

namespace Quest.LogReader.SqlServer.Wrapper.Example
{
    static class Program
    {
        /// <summary>
        /// The host window the plug-in's documents open in; the MainForm constructor shown makes it
        /// an MDI container with a status strip. The Idle handler reads its ActiveDocument to
        /// decide what each action item shows.
        /// </summary>
        static readonly MainForm main = new MainForm { Text = "Log Reader example", Size = new Size(900, 600) };
        static readonly ToolStripMenuItem actions = new ToolStripMenuItem("&Actions");
        static readonly ToolStrip bar = new ToolStrip();
        /// <summary>
        /// One updater for each menu item or tool bar button, filled by Update. Each is run on
        /// every Application.Idle with the active Log Reader document, or null when there is none.
        /// </summary>
        static readonly List<Action<LogReaderForm>> updates = new List<Action<LogReaderForm>>();
        /// <summary>
        /// Must be set in Main before the first Add call, because Add uses it to turn an icon name
        /// into an image index.
        /// </summary>
        static IAssemblyExtension icons;

        [STAThread]
        static void Main()
        {
            Plugin.MainForm = main;
            // Under Connection.Equals shown, which ignores case and skips the login under Windows
            // authentication, the first and third entries match each other. The second entry
            // differs from the first only in database and login.
            Plugin.AvailableConnections.Add(Saved("sqlserver", "Sales", null));
            Plugin.AvailableConnections.Add(Saved("SqlServer", "Stock", "sa"));
            Plugin.AvailableConnections.Add(Saved("sqlserver", "Sales", null));
            Plugin.AvailableConnections.Add(Saved("Oracle", "HR", "scott"));
            // Opens entry 0 (Sales, Windows authentication). OpenConnection also appends the
            // connection to Plugin.Connections.
            Plugin.CurrentConnection = Plugin.OpenConnection(Plugin.AvailableConnections[0]);
            // Records are appended in the order the changes happened. UndoScript walks them from
            // the highest index down, so for Sales it emits INSERT INTO [Customers] ...
            // N'O''Brien', then UPDATE [Orders] SET Data = N'10 chairs', then DELETE FROM [Orders]
            // WHERE Id = 1.
            Log("Sales", "Orders", "INSERT", 1, null);
            Log("Sales", "Orders", "UPDATE", 1, "10 chairs");
            Log("Sales", "Customers", "DELETE", 7, "O'Brien");
            Log("Stock", "Items", "INSERT", 3, null);

            icons = new LogReaderImages();
            // Gives the bar the plug-in's image list, so the ImageIndex set in Add points into it.
            bar.ImageList = icons.GetImageList();
            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("Open &Log Reader", null, (s, e) => LogReaderForm.CreateLogReaderDocument(main, null));
            file.DropDownItems.Add("Open the log of &Stock", null,
                (s, e) => LogReaderForm.CreateLogReaderDocument(main, new ITrl[] { new Trl("sqlserver://localhost/Stock") }));
            file.DropDownItems.Add("&Options...", null, (s, e) => ShowOptions());

            // With no idle method, the item is enabled whenever a Log Reader document is active.
            Add("Read log file", "ReadLogFile", d => d.ReadLogFile(), null);
            Add("Undo/redo wizard", "UndoRedo", d => d.UndoRedoWizard(), (d, i) => d.UndoRedoWizardIdle(i));
            Add("Restore table wizard", "RestoreTable", d => d.RestoreTableWizard(), (d, i) => d.RestoreTableWizardIdle(i));
            Add("Table history wizard", "TableHistory", d => d.TableHistoryWizard(), (d, i) => d.TableHistoryWizardIdle(i));
            Add("Filter", "FilterOn", d => d.AdvancedFilter(), (d, i) => d.FilterIdle(i));
            Add("Grouping", "GroupOn", d => d.AdvancedGrouping(), (d, i) => d.GroupingIdle(i));
            Add("Refresh log", "RefreshLog", d => d.RefreshLog(), (d, i) => d.RefreshLogIdle(i));
            Add("Start trace", "TraceStart", d => d.TraceStart(), (d, i) => d.TraceStartIdle(i));
            Add("Stop trace", "TraceStop", d => d.TraceStop(), (d, i) => d.TraceStopIdle(i));
            // The export tool bar item is this split button rather than a plain button. Its main
            // part runs the export and its arrow is left for a drop-down.
            Add("Export", "ExportLog", d => d.ExportTo(), (d, i) => d.ExportToIdle(i), new BarButtonItem(new BarManager(), "Export"));
            // With no icon name, only the menu item is made.
            Add("Print", null, d => d.DoPrint(false), (d, i) => i.Enabled = d.CanPrint);
            Add("Print preview", null, d => d.DoPrintPreview(), (d, i) => i.Enabled = d.CanPrint);

            // The cast gives null both with no document open and when the active document is not a
            // LogReaderForm, such as an editor document; every updater then disables its item.
            Application.Idle += (s, e) => updates.ForEach(update => update(main.ActiveDocument as LogReaderForm));
            MenuStrip menu = new MenuStrip { Items = { file, actions } };
            // The bar is added before the menu so that docking, which lays out the last-added
            // control first, puts the menu at the top edge with the bar beneath it.
            main.Controls.Add(bar);
            main.Controls.Add(menu);
            main.MainMenuStrip = menu;
            Application.Run(main);
        }

        static IConnectMediator Saved(string provider, string database, string user)
        {
            IConnectMediator mediator = Plugin.CreateConnectionMediator(provider);
            mediator.HostName = "localhost";
            mediator.Database = database;
            mediator.WindowsAuthentication = user == null;
            mediator.UserName = user;
            mediator.Password = user == null ? null : Plugin.Encrypt(user + "-password");
            mediator.SavePassword = true;
            return mediator;
        }

        static void Log(string database, string table, string operation, int id, string before)
        {
            TransactionLog.Records.Add(new LogRecord { Database = database, Table = table, Operation = operation, Id = id, Before = before });
        }

        /// <summary>A menu item and, with an icon, a tool bar button; each has its ActionItem for the idle update.</summary>
        static void Add(string caption, string icon, Action<LogReaderForm> run, Action<LogReaderForm, ActionItem> idle, ToolStripSplitButton dropDown = null)
        {
            EventHandler click = (s, e) =>
            {
                LogReaderForm document = main.ActiveDocument as LogReaderForm;
                if (document != null)
                {
                    run(document);
                }
            };
            // The menu item always gets an updater. The tool bar button below gets one of its own,
            // so both follow the same idle rule.
            Update(new ActionItem(actions.DropDownItems.Add(caption, null, click)), idle);
            if (icon != null)
            {
                ToolStripItem button = dropDown ?? (ToolStripItem)new ToolStripButton();
                button.ToolTipText = caption;
                // Enum.Parse throws ArgumentException if the name is not a member of the icon
                // enum, so every icon passed to Add must match one.
                button.ImageIndex = (int)Enum.Parse((Type)icons.GetIconsType(), icon);
                if (dropDown != null)
                {
                    // On a split button only ButtonClick runs the action, so opening the arrow
                    // does not trigger it.
                    dropDown.ButtonClick += click;
                }
                else
                {
                    button.Click += click;
                }
                bar.Items.Add(button);
                Update(new ActionItem(button), idle);
            }
        }

        /// <summary>On idle, the item is disabled without a Log Reader document, else set by its idle method.</summary>
        static void Update(ActionItem item, Action<LogReaderForm, ActionItem> idle)
        {
            updates.Add(document =>
            {
                // No document disables the item. A document with no idle method enables it.
                if (document == null || idle == null)
                {
                    item.Enabled = document != null;
                }
                else
                {
                    idle(document, item);
                }
            });
        }

        static void ShowOptions()
        {
            LogReaderSettings page = new LogReaderSettings { Dock = DockStyle.Fill };
            // Both interfaces are the same settings page, seen once for saving and caption and
            // once for help.
            IConfigControl config = page;
            IHelpContext help = page;
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            using (Form dialog = new Form { Text = config.Caption, AcceptButton = ok, Size = new Size(400, 200), Controls = { page, ok } })
            {
                dialog.HelpRequested += (s, e) =>
                {
                    // The page gets the first chance at F1. Only if it reports that it did not
                    // handle the request is the host help topic shown.
                    if (!help.InvokeContextHelp())
                    {
                        Plugin.ShowTopic(help.HelpContext(), help.HelpFile(), true);
                    }
                    // Marks the request handled so it goes no further.
                    e.Handled = true;
                };
                // The OK button's DialogResult closes the dialog with OK. Any other way out skips
                // SaveConfig, so edits are dropped.
                if (dialog.ShowDialog(main) == DialogResult.OK)
                {
                    config.SaveConfig();
                }
            }
        }
    }
}
