// Stands in for the published EXListView control (a ListView whose sub-items can hold embedded controls, such as
// progress bars), whose source the program had copied into its own namespace. Each embedded control is kept over
// the bounds of its sub-item and goes away with its row.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MobileWorkerUniIntegration
{
    public class EXListView : ListView
    {
        private readonly List<EXControlListViewSubItem> controlSubItems = new List<EXControlListViewSubItem>();

        public EXListView()
        {
            View = View.Details;
            FullRowSelect = true;
        }

        /// <summary>
        /// The two brushes are only stored and nothing here draws with them, whereas the published
        /// control draws its items itself and paints the sorted column and the highlighted row with
        /// these brushes.
        /// </summary>
        public Brush MySortBrush { get; set; }
        public Brush MyHighlightBrush { get; set; }
        public int ControlPadding { get; set; }

        public void AddControlToSubItem(Control control, EXControlListViewSubItem subItem)
        {
            subItem.MyControl = control;
            controlSubItems.Add(subItem);
            Controls.Add(control);
            PlaceControls();
        }

        public new void EndUpdate()
        {
            base.EndUpdate();
            PlaceControls();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            PlaceControls();
        }

        protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
        {
            base.OnColumnWidthChanged(e);
            PlaceControls();
        }

        private void PlaceControls()
        {
            var rows = Items.Cast<ListViewItem>().ToList();
            foreach (var sub in controlSubItems.ToList())
            {
                var row = rows.FirstOrDefault(r => r.SubItems.Contains(sub));
                if (row == null)
                {
                    Controls.Remove(sub.MyControl);
                    controlSubItems.Remove(sub);
                    continue;
                }
                if (!IsHandleCreated)
                    continue;
                Rectangle b = row.SubItems[row.SubItems.IndexOf(sub)].Bounds;
                sub.MyControl.Bounds = new Rectangle(b.X + ControlPadding, b.Y + ControlPadding / 2,
                    System.Math.Max(0, b.Width - 2 * ControlPadding), System.Math.Max(0, b.Height - ControlPadding));
            }
        }
    }

    public class EXColumnHeader : ColumnHeader
    {
        public EXColumnHeader(string text, int width)
        {
            Text = text;
            Width = width;
        }
    }

    public class EXListViewItem : ListViewItem
    {
        public new void Remove()
        {
            var list = ListView as EXListView;
            base.Remove();
            list?.PerformLayout();
        }
    }

    public class EXControlListViewSubItem : ListViewItem.ListViewSubItem
    {
        public Control MyControl { get; set; }
    }
}
