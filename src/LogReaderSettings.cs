/*
 * An options page that fills itself with OptionsGeneralControl and exposes it through
 * IConfigControl and IHelpContext. Saving is forwarded to that control, and help points to the
 * options topic in LogReader.chm.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Quest.LogReader.SqlServer.UI.Dialogs.OptionsControls;

using Quest.Toad.Help;
using Quest.Toad.Settings;
using Quest.Toad.Core.Util;

namespace Quest.LogReader.SqlServer.Wrapper
{
    public class LogReaderSettings : System.Windows.Forms.Control, IConfigControl, IHelpContext
    {
        private OptionsGeneralControl   m_generalSettingsControl;

        public LogReaderSettings()
        {
            this.InitializeComponent();

            m_generalSettingsControl = new OptionsGeneralControl();
            m_generalSettingsControl.Dock = DockStyle.Fill;
            this.Controls.Add(m_generalSettingsControl);
        }

        #region IConfigControl implementation

        /// <summary>
        /// Persists nothing itself; the embedded control's SaveOptions does the saving.
        /// </summary>
        public void SaveConfig()
        {
            m_generalSettingsControl.SaveOptions();
        }

        #endregion

        #region Component Designer generated code


        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogReaderSettings));
            this.SuspendLayout();
            // 
            // LogReaderSettings
            // 
            this.Name = "LogReaderSettings";
            this.Size = new System.Drawing.Size(606, 400);
            this.ResumeLayout(false);
        }

        #endregion

        #region IConfigControl

        public string Caption
        {
            get { return "Log Reader for SQL Server"; }
            // The caption is fixed; any attempt to set it throws.
            set
            {
                throw new Exception("LogReaderSettings:Caption");
            }
        }

        public string GetToolTip(Control control)
        {
            return (string.Empty);
        }

        #endregion

        #region IHelpContext Members

        public string HelpContext()
        {
            return ("Log_Reader_Options.htm");
        }

        public string HelpFile()
        {
            return ("LogReader.chm");
        }

        /// <summary>
        /// Returns false in every case; help is described only through HelpFile and HelpContext.
        /// </summary>
        public bool InvokeContextHelp()
        {
            return (false);
        }

        #endregion    
    }
}
