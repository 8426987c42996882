using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ExplorerColumns
{
    /// <summary>
    /// 经典分栏窗口：起始文件夹在最左一栏，每选中一个文件夹就在右侧打开下一栏。
    /// </summary>
    internal sealed class MainView : Form
    {
        /// <summary>One column: the folder it lists, its list, and the token of its latest listing.</summary>
        internal sealed class Column
        {
            internal string Folder;
            internal ListBox List;
            /// <summary>
            /// Fill replaces this source on every listing after cancelling the previous one, and
            /// CloseFrom cancels whichever one is current.
            /// </summary>
            internal CancellationTokenSource Cancel = new CancellationTokenSource();
        }

        /// <summary>
        /// Index 0 lists root, and each later column lists the folder selected in the column before
        /// it.
        /// </summary>
        internal readonly List<Column> Columns = new List<Column>();
        private readonly bool verify;
        private readonly FlowLayoutPanel strip;
        private readonly ToolStripButton hiddenButton;
        private readonly ToolStripStatusLabel status;
        private string root;
        /// <summary>
        /// filling is set while Fill repopulates a list, so the selection change it causes does not
        /// open or close columns.
        /// </summary>
        private bool hidden, filling;
        private IntPtr theme;

        internal MainView(string start, bool verify)
        {
            this.verify = verify;
            // With no start folder the columns begin at the user's profile.
            root = Path.GetFullPath(string.IsNullOrEmpty(start) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : start);
            Text = "分栏文件管理";
            Size = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = WindowsAppearance.Surface;
            ForeColor = WindowsAppearance.Text;

            var toolbar = new ToolStrip { BackColor = WindowsAppearance.Toolbar, GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System };
            toolbar.Items.Add(new ToolStripButton("↑ 上一级", null, delegate { Up(); }) { ToolTipText = "打开上一级文件夹" });
            toolbar.Items.Add(new ToolStripButton("刷新", null, delegate { Reload(); }));
            hiddenButton = new ToolStripButton("显示隐藏项目") { CheckOnClick = true };
            // Toggling hidden items lists every open column again with the new setting.
            hiddenButton.CheckedChanged += delegate { hidden = hiddenButton.Checked; Reload(); };
            toolbar.Items.Add(hiddenButton);

            strip = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = WindowsAppearance.Border };
            // Every list is resized with the strip because list heights are set by hand and do not
            // follow the strip.
            strip.Resize += delegate { foreach (Column column in Columns) Fit(column.List); };
            var statusBar = new StatusStrip { BackColor = WindowsAppearance.Toolbar };
            status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            statusBar.Items.Add(status);
            // The filling control is added first so it docks last, between the toolbar and the
            // status line.
            Controls.Add(strip);
            Controls.Add(toolbar);
            Controls.Add(statusBar);
            // The first column opens on Load, once the window exists.
            Load += delegate { Open(0, root); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The theme handle is released in OnHandleDestroyed, and a recreated handle opens it
            // again here.
            theme = WindowsAppearance.OpenThemeData(Handle, "Explorer::ListView");
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (theme != IntPtr.Zero) WindowsAppearance.CloseThemeData(theme);
            theme = IntPtr.Zero;
            // Cancelling every column makes pending listings return without touching lists that
            // are being destroyed.
            foreach (Column column in Columns) column.Cancel.Cancel();
            base.OnHandleDestroyed(e);
        }

        /// <summary>Closes the columns from index on and opens folder as the column at index.</summary>
        private void Open(int index, string folder)
        {
            // index may equal Columns.Count, in which case nothing is closed and the new column is
            // appended.
            CloseFrom(index);
            var list = new ListBox
            {
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 24, Width = 240, IntegralHeight = false,
                BorderStyle = BorderStyle.None, BackColor = WindowsAppearance.Surface, Margin = new Padding(0, 0, 1, 0)
            };
            var column = new Column { Folder = folder, List = list };
            list.HandleCreated += delegate { WindowsAppearance.SetWindowTheme(list.Handle, "Explorer", null); };
            list.DrawItem += DrawRow;
            // The selection is painted differently with and without focus.
            list.GotFocus += delegate { list.Invalidate(); };
            list.LostFocus += delegate { list.Invalidate(); };
            list.SelectedIndexChanged += delegate { if (!filling) Selected(column); };
            // A double-click on a folder does nothing here, because OpenFile ignores folders.
            list.DoubleClick += delegate { OpenFile(list.SelectedItem as Entry); };
            Columns.Add(column);
            // The height is set before the list joins the strip: Mono's ListBox keeps laying its rows
            // out for the height it was added with.
            Fit(list);
            strip.Controls.Add(list);
            strip.ScrollControlIntoView(list);
            status.Text = folder;
            Fill(column, null);
        }

        private void CloseFrom(int index)
        {
            // Removing from the end keeps the lower indices valid while the loop runs.
            for (int i = Columns.Count - 1; i >= index; i--)
            {
                Columns[i].Cancel.Cancel();
                strip.Controls.Remove(Columns[i].List);
                Columns[i].List.Dispose();
                Columns.RemoveAt(i);
            }
        }

        private void Fit(ListBox list)
        {
            // The list is never shorter than 120 px, and room is left below it for the strip's
            // horizontal scroll bar plus 2 px.
            list.Height = Math.Max(120, strip.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight - 2);
        }

        /// <summary>
        /// Lists the column's folder off the UI thread and keeps select selected. A newer listing
        /// of the same column, or closing it, cancels this one, whose result is then dropped.
        /// </summary>
        private async void Fill(Column column, string select)
        {
            // Cancelling the old source before replacing it makes any earlier Fill of this column
            // drop its result.
            column.Cancel.Cancel();
            var cancel = column.Cancel = new CancellationTokenSource();
            string folder = column.Folder;
            // hidden is copied on the UI thread, so toggling it during the read does not change
            // this listing.
            bool showHidden = hidden;
            List<Entry> entries;
            try
            {
                entries = await Task.Run(() => Files.Read(folder, showHidden, cancel.Token), cancel.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // An error raised after cancellation is treated as cancellation and is not shown.
                if (cancel.IsCancellationRequested) return;
                status.Text = ex.Message;
                // In verify mode, any listing error sets exit code 1 and closes the window.
                if (verify)
                {
                    Environment.ExitCode = 1;
                    Close();
                }
                return;
            }
            // A cancel that lands after the read has finished still drops the result.
            if (cancel.IsCancellationRequested) return;
            filling = true;
            try
            {
                column.List.BeginUpdate();
                column.List.Items.Clear();
                column.List.Items.AddRange(entries.ToArray());
                // Paths match without regard to case. A null select, or an item that is gone,
                // leaves no row selected.
                column.List.SelectedItem = entries.Find(e => string.Equals(e.Path, select, StringComparison.OrdinalIgnoreCase));
                column.List.EndUpdate();
            }
            finally { filling = false; }
            // Verify mode ends once the first column has listed.
            if (verify && Columns.IndexOf(column) == 0) Close();
        }

        /// <summary>
        /// A folder opens as the next column and closes the deeper ones; a file closes them and
        /// shows its size and modified time.
        /// </summary>
        private void Selected(Column column)
        {
            int index = Columns.IndexOf(column);
            var entry = column.List.SelectedItem as Entry;
            // A negative index means the column was closed before its selection event arrived.
            if (index < 0 || entry == null) return;
            if (entry.Directory)
            {
                Open(index + 1, entry.Path);
                return;
            }
            CloseFrom(index + 1);
            status.Text = entry.Name + "    " + Files.SizeText(entry.Size) + "    修改时间 " + entry.Modified.ToString("yyyy/MM/dd HH:mm");
        }

        private void OpenFile(Entry entry)
        {
            if (entry == null || entry.Directory) return;
            // UseShellExecute lets the system open the file with its default application instead
            // of running it as a program.
            try { Process.Start(new ProcessStartInfo(entry.Path) { UseShellExecute = true }); }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        private void Up()
        {
            // At a drive root, GetParent returns null and the view stays as it is.
            DirectoryInfo parent = Directory.GetParent(root);
            if (parent == null) return;
            root = parent.FullName;
            Open(0, root);
        }

        /// <summary>Lists every open column again, each keeping its selected item.</summary>
        private void Reload()
        {
            foreach (Column column in Columns.ToArray())
            {
                // The selection is captured now, since Fill clears the items once its listing
                // returns.
                var selected = column.List.SelectedItem as Entry;
                Fill(column, selected == null ? null : selected.Path);
            }
        }

        private void DrawRow(object sender, DrawItemEventArgs e)
        {
            var list = (ListBox)sender;
            // The index can be -1, for example when the list is empty, and then nothing is drawn.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            var entry = (Entry)list.Items[e.Index];
            Rectangle bounds = e.Bounds;
            Color text = WindowsAppearance.Text;
            // The background is painted first, so the themed selection draws over a clean row.
            using (var back = new SolidBrush(WindowsAppearance.Surface)) e.Graphics.FillRectangle(back, bounds);
            // When the theme does not draw the selection, a plain fill and the selected text
            // colour are used instead.
            if ((e.State & DrawItemState.Selected) != 0 && !WindowsAppearance.DrawSelection(theme, e.Graphics, bounds, list.Focused))
            {
                using (var fill = new SolidBrush(list.Focused ? WindowsAppearance.Selected : WindowsAppearance.InactiveSelected))
                    e.Graphics.FillRectangle(fill, bounds);
                text = WindowsAppearance.SelectedText;
            }
            // The 16 px icon is centred vertically, so a 24 px row places it 4 px from the top.
            e.Graphics.DrawIcon(WindowsAppearance.FileIcon(entry), new Rectangle(bounds.Left + 6, bounds.Top + (bounds.Height - 16) / 2, 16, 16));
            const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
            // The name starts at 28 px and stops 20 px before the right edge, which leaves room
            // for the folder arrow.
            TextRenderer.DrawText(e.Graphics, entry.Name, list.Font, new Rectangle(bounds.Left + 28, bounds.Top, bounds.Width - 48, bounds.Height), text, flags | TextFormatFlags.EndEllipsis);
            if (entry.Directory)
                TextRenderer.DrawText(e.Graphics, "›", list.Font, new Rectangle(bounds.Right - 20, bounds.Top, 14, bounds.Height), WindowsAppearance.Secondary, flags | TextFormatFlags.Right);
        }
    }
}
