// Stand-in for the host's tree-list control: a plain WinForms control built on DataGridView.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CustomTreeListLib
{
    public class TreeControl : UserControl, ITreeControlDotNET
    {
        public event TreeMessageHandler Message;

        // A node rides on its grid row (row.Tag); the children of a node follow it in row order.
        sealed class Node
        {
            public int Id, Parent, Level;
            public IntPtr Tag;
            public bool Expanded, Hidden, HasChildren, Shade;
            public DataGridViewRow Row;
        }

        // What a cell keeps besides its value (cell.Tag).
        sealed class Cell
        {
            public int Tag, Pic, State;
            public string Display;
            public bool DropDown;
        }

        // What a column keeps besides the grid column's own properties (column.Tag).
        sealed class Col
        {
            public int Tag, Pic, ImageIndent, Trimming;
            public bool CustomSort, Sort = true, PicCenter, CanMove;
            public readonly Dictionary<int, bool> Options = new Dictionary<int, bool>();
        }

        sealed class Grid : DataGridView
        {
            public int Locks;
            public KeyEventHandler TreeKeys;
            public ScrollEventHandler Wheeled;
            public ScrollBar V => VerticalScrollBar;
            public ScrollBar H => HorizontalScrollBar;
            Keys taken;
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Locks == 0)
                    base.OnPaint(e);
            }

            // Mono's grid opens the cell editor on a typing key, pressed or released, in its key-message
            // processing, which every message loop reaches: the tree's keys go first here, and the char
            // and release that follow a key the tree took are dropped.
            protected override bool ProcessKeyEventArgs(ref Message m)
            {
                var key = (Keys)(int)m.WParam;
                if (m.Msg == 0x100)
                {
                    var e = new KeyEventArgs(key | ModifierKeys);
                    if (!IsCurrentCellInEditMode)
                        TreeKeys(this, e);
                    taken = e.Handled ? e.KeyCode : Keys.None;
                }
                return taken != Keys.None && (m.Msg == 0x100 || m.Msg == 0x102 || m.Msg == 0x101 && key == taken) || base.ProcessKeyEventArgs(ref m);
            }

            // Mono's grid follows its vertical bar when the bar is moved by hand or the grid is resized,
            // not when the bar's value is set.
            public void ScrollTo(int offset)
            {
                if (V.Visible)
                    V.Value = Math.Max(0, Math.Min(offset, V.Maximum - V.LargeChange + 1));
                OnResize(EventArgs.Empty);
            }

            // The wheel moves the vertical bar without the bar's Scroll event.
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                int v = V.Value;
                base.OnMouseWheel(e);
                if (V.Value != v)
                    Wheeled(V, new ScrollEventArgs(ScrollEventType.EndScroll, V.Value));
            }
        }

        readonly Grid grid = new Grid();
        readonly TextBox find = new TextBox { Dock = DockStyle.Top, Visible = false };
        readonly ContextMenuStrip cellMenu = new ContextMenuStrip(), columnMenu = new ContextMenuStrip();
        readonly ToolStripMenuItem ascending, descending, chooser;
        readonly Dictionary<int, Node> nodes = new Dictionary<int, Node>();
        readonly Dictionary<int, (int Image, int Type, Size Size)> images = new Dictionary<int, (int, int, Size)>();
        // Switches whose numbers or effects the callers do not tell, kept as they were set.
        readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        HashSet<int> savedExpanded = new HashSet<int>();
        List<(DataGridViewColumn Col, bool Up)> sortKeys = new List<(DataGridViewColumn, bool)>();
        int nextId, levelWidth = 16, focused = -1, menuRow = -1, menuCol = -1;
        string delimiter = ";", keyField = "";

        public TreeControl()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EnableHeadersVisualStyles = false;
            Controls.Add(grid);
            Controls.Add(find);
            Item(cellMenu, "Copy", CustomEventType.CopyTable).ShortcutKeyDisplayString = "Ctrl+C";
            Item(cellMenu, "Paste", CustomEventType.PasteData).ShortcutKeyDisplayString = "Ctrl+V";
            Item(cellMenu, "Paste Table", CustomEventType.PasteTable).ShortcutKeyDisplayString = "Ctrl+Shift+V";
            ascending = Item(columnMenu, "Sort Ascending", () => Sort(menuCol, true));
            descending = Item(columnMenu, "Sort Descending", () => Sort(menuCol, false));
            chooser = Item(columnMenu, "Column Chooser", CreateColumnCustomization);
            Item(columnMenu, "Insert Column", CustomEventType.InsertColumn);
            Item(columnMenu, "Delete Column", CustomEventType.DeleteColumn);
            columnMenu.Opening += (s, e) =>
            {
                ascending.Visible = descending.Visible = Setting("SortItems", true) && menuCol >= 0 && CO(menuCol).Sort;
                ascending.Enabled = Setting("SortAscending", true);
                descending.Enabled = Setting("SortDescending", true);
                chooser.Visible = Setting("CustomizationMenu", true);
                chooser.Text = Setting("CustomMenuName", "Column Chooser");
            };
            find.TextChanged += (s, e) => FilterNodes();
            grid.CellFormatting += FormatCell;
            grid.CellPainting += PaintCell;
            grid.TreeKeys = OnKeyDown;
            grid.CurrentCellChanged += (s, e) =>
            {
                var data = new FocusedRowChangedData { oldRowId = focused, newRowId = GetFocusedRow() };
                focused = data.newRowId;
                if (data.oldRowId != data.newRowId)
                    Raise(CustomEventType.FocusedRowChanged, data);
            };
            grid.ColumnWidthChanged += (s, e) => Raise(CustomEventType.ColumnWidthChanged, EventArgs.Empty);
            grid.CellBeginEdit += (s, e) => Raise(CustomEventType.CellEditForEditing, new CellPosition { row = Id(e.RowIndex), column = e.ColumnIndex });
            grid.CellClick += (s, e) => Raise(CustomEventType.Click, new CellPosition { row = Id(e.RowIndex), column = e.ColumnIndex });
            grid.MouseClick += (s, e) => Raise(CustomEventType.MouseClick, new MousePositionData { mouseX = e.X + grid.Left, mouseY = e.Y + grid.Top });
            grid.MouseMove += (s, e) => Raise(CustomEventType.MouseMove, new MousePositionData { mouseX = e.X + grid.Left, mouseY = e.Y + grid.Top });
            // Mono's grid Scroll tells no direction and comes on layout passes too; a bar's Scroll comes
            // only from the user, and ends each scroll with one EndScroll.
            ScrollEventHandler bar = (s, e) =>
            {
                if (e.Type == ScrollEventType.EndScroll)
                    Raise(s is HScrollBar ? CustomEventType.HScrollbarDrag : CustomEventType.ScrollbarDrag, EventArgs.Empty);
            };
            grid.V.Scroll += bar;
            grid.H.Scroll += bar;
            grid.Wheeled = bar;
            grid.MouseDoubleClick += (s, e) =>
            {
                var hit = grid.HitTest(e.X, e.Y);
                if (e.Button == MouseButtons.Left)
                    Raise(CustomEventType.CellLeftMouseDoubleClickCell, new CellLeftDoubleClickData { mouseX = e.X + grid.Left, mouseY = e.Y + grid.Top, nodeId = Id(hit.RowIndex), columnIndex = hit.ColumnIndex });
            };
            grid.MouseDown += (s, e) =>
            {
                var hit = grid.HitTest(e.X, e.Y);
                if (hit.Type == DataGridViewHitTestType.ColumnHeader)
                    grid.AllowUserToOrderColumns = CO(hit.ColumnIndex).CanMove;
                if (e.Button != MouseButtons.Right)
                    return;
                menuRow = Id(hit.RowIndex);
                menuCol = hit.ColumnIndex;
                Raise(CustomEventType.CellRightMouseDown, new CellRightClickData { mouseX = e.X + grid.Left, mouseY = e.Y + grid.Top, customButtons = e.Button, nodeId = menuRow, columnIndex = menuCol });
                // The grid shows its own menu when the button comes up, and no other menu opens then.
                grid.ContextMenuStrip = hit.Type == DataGridViewHitTestType.ColumnHeader ? columnMenu : ContextMenuStrip ?? cellMenu;
            };
            // A click on the tree column's expander opens or closes the node; a header click sorts.
            grid.CellMouseClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Left || grid.Columns[e.ColumnIndex] != ShownCols.FirstOrDefault())
                    return;
                var n = N(grid.Rows[e.RowIndex]);
                if (e.X >= n.Level * levelWidth && e.X < (n.Level + 1) * levelWidth)
                    Expand(n, !n.Expanded);
            };
            grid.ColumnHeaderMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Left && CO(e.ColumnIndex).Sort)
                    Sort(e.ColumnIndex, grid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection != SortOrder.Ascending);
            };
        }

        ToolStripMenuItem Item(ContextMenuStrip menu, string text, Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (s, e) => action();
            menu.Items.Add(item);
            return item;
        }

        ToolStripMenuItem Item(ContextMenuStrip menu, string text, CustomEventType type) => Item(menu, text, () => Raise(type, new CellPosition { row = menuRow, column = menuCol }));
        T Setting<T>(string key, T fallback) => settings.TryGetValue(key, out object value) ? (T)value : fallback;
        int Id(int index) => index < 0 ? -1 : N(grid.Rows[index]).Id;

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            menuRow = GetFocusedRow();
            menuCol = GetFocusedCol();
            if (menuRow >= 0 && e.KeyCode is Keys.Add or Keys.Oemplus or Keys.Subtract or Keys.OemMinus)
                Expand(N(menuRow), e.KeyCode is Keys.Add or Keys.Oemplus);
            else if (e.Control && e.KeyCode == Keys.C)
                Raise(CustomEventType.CopyTable, new CellPosition { row = menuRow, column = menuCol });
            else if (e.Control && e.KeyCode == Keys.V)
                Raise(e.Shift ? CustomEventType.PasteTable : CustomEventType.PasteData, new CellPosition { row = menuRow, column = menuCol });
            else
                return;
            e.Handled = true;
        }

        void Sort(int col, bool up) => Sort(new[] { (col, up) });

        // The sort that the rows show, first key first: each column with whether it goes up.
        internal IEnumerable<(int Col, bool Up)> SortKeys => sortKeys.Where(k => grid.Columns.Contains(k.Col)).Select(k => (k.Col.Index, k.Up));

        // Sorts the siblings under each node by the keys' column texts, keeping every subtree under its node.
        internal void Sort(IEnumerable<(int Col, bool Up)> keys)
        {
            sortKeys = keys.Select(k => (grid.Columns[k.Col], k.Up)).ToList();
            foreach (DataGridViewColumn c in grid.Columns)
                c.HeaderCell.SortGlyphDirection = sortKeys.Where(k => k.Col == c).Select(k => k.Up ? SortOrder.Ascending : SortOrder.Descending).FirstOrDefault();
            // No keys leave the rows in the order they have.
            if (sortKeys.Count == 0)
                return;
            var kids = Rows.ToLookup(r => N(r).Parent);
            var order = new List<DataGridViewRow>();
            void Walk(int parent)
            {
                var rows = kids[parent].OrderBy(r => 0);
                foreach (var (c, up) in sortKeys)
                    rows = up ? rows.ThenBy(r => CellText(r.Cells[c.Index])) : rows.ThenByDescending(r => CellText(r.Cells[c.Index]));
                foreach (var r in rows)
                {
                    order.Add(r);
                    Walk(N(r).Id);
                }
            }
            Walk(-1);
            int focus = GetFocusedRow();
            var selected = grid.SelectedRows.Cast<DataGridViewRow>().ToList();
            grid.Rows.Clear();
            grid.Rows.AddRange(order.ToArray());
            if (focus >= 0 && ShownCols.Count > 0)
                SetFocusedRow(focus);
            grid.ClearSelection();
            selected.ForEach(r => r.Selected = true);
        }

        void FormatCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0)
                return;
            var r = grid.Rows[e.RowIndex];
            if (r.Cells[e.ColumnIndex].Tag is Cell { Display: { Length: > 0 } d })
            {
                e.Value = d;
                e.FormattingApplied = true;
            }
            if (N(r).Shade)
                e.CellStyle.BackColor = SystemColors.ControlLight;
            if (!Setting("Highlight", true))
            {
                e.CellStyle.SelectionBackColor = e.CellStyle.BackColor;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
            }
        }

        // Paints every cell with the style that FormatCell gave it. The tree column's cells are
        // indented by level, with an expander and room for the picture; drop-down cells get a combo button.
        void PaintCell(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            var n = N(grid.Rows[e.RowIndex]);
            var cd = grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as Cell;
            bool tree = grid.Columns[e.ColumnIndex] == ShownCols.FirstOrDefault(), drop = cd?.DropDown == true;
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var b = e.CellBounds;
            if (tree)
            {
                int x = b.X + n.Level * levelWidth + levelWidth / 2, y = b.Y + b.Height / 2;
                if (HasKids(n))
                {
                    e.Graphics.DrawRectangle(Pens.Gray, x - 4, y - 4, 8, 8);
                    e.Graphics.DrawLine(Pens.Black, x - 2, y, x + 2, y);
                    if (!n.Expanded)
                        e.Graphics.DrawLine(Pens.Black, x, y - 2, x, y + 2);
                }
                int left = Indent(n, cd);
                b = new Rectangle(b.X + left, b.Y, b.Width - left, b.Height);
            }
            if (drop)
            {
                ControlPaint.DrawComboButton(e.Graphics, b.Right - 18, b.Y + 1, 17, b.Height - 3, ButtonState.Normal);
                b.Width -= 18;
            }
            b = new Rectangle(b.X + e.CellStyle.Padding.Left, b.Y, b.Width - e.CellStyle.Padding.Left, b.Height);
            string align = e.CellStyle.Alignment.ToString();
            TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), e.CellStyle.Font, b,
                (e.State & DataGridViewElementStates.Selected) != 0 ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | (align.EndsWith("Center") ? TextFormatFlags.HorizontalCenter : align.EndsWith("Right") ? TextFormatFlags.Right : 0));
            e.Handled = true;
        }

        Node N(int id) => nodes[id];
        static Node N(DataGridViewRow r) => (Node)r.Tag;
        DataGridViewRow R(int id) => nodes[id].Row;
        DataGridViewCell C(int row, int col) => R(row).Cells[col];
        static Cell CD(DataGridViewCell c) => (Cell)(c.Tag ??= new Cell());
        static Col CO(DataGridViewColumn c) => (Col)c.Tag;
        Col CO(int col) => CO(grid.Columns[col]);
        static Color Argb(int c) => Color.FromArgb(c);
        static Rect ToRect(Rectangle r) => new Rect { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height };
        Font RowF(int row) => R(row).DefaultCellStyle.Font ?? grid.Font;
        Font CellF(int row, int col) => C(row, col).Style.Font ?? RowF(row);
        Font HeadF(int col) => HeaderStyle(col).Font ?? grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
        static Font F(Font f, string name = null, float size = 0, byte? charSet = null, FontStyle? style = null)
            => new Font(string.IsNullOrEmpty(name) ? f.Name : name, size > 0 ? size : f.Size, style ?? f.Style, GraphicsUnit.Point, charSet ?? f.GdiCharSet);
        static FontStyle With(FontStyle s, FontStyle flag, bool on) => on ? s | flag : s & ~flag;
        void Raise(CustomEventType type, EventArgs data) => Message?.Invoke(Handle, type, data);
        IEnumerable<DataGridViewRow> Rows => grid.Rows.Cast<DataGridViewRow>();
        IEnumerable<DataGridViewColumn> Cols => grid.Columns.Cast<DataGridViewColumn>();
        List<DataGridViewRow> ShownRows => Rows.Where(r => r.Visible).ToList();
        List<DataGridViewColumn> ShownCols => Cols.Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        static string CellText(DataGridViewCell c) => c.Tag is Cell { Display: { Length: > 0 } d } ? d : Convert.ToString(c.Value);

        // The nodes below a node: the rows after it that are deeper than it.
        IEnumerable<Node> Offspring(Node n)
        {
            for (int i = n.Row.Index + 1; i < grid.Rows.Count && N(grid.Rows[i]).Level > n.Level; i++)
                yield return N(grid.Rows[i]);
        }

        // Where the text starts in a cell of the tree column: after the level's indent, the expander and the picture.
        internal int Indent(int row, int col) => grid.Columns[col] == ShownCols.FirstOrDefault() ? Indent(N(row), C(row, col).Tag as Cell) : 0;
        int Indent(Node n, Cell cd) => (n.Level + 1) * levelWidth + (images.TryGetValue(cd?.Pic ?? 0, out var image) ? image.Size.Width : 0);

        bool HasKids(Node n) => n.HasChildren || Offspring(n).Any();
        bool Shown(Node n) => !n.Hidden && (n.Parent < 0 || N(n.Parent).Expanded && Shown(N(n.Parent)));

        void ShowRows()
        {
            foreach (DataGridViewRow r in grid.Rows)
            {
                bool v = Shown(N(r));
                if (r.Visible == v)
                    continue;
                if (!v && grid.CurrentCell?.RowIndex == r.Index)
                    grid.CurrentCell = null;
                r.Visible = v;
            }
        }

        void Expand(Node n, bool open)
        {
            if (n.Expanded == open || !HasKids(n))
                return;
            var data = new ExpandCollapseData { nodeId = n.Id };
            if (open)
                Raise(CustomEventType.BeforeExpand, data);
            n.Expanded = open;
            ShowRows();
            Raise(open ? CustomEventType.AfterExpand : CustomEventType.AfterCollapse, data);
        }

        public IntPtr GetHandle()
        {
            CreateControl();
            return Handle;
        }

        // ReDraw(false) suspends painting as a push does; ReDraw(true) resumes it fully and repaints.
        public void ReDraw(bool bValue)
        {
            if (!bValue)
                PushDisableRedraw();
            else if (grid.Locks > 0)
            {
                grid.Locks = 1;
                PopDisableRedraw();
            }
            else
                grid.Invalidate();
        }

        public void PushDisableRedraw()
        {
            if (grid.Locks++ == 0)
                grid.SuspendLayout();
        }

        public void PopDisableRedraw()
        {
            if (grid.Locks > 0 && --grid.Locks == 0)
            {
                grid.ResumeLayout();
                grid.Invalidate();
            }
        }

        public int AddNode(string parameters, int parentNodeId) => Add(parentNodeId, parameters.Split(new[] { delimiter }, StringSplitOptions.None), null);

        // Colours of 0 and empty display texts in a row info stand for "not set".
        public int AddNodeEx(_RowInfo rowInfo, int index)
        {
            var cells = rowInfo.CellinfoArray ?? new _CellInfo[0];
            int id = Add(index, cells.Select(c => c.value).ToArray(), rowInfo.iNodeTag);
            var r = R(id);
            if (!string.IsNullOrEmpty(rowInfo.RowFont))
                r.DefaultCellStyle.Font = F(RowF(id), rowInfo.RowFont, rowInfo.RowFontSize);
            for (int i = 0; i < cells.Length && i < r.Cells.Count; i++)
            {
                var c = r.Cells[i];
                if (cells[i].ForeColor != 0)
                    c.Style.ForeColor = Argb(cells[i].ForeColor);
                if (cells[i].BackColor != 0)
                    c.Style.BackColor = Argb(cells[i].BackColor);
                CD(c).Pic = cells[i].nPic;
                CD(c).Display = cells[i].DisplayText;
            }
            return id;
        }

        int Add(int parentId, string[] values, IntPtr? tag)
        {
            var p = parentId < 0 ? null : N(parentId);
            var n = new Node { Id = nextId++, Parent = p?.Id ?? -1, Level = p == null ? 0 : p.Level + 1, Tag = tag ?? IntPtr.Zero, Row = new DataGridViewRow() };
            n.Expanded = Setting("AutoExpand", false);
            n.Row.CreateCells(grid);
            n.Row.Tag = n;
            n.Row.Height = grid.RowTemplate.Height;
            for (int i = 0; i < values.Length && i < n.Row.Cells.Count; i++)
                n.Row.Cells[i].Value = values[i];
            int at = p == null ? grid.Rows.Count : (Offspring(p).LastOrDefault() ?? p).Row.Index + 1;
            n.Row.Visible = Shown(n);
            grid.Rows.Insert(at, n.Row);
            nodes[n.Id] = n;
            return n.Id;
        }

        public int AddColumn(string property, string fieldName, string caption, bool visible, bool readOnly, int type, bool bCanMoved)
        {
            // The numbers of type are not told: every column is a text column.
            return grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = fieldName, DataPropertyName = property, HeaderText = caption, Visible = visible, ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.Programmatic, Tag = new Col { CanMove = bCanMoved }
            });
        }

        public IntPtr GetNodeTag(int row) => N(row).Tag;
        public void SetNodeTag(int row, IntPtr tag) => N(row).Tag = tag;

        public int GetNodeIdByKeyValue(string keyValue)
        {
            var col = grid.Columns[keyField ?? ""];
            return col == null ? -1 : nodes.Values.FirstOrDefault(n => Convert.ToString(n.Row.Cells[col.Index].Value) == keyValue)?.Id ?? -1;
        }

        public Rect GetCellBounds(int row, int col)
        {
            var r = grid.GetCellDisplayRectangle(col, R(row).Index, false);
            if (!r.IsEmpty)
                r.Offset(grid.Location);
            return ToRect(r);
        }

        public Rect GetBounds() => ToRect(Bounds);

        // The picture of a node is its tree-column cell's picture, drawn after the expander.
        public Rect GetPictureBounds(int row)
        {
            var col = ShownCols.FirstOrDefault();
            if (col == null || !images.TryGetValue(CD(C(row, col.Index)).Pic, out var image))
                return new Rect();
            var b = GetCellBounds(row, col.Index);
            return new Rect { X = CO(col).PicCenter ? b.X + (b.Width - image.Size.Width) / 2 : b.X + (N(row).Level + 1) * levelWidth + CO(col).ImageIndent, Y = b.Y + (b.Height - image.Size.Height) / 2, Width = image.Size.Width, Height = image.Size.Height };
        }

        public int GetNodeCount() => grid.Rows.Count;
        public int GetColumnCount() => grid.Columns.Count;
        public int GetNodeLevel(int row) => N(row).Level;
        public int GetParentNodeId(int row) => N(row).Parent;
        public int GetFocusedRow() => Id(grid.CurrentCell?.RowIndex ?? -1);
        public int GetFocusedCol() => grid.CurrentCell?.ColumnIndex ?? -1;
        public int GetColByPoint(int x, int y) => grid.HitTest(x - grid.Left, y - grid.Top).ColumnIndex;

        public int GetRowByPoint(int x, int y) => Id(grid.HitTest(x - grid.Left, y - grid.Top).RowIndex);

        public int GetNextVisibleColumnIndex(int col) => ShownCols.FirstOrDefault(c => c.DisplayIndex > grid.Columns[col].DisplayIndex)?.Index ?? -1;
        public int GetPreVisibleColumnIndex(int col) => ShownCols.LastOrDefault(c => c.DisplayIndex < grid.Columns[col].DisplayIndex)?.Index ?? -1;
        public int GetPreVisibleNodeId(int nodeId) => ShownRows.LastOrDefault(r => r.Index < R(nodeId).Index) is DataGridViewRow r ? N(r).Id : -1;
        public int GetNextVisibleNodeId(int nodeId) => ShownRows.FirstOrDefault(r => r.Index > R(nodeId).Index) is DataGridViewRow r ? N(r).Id : -1;
        public int GetVisibleColumnCount() => ShownCols.Count;
        public int GetVisibleNodesCount() => ShownRows.Count;
        public int GetNodeVisibleIndex(int row) => ShownRows.IndexOf(R(row));
        public int GetColumnVisibleIndex(int col) => ShownCols.IndexOf(grid.Columns[col]);
        public int GetColumnWidth(int col) => grid.Columns[col].Width;
        public bool GetColumnVisible(int col) => grid.Columns[col].Visible;
        public bool GetColumnCustomSortMode(int col) => CO(col).CustomSort;
        public object GetColumnCaption(int col) => grid.Columns[col].HeaderText;
        public int GetNodeIndexById(int row) => R(row).Index;

        public void SetCellDisplayText(int row, int col, string text) => SetCell(row, col, c => c.Display = text);

        void SetCell(int row, int col, Action<Cell> set)
        {
            set(CD(C(row, col)));
            grid.InvalidateCell(C(row, col));
        }

        void SetNode(int row, Action<Node> set)
        {
            set(N(row));
            ShowRows();
            grid.Invalidate();
        }

        // A node fits when one of its shown cells' texts holds the find box's text, ignoring case, and
        // stays shown when a node below it fits, so that a match keeps its path; a host that handles
        // the event has set the node's visibility itself.
        public void FilterNodes()
        {
            foreach (var n in nodes.Values.OrderBy(n => n.Row.Index).ToList())
            {
                var data = new FilterNodeData { nodeId = n.Id, fitsFilter = Fits(n) };
                Raise(CustomEventType.FilterNode, data);
                if (!data.Handled)
                    n.Hidden = !data.fitsFilter && !Offspring(n).Any(Fits);
            }
            ShowRows();
        }

        bool Fits(Node n) => n.Row.Cells.Cast<DataGridViewCell>().Any(c => c.OwningColumn.Visible && CellText(c).IndexOf(find.Text, StringComparison.CurrentCultureIgnoreCase) >= 0);

        // The top row is the one under the first pixel below the column headers.
        public int GetTopVisibleNodeIndex()
        {
            int i = grid.HitTest(1, (grid.ColumnHeadersVisible ? grid.ColumnHeadersHeight : 0) + 1).RowIndex;
            return i < 0 ? -1 : ShownRows.IndexOf(grid.Rows[i]);
        }

        public void SetTopVisibleNodeIndex(int index) => grid.ScrollTo(ShownRows.Take(index).Sum(r => r.Height));

        public void SetNodeVisible(int row, bool visible) => SetNode(row, n => n.Hidden = !visible);

        public void SetDelimiter(string delimiter) => this.delimiter = delimiter;
        public void SetKeyFieldName(string keyFieldName) => keyField = keyFieldName;
        public void SetColumnHeaderFontName(int col, string name) => HeaderStyle(col).Font = F(HeadF(col), name);
        public void SetColumnHeaderFontSize(int col, float size) => HeaderStyle(col).Font = F(HeadF(col), size: size);
        public void SetColumnHeaderFontGdiCharSet(int col, byte gdiCharSet) => HeaderStyle(col).Font = F(HeadF(col), charSet: gdiCharSet);
        public void SetColumnHeaderPicture(int col, int id) => CO(col).Pic = id;
        public void SetColumnHeaderBackColor(int col, int color) => HeaderStyle(col).BackColor = Argb(color);
        public void SetColumnHeaderForeColor(int col, int color) => HeaderStyle(col).ForeColor = Argb(color);
        DataGridViewCellStyle HeaderStyle(int col) => grid.Columns[col].HeaderCell.Style;
        public void SetColumnWidth(int col, int width) => grid.Columns[col].Width = width;

        // A fixed column moves to the right of the other fixed ones and freezes with them.
        public void SetColumnFixedLeft(int col, bool fixedLeft)
        {
            var c = grid.Columns[col];
            var order = Cols.Where(x => x.Frozen && x != c).OrderBy(x => x.DisplayIndex).ToList();
            if (fixedLeft)
                Arrange(order.Append(c).ToList());
            c.Frozen = fixedLeft;
        }

        public void SetColumnTextIndent(int col, int textIndent) => grid.Columns[col].DefaultCellStyle.Padding = new Padding(textIndent, 0, 0, 0);
        public void SetColumnImageIndent(int col, int imageIndent) => CO(col).ImageIndent = imageIndent;
        public void SetColumnVisible(int col, bool visible) => grid.Columns[col].Visible = visible;
        public void SetColumnCustomSortMode(int col, bool customSort) => CO(col).CustomSort = customSort;
        public void SetColumnTextOptionTrimming(int col, int trimType) => CO(col).Trimming = trimType;
        public void SetCellFontName(int row, int col, string name) => C(row, col).Style.Font = F(CellF(row, col), name);
        public void SetCellFontSize(int row, int col, float size) => C(row, col).Style.Font = F(CellF(row, col), size: size);

        public void SetCellPicture(int row, int col, int id) => SetCell(row, col, c => c.Pic = id);
        public void SetCellRenderAsDropDownButton(int row, int col, bool renderAsDropDownButton) => SetCell(row, col, c => c.DropDown = renderAsDropDownButton);

        public void SetCellBackColor(int row, int col, int color) => C(row, col).Style.BackColor = Argb(color);
        public void SetCellForeColor(int row, int col, int color) => C(row, col).Style.ForeColor = Argb(color);
        public void SetRowFontName(int row, string name) => R(row).DefaultCellStyle.Font = F(RowF(row), name);
        public void SetRowFontSize(int row, float size) => R(row).DefaultCellStyle.Font = F(RowF(row), size: size);
        public void SetRowFontGdiCharSet(int row, byte gdiCharSet) => R(row).DefaultCellStyle.Font = F(RowF(row), charSet: gdiCharSet);
        public void SetRowBackColor(int row, int color) => R(row).DefaultCellStyle.BackColor = Argb(color);
        public void SetRowSelectedBackColor(int row, int color) => R(row).DefaultCellStyle.SelectionBackColor = Argb(color);
        public void SetRowSelectedForeColor(int row, int color) => R(row).DefaultCellStyle.SelectionForeColor = Argb(color);
        public void SetCellValue(int row, int col, object value) => C(row, col).Value = value;

        // Focusing a node inside collapsed nodes expands them first, so that it can be shown.
        public void SetFocusedRow(int row)
        {
            for (var p = N(row); p.Parent >= 0;)
            {
                p = N(p.Parent);
                Expand(p, true);
            }
            grid.CurrentCell = R(row).Cells[grid.CurrentCell?.ColumnIndex ?? ShownCols[0].Index];
        }

        public void SetFocusedCol(int col) => grid.CurrentCell = grid.CurrentRow.Cells[col];
        public void SetBackgroundImage(int image) => settings["BackgroundImage"] = image;

        public void RemoveNode(int row)
        {
            foreach (var n in Offspring(N(row)).Prepend(N(row)).ToList())
            {
                grid.Rows.Remove(n.Row);
                nodes.Remove(n.Id);
            }
        }

        public void RemoveColumn(int col) => grid.Columns.RemoveAt(col);

        public void ClearNodes()
        {
            grid.Rows.Clear();
            nodes.Clear();
        }

        public void SetHasChildren(int row) => SetNode(row, n => n.HasChildren = true);

        public void ClearColumns()
        {
            ClearNodes();
            grid.Columns.Clear();
        }

        public void ExpandAll()
        {
            foreach (var n in nodes.Values.ToList())
                Expand(n, true);
        }

        public void AddImage(int id, int image, int type, int width, int height) => images[id] = (image, type, new Size(width, height));
        public void SetColumnCaption(int col, string caption) => grid.Columns[col].HeaderText = caption;
        public void SetCellTag(int row, int col, int tag) => SetCell(row, col, c => c.Tag = tag);
        public int GetCellTag(int row, int col) => CD(C(row, col)).Tag;
        public object GetCellValue(int row, int col) => C(row, col).Value;
        public void SetAllowMultiSelection(bool enable) => grid.MultiSelect = enable;
        public int GetSelectedNodesCount() => grid.SelectedRows.Count;
        public int GetSelectedNodeId(int selectionIndex) => Rows.Where(r => r.Selected).Select(r => N(r).Id).Skip(selectionIndex).DefaultIfEmpty(-1).First();
        public void SetColumnTag(int col, int tag) => CO(col).Tag = tag;
        public int GetColumnTag(int col) => CO(col).Tag;
        public bool IsSelected(int row) => R(row).Selected;
        public void ClearSelection() => grid.ClearSelection();

        public void SelectNode(int row, bool select)
        {
            if (select && !grid.MultiSelect)
                grid.ClearSelection();
            R(row).Selected = select;
        }

        // Auto expand: nodes added from then on start expanded.
        public void SetAutoExpand(bool autoExpand) => settings["AutoExpand"] = autoExpand;

        public void FullExpandNode(int row)
        {
            foreach (var n in Offspring(N(row)).Prepend(N(row)).ToList())
                Expand(n, true);
        }

        public bool IsExpanded(int row) => N(row).Expanded;
        public void CollapseNode(int row) => Expand(N(row), false);

        public void SelectOffspring(int row)
        {
            foreach (var n in Offspring(N(row)))
                n.Row.Selected = true;
        }

        public void SetColumnHeaderHeight(int height) => grid.ColumnHeadersHeight = height;

        public int GetNextSibling(int row)
        {
            var n = N(row);
            var next = Rows.Skip(n.Row.Index + 1).Select(N).FirstOrDefault(m => m.Level <= n.Level);
            return next?.Level == n.Level ? next.Id : -1;
        }

        public void SetCellAlignCenter(int row, int col) => C(row, col).Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        public void SetColumnHeaderAlignCenter(int col) => HeaderStyle(col).Alignment = DataGridViewContentAlignment.MiddleCenter;
        public void EnableColumnSort(int col, bool enable) => CO(col).Sort = enable;
        public void SetRowForeColor(int row, int color) => R(row).DefaultCellStyle.ForeColor = Argb(color);
        public void SetViewOptions(int option, bool enabled) => settings["ViewOption" + option] = enabled;
        public void EnableColumnCustomizationMenu(bool enable) => settings["CustomizationMenu"] = enable;
        public void SetRowFontBold(int row, bool bold) => R(row).DefaultCellStyle.Font = F(RowF(row), style: With(RowF(row).Style, FontStyle.Bold, bold));

        public void SetRowShadeStyle(int row, bool shade) => SetNode(row, n => n.Shade = shade);

        public void EnableRowSelectHighLight(bool enable)
        {
            settings["Highlight"] = enable;
            grid.Invalidate();
        }

        public void DisableColumnAutoWidth(bool disableAutoWidth) => grid.AutoSizeColumnsMode = disableAutoWidth ? DataGridViewAutoSizeColumnsMode.None : DataGridViewAutoSizeColumnsMode.Fill;

        // Shows the customization form: a list of the columns whose checks show or hide them.
        public void CreateColumnCustomization()
        {
            var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
            foreach (DataGridViewColumn c in grid.Columns)
                list.Items.Add(c.HeaderText, c.Visible);
            list.ItemCheck += (s, e) => grid.Columns[e.Index].Visible = e.NewValue == CheckState.Checked;
            var form = new Form { Text = Setting("CustomFormName", "Customization"), FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false };
            form.Controls.Add(list);
            form.Show(FindForm());
        }

        // A negative visible index hides the column.
        public void SetColumnVisibleIndex(int col, int visibleIndex)
        {
            var c = grid.Columns[col];
            var order = ShownCols.Where(x => x != c).ToList();
            c.Visible = visibleIndex >= 0;
            order.Insert(Math.Min(Math.Max(visibleIndex, 0), order.Count), c);
            Arrange(order);
        }

        // Puts the columns in this display order, the columns left out after them, by moving each to
        // the end in turn: .NET shifts the others then, Mono only re-sorts, so it needs an index past the end.
        void Arrange(List<DataGridViewColumn> order)
        {
            order.AddRange(Cols.Where(x => !order.Contains(x)).OrderBy(x => x.DisplayIndex).ToList());
            foreach (var c in order)
                c.DisplayIndex = Type.GetType("Mono.Runtime") != null ? order.Count : order.Count - 1;
        }

        // The visible columns, in display order.
        public void ExportDataToTxt(string fileName) => File.WriteAllLines(fileName, ShownRows.Select(r => string.Join("\t", ShownCols.Select(c => CellText(r.Cells[c.Index])))));
        public void ShowRowIndicator(bool show) => grid.RowHeadersVisible = show;
        public void SetColPicHCenter(int col, bool center) => CO(col).PicCenter = center;
        public void EnableSortAsendingMenu(bool enable) => settings["SortAscending"] = enable;
        public void EnableSortDesndingMenu(bool enable) => settings["SortDescending"] = enable;
        public void MakeEmptySpaceTransparent(bool transparent) => grid.BackgroundColor = transparent ? BackColor : SystemColors.AppWorkspace;
        public void SaveExpandedState() => savedExpanded = new HashSet<int>(nodes.Values.Where(n => n.Expanded).Select(n => n.Id));

        public void RestoreExpandedState()
        {
            foreach (var n in nodes.Values.ToList())
                Expand(n, savedExpanded.Contains(n.Id));
        }

        public void SetFontUnderLine(int row, int col, bool underline) => C(row, col).Style.Font = F(CellF(row, col), style: With(CellF(row, col).Style, FontStyle.Underline, underline));
        public void SetLookStyle(int style) => settings["LookStyle"] = style;
        public void SetCellStateImage(int row, int col, int id) => SetCell(row, col, c => c.State = id);
        public void SetColumnCustomMenuName(string name) => settings["CustomMenuName"] = name;
        public void SetColumnCustomFormName(string name) => settings["CustomFormName"] = name;
        public void ShowContextMenuSortItems(bool show) => settings["SortItems"] = show;
        public void SetStylesColumnMenu(bool styles) => settings["StylesColumnMenu"] = styles;
        public void SetCustomEqnStyleColMenu(bool style) => settings["CustomEqnStyleColMenu"] = style;
        public void SetColumnOptions(int col, int option, bool enabled) => CO(col).Options[option] = enabled;
        public void SetAlwaysCustomDrawNodeCell() => settings["AlwaysCustomDrawNodeCell"] = true;
        public void SetSupportLocalizeFromClient(bool support) => settings["SupportLocalizeFromClient"] = support;
        public void EnableFind() => find.Visible = true;
        public bool IsFindTextEmpty() => find.Text.Length == 0;
        public bool IsFindPanelHasFocus() => find.Focused;

        public void SetRowHeight(int height)
        {
            grid.RowTemplate.Height = height;
            foreach (DataGridViewRow r in grid.Rows)
                r.Height = height;
        }

        public void SetUIScaleFactor(double xScale, double yScale) => Scale(new SizeF((float)xScale, (float)yScale));
        public void SetIndicatorWidth(int width) => grid.RowHeadersWidth = width;
        public void SetTreeLevelWidth(int width)
        {
            levelWidth = width;
            grid.Invalidate();
        }
    }
}
