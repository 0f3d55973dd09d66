// Stand-in of the host program's plug-in API (Quest.Toad.*). The host that loads the plug-in is
// not to be had here; this holds only the members the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Quest.Toad.Db;
using Quest.Toad.Gui;
using Quest.Toad.Notification;

namespace Quest.Toad.Plugin
{
    public static class Plugin
    {
        public static MainForm MainForm { get; set; }
        public static IConnection CurrentConnection { get; set; }
        public static List<IConnectMediator> AvailableConnections { get; } = new List<IConnectMediator>();
        public static List<IConnection> Connections { get; } = new List<IConnection>();

        /// <summary>The last help topic shown, as "file::/page".</summary>
        public static string Topic { get; private set; }

        public static void ShowTopic(string page, string file, bool show)
        {
            Topic = file + "::/" + page;
            if (show && MainForm != null)
            {
                MainForm.Status.Text = "Help: " + Topic;
            }
        }

        /// <summary>Saved passwords are kept in this form; Decrypt undoes it.</summary>
        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Decrypt(string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        public static IConnectMediator CreateConnectionMediator(string providerType)
        {
            return new ConnectMediator { ProviderType = providerType };
        }

        public static IConnection OpenConnection(IConnectMediator options)
        {
            IConnection connection = new Connection(options);
            Connections.Add(connection);
            return connection;
        }

        public static void OpenScriptInEditor(string script, IConnection connection)
        {
            MainForm.AddDocument(new EditorDocument(script, connection));
        }
    }

    public class MainForm : Form
    {
        public readonly ToolStripStatusLabel Status = new ToolStripStatusLabel();

        public MainForm()
        {
            IsMdiContainer = true;
            Controls.Add(new StatusStrip { Items = { Status } });
        }

        public IEnumerable<DocumentForm> Documents
        {
            get { return MdiChildren.OfType<DocumentForm>().ToList(); }
        }

        public DocumentForm ActiveDocument
        {
            get { return ActiveMdiChild as DocumentForm; }
            set { value.Activate(); }
        }

        public void AddDocument(DocumentForm document)
        {
            document.MdiParent = this;
            document.Show();
        }
    }

    /// <summary>The host's SQL editor: a document holding a script on a connection.</summary>
    public class EditorDocument : DocumentForm
    {
        public EditorDocument(string script, IConnection connection)
        {
            Connection = connection;
            Caption = connection.ConnectOptions.HostName + "/" + connection.ConnectOptions.Database;
            Controls.Add(new TextBox { Multiline = true, Dock = DockStyle.Fill, Text = script });
        }

        public IConnection Connection { get; }

        public string Script
        {
            get { return Controls[0].Text; }
        }
    }
}

namespace Quest.Toad.Db
{
    public interface IConnectMediator
    {
        string ProviderType { get; }
        string HostName { get; set; }
        string Database { get; set; }
        bool WindowsAuthentication { get; set; }
        string UserName { get; set; }
        string Password { get; set; }
        bool SavePassword { get; set; }
    }

    public interface IConnection
    {
        IConnectMediator ConnectOptions { get; }

        /// <summary>Same provider, host, database, authentication and login.</summary>
        bool Equals(IConnectMediator options);
    }

    class ConnectMediator : IConnectMediator
    {
        public string ProviderType { get; set; }
        public string HostName { get; set; }
        public string Database { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool SavePassword { get; set; }
    }

    class Connection : IConnection
    {
        public Connection(IConnectMediator options)
        {
            ConnectOptions = options;
        }

        public IConnectMediator ConnectOptions { get; }

        public bool Equals(IConnectMediator other)
        {
            IConnectMediator mine = ConnectOptions;
            return Same(mine.ProviderType, other.ProviderType) && Same(mine.HostName, other.HostName)
                && Same(mine.Database, other.Database)
                && mine.WindowsAuthentication == other.WindowsAuthentication
                && (mine.WindowsAuthentication || Same(mine.UserName, other.UserName));
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Quest.Toad.Notification
{
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(IConnection connection)
        {
            Connection = connection;
        }

        public IConnection Connection { get; }
    }
}

namespace Quest.Toad.Gui
{
    public enum ActionItemTypeEnum
    {
        Button,
        OneChecked
    }

    public class ActionItem
    {
        ActionItemTypeEnum itemType;
        object editValue;

        public ActionItem(ToolStripItem implementation)
        {
            Implementation = implementation;
        }

        public ToolStripItem Implementation { get; }

        public bool Enabled
        {
            get { return Implementation.Enabled; }
            set { Implementation.Enabled = value; }
        }

        public ActionItemTypeEnum ItemType
        {
            get { return itemType; }
            set { itemType = value; Show(); }
        }

        public object EditValue
        {
            get { return editValue; }
            set { editValue = value; Show(); }
        }

        void Show()
        {
            bool check = itemType == ActionItemTypeEnum.OneChecked && true.Equals(editValue);
            if (Implementation is ToolStripMenuItem)
            {
                ((ToolStripMenuItem)Implementation).Checked = check;
            }
            if (Implementation is ToolStripButton)
            {
                ((ToolStripButton)Implementation).Checked = check;
            }
        }
    }

    /// <summary>Keeps a help file and topic per control and shows that topic on F1.</summary>
    public class HelpTopicProvider
    {
        readonly Dictionary<Control, string[]> help = new Dictionary<Control, string[]>();

        public void SetHelpFile(Control control, string file)
        {
            Get(control)[0] = file;
        }

        public void SetHelpTopic(Control control, string topic)
        {
            Get(control)[1] = topic;
        }

        string[] Get(Control control)
        {
            string[] entry;
            if (!help.TryGetValue(control, out entry))
            {
                help[control] = entry = new string[2];
                control.HelpRequested += (sender, e) =>
                {
                    Quest.Toad.Plugin.Plugin.ShowTopic(entry[1], entry[0], true);
                    e.Handled = true;
                };
            }
            return entry;
        }
    }

    public class DocumentForm : Form
    {
        protected HelpTopicProvider helpTopicProvider = new HelpTopicProvider();

        public Guid Guid { get; } = Guid.NewGuid();

        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        public string FileName { get; set; }

        /// <summary>The host calls this when a connection closes; a document that handles it closes too.</summary>
        public virtual void ConnectionClosedHandler(object sender, ConnectionEventArgs args)
        {
            if (CanHandle(args.Connection))
            {
                Close();
            }
        }

        public virtual bool CanHandle(IConnection connection)
        {
            return false;
        }

        public virtual string ModuleCaption()
        {
            return Text;
        }

        public virtual bool CanPrint
        {
            get { return true; }
        }

        public virtual void DoPrint(bool prompt)
        {
            ((PreviewDocument)GetPrintDocument()).ShowPreview(this);
        }

        public virtual void DoPrintPreview()
        {
            DoPrint(true);
        }

        public virtual PrintDocument GetPrintDocument()
        {
            return PreviewDocument.Of(this);
        }

        public virtual bool CanClose
        {
            get { return true; }
        }

        public virtual bool Passthrough
        {
            get { return false; }
        }

        public virtual bool CanSaveFile
        {
            get { return false; }
        }
    }

    /// <summary>Mono's print preview needs a printer, not had here: pages are drawn on letter-sized images.</summary>
    class PreviewDocument : PrintDocument
    {
        public static PreviewDocument Of(Control control)
        {
            PreviewDocument document = new PreviewDocument { DocumentName = control.Text };
            document.PrintPage += (sender, e) =>
            {
                using (Bitmap image = new Bitmap(control.Width, control.Height))
                {
                    control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
                    e.Graphics.DrawImage(image, e.MarginBounds.Location);
                }
            };
            return document;
        }

        /// <summary>
        /// Raises BeginPrint and PrintPage itself onto bitmaps, unlike PrintDocument.Print, which
        /// goes through a print controller and also raises EndPrint.
        /// </summary>
        public List<Image> Pages()
        {
            List<Image> pages = new List<Image>();
            OnBeginPrint(new PrintEventArgs());
            PrintPageEventArgs e;
            do
            {
                Bitmap page = new Bitmap(850, 1100);
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    // PageSettings is null here, unlike a real print, where each page's event
                    // carries its page settings.
                    e = new PrintPageEventArgs(graphics, new Rectangle(100, 100, 650, 900), new Rectangle(0, 0, 850, 1100), null);
                    OnPrintPage(e);
                }
                pages.Add(page);
            }
            while (e.HasMorePages);
            return pages;
        }

        public void ShowPreview(Control owner)
        {
            FlowLayoutPanel view = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };
            foreach (Image page in Pages())
            {
                view.Controls.Add(new PictureBox { Image = page, Size = page.Size });
            }
            using (Form dialog = new Form { Text = "Print preview: " + DocumentName, Size = new Size(900, 700), Controls = { view } })
            {
                dialog.ShowDialog(owner);
            }
        }
    }
}

namespace Quest.Toad.Trl
{
    public interface ITrl
    {
        TrlParser Parser { get; }
    }

    public class Trl : ITrl
    {
        public Trl(string locator)
        {
            string[] parts = locator.Substring(locator.IndexOf("://") + 3).Split('/');
            Parser = new TrlParser { Schema = parts.Length > 1 && parts[1] != string.Empty ? parts[1] : null };
        }

        public TrlParser Parser { get; }
    }

    public class TrlParser
    {
        /// <summary>The database named by the locator, or null.</summary>
        public string Schema { get; set; }
    }
}

namespace Quest.Toad.Core.Util
{
    public interface IAssemblyExtension
    {
        object GetIconsType();
        ImageList GetImageList();
    }
}

namespace Quest.Toad.Help
{
    public interface IHelpContext
    {
        string HelpContext();
        string HelpFile();
        bool InvokeContextHelp();
    }
}

namespace Quest.Toad.Settings
{
    public interface IConfigControl
    {
        void SaveConfig();
        string Caption { get; set; }
        string GetToolTip(Control control);
    }
}
