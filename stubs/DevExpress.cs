// Stand-in of the third-party grid, printing and bar controls, which no registry here serves. Built on
// Windows Forms with only the members the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using DevExpress.XtraGrid;
using DevExpress.XtraPrinting;
using Quest.Toad.Gui;

namespace DevExpress.XtraGrid
{
    public class GridControl : DataGridView
    {
        public GridControl()
        {
            ReadOnly = true;
            AllowUserToAddRows = false;
        }
    }
}

namespace DevExpress.XtraPrinting
{
    public class PrintingSystem : Component
    {
    }
}

namespace DevExpress.XtraPrintingLinks
{
    /// <summary>Prints a grid's rows, one text line a row, as many pages as they fill.</summary>
    public class PrintableComponentLink : Component
    {
        PreviewDocument document;

        public PrintableComponentLink(PrintingSystem printingSystem)
        {
        }

        public GridControl Component { get; set; }

        public void CreateDocument()
        {
            List<string> lines = new List<string>();
            lines.Add(string.Join("\t", Component.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText)));
            foreach (DataGridViewRow row in Component.Rows)
            {
                lines.Add(string.Join("\t", row.Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue)));
            }
            int next = 0;
            document = new PreviewDocument { DocumentName = Component.Name };
            document.BeginPrint += (sender, e) => next = 0;
            document.PrintPage += (sender, e) =>
            {
                Font font = Component.Font;
                float y = e.MarginBounds.Top;
                while (next < lines.Count && y + font.Height <= e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(lines[next++], font, Brushes.Black, e.MarginBounds.Left, y);
                    y += font.Height;
                }
                e.HasMorePages = next < lines.Count;
            };
        }

        public void ShowPreviewDialog(Control owner)
        {
            document.ShowPreview(owner);
        }
    }
}

namespace DevExpress.XtraBars
{
    public enum BarButtonStyle
    {
        Default,
        DropDown
    }

    public enum BarItemPaintStyle
    {
        Standard,
        CaptionGlyph
    }

    public class BarManager : Component
    {
    }

    public class PopupMenu : ContextMenuStrip
    {
        public PopupMenu(BarManager manager)
        {
        }
    }

    public class BarButtonItem : ToolStripSplitButton
    {
        public BarButtonItem(BarManager manager, string caption)
            : base(caption)
        {
            Manager = manager;
        }

        public BarManager Manager { get; }

        /// <summary>
        /// This value is only stored here, and the item is a split button whatever its value. The
        /// library's BarButtonItem shows a drop-down arrow only under the DropDown style.
        /// </summary>
        public BarButtonStyle ButtonStyle { get; set; }

        public BarItemPaintStyle PaintStyle
        {
            get { return DisplayStyle == ToolStripItemDisplayStyle.ImageAndText ? BarItemPaintStyle.CaptionGlyph : BarItemPaintStyle.Standard; }
            set { DisplayStyle = value == BarItemPaintStyle.CaptionGlyph ? ToolStripItemDisplayStyle.ImageAndText : ToolStripItemDisplayStyle.Image; }
        }

        public PopupMenu DropDownControl
        {
            get { return DropDown as PopupMenu; }
            set { DropDown = value; }
        }

        /// <summary>
        /// This value is only stored here, so the drop-down stays usable when it is false. In the
        /// library, false turns the drop-down part of the item off.
        /// </summary>
        public bool DropDownEnabled { get; set; }
    }
}
