/*
 * Supplies the host with the plugin's images through IAssemblyExtension: an ImageList loaded from
 * resources, and an enum whose values are indexes into it, returned as a Type by GetIconsType.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Quest.Toad.Plugin;

using Quest.Toad.Core.Util;

namespace Quest.LogReader.SqlServer.Wrapper
{
    public class LogReaderImages : System.Windows.Forms.UserControl, IAssemblyExtension
    {
        #region "Component Designer generated code"

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList m_images;

        public LogReaderImages()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LogReaderImages));
            this.m_images = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // m_images
            // 
            this.m_images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("m_images.ImageStream")));
            this.m_images.TransparentColor = System.Drawing.Color.Teal;
            this.m_images.Images.SetKeyName(0, "app.gif");
            this.m_images.Images.SetKeyName(1, "readlogfile.bmp");
            this.m_images.Images.SetKeyName(2, "refresh.bmp");
            this.m_images.Images.SetKeyName(3, "trace_start.bmp");
            this.m_images.Images.SetKeyName(4, "trace_stop.bmp");
            this.m_images.Images.SetKeyName(5, "undoredo.bmp");
            this.m_images.Images.SetKeyName(6, "restore.bmp");
            this.m_images.Images.SetKeyName(7, "tablehist.bmp");
            this.m_images.Images.SetKeyName(8, "group.bmp");
            this.m_images.Images.SetKeyName(9, "filter.bmp");
            this.m_images.Images.SetKeyName(10, "export.bmp");
            // 
            // LogReaderImages
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "LogReaderImages";
            this.ResumeLayout(false);
        }

        #endregion

        #region IAssemblyExtension implementation

        public object GetIconsType()
        {
            return (typeof(Icons));
        }

        public ImageList GetImageList()
        {
            return (this.m_images);
        }


        /// <summary>
        /// Each value is the index that SetKeyName gave its image, e.g. FilterOn = 9 matches
        /// "filter.bmp"; a new image needs the same position in both lists.
        /// </summary>
        public enum Icons
        {
            Application = 0,
            ReadLogFile = 1,
            RefreshLog = 2,
            TraceStart = 3,
            TraceStop = 4,
            UndoRedo = 5,
            RestoreTable = 6,
            TableHistory = 7,
            GroupOn = 8,
            FilterOn = 9,
            ExportLog = 10
        }

        #endregion

    }
}
