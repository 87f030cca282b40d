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
            protected override void OnPaint(PaintEventArgs e)
            {
                if (Locks == 0)
                    base.OnPaint(e);
            }
        }

        readonly Grid grid = new Grid();
        readonly TextBox find = new TextBox { Dock = DockStyle.Top, Visible = false };
        readonly Dictionary<int, Node> nodes = new Dictionary<int, Node>();
        readonly Dictionary<int, (int Image, int Type, Size Size)> images = new Dictionary<int, (int, int, Size)>();
        // Switches whose numbers or effects the callers do not tell, kept as they were set.
        readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        HashSet<int> savedExpanded = new HashSet<int>();
        int nextId, levelWidth = 16, focused = -1;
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
        List<DataGridViewRow> ShownRows => grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).ToList();
        List<DataGridViewColumn> ShownCols => grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        static string CellText(DataGridViewCell c) => c.Tag is Cell { Display: { Length: > 0 } d } ? d : Convert.ToString(c.Value);

        // The nodes below a node: the rows after it that are deeper than it.
        IEnumerable<Node> Offspring(Node n)
        {
            for (int i = n.Row.Index + 1; i < grid.Rows.Count && N(grid.Rows[i]).Level > n.Level; i++)
                yield return N(grid.Rows[i]);
        }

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
            n.Expanded = settings.TryGetValue("AutoExpand", out object auto) && (bool)auto;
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
            return new Rect { X = b.X + (N(row).Level + 1) * levelWidth + CO(col).ImageIndent, Y = b.Y + (b.Height - image.Size.Height) / 2, Width = image.Size.Width, Height = image.Size.Height };
        }

        public int GetNodeCount() => grid.Rows.Count;
        public int GetColumnCount() => grid.Columns.Count;
        public int GetNodeLevel(int row) => N(row).Level;
        public int GetParentNodeId(int row) => N(row).Parent;
        public int GetFocusedRow() => grid.CurrentCell == null ? -1 : N(grid.Rows[grid.CurrentCell.RowIndex]).Id;
        public int GetFocusedCol() => grid.CurrentCell?.ColumnIndex ?? -1;
        public int GetColByPoint(int x, int y) => grid.HitTest(x - grid.Left, y - grid.Top).ColumnIndex;

        public int GetRowByPoint(int x, int y)
        {
            int i = grid.HitTest(x - grid.Left, y - grid.Top).RowIndex;
            return i < 0 ? -1 : N(grid.Rows[i]).Id;
        }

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

        public void SetCellDisplayText(int row, int col, string text)
        {
            CD(C(row, col)).Display = text;
            grid.InvalidateCell(C(row, col));
        }

        public void FilterNodes() => throw new NotImplementedException();

        public int GetTopVisibleNodeIndex()
        {
            int i = grid.FirstDisplayedScrollingRowIndex;
            return i < 0 ? -1 : ShownRows.IndexOf(grid.Rows[i]);
        }

        public void SetTopVisibleNodeIndex(int index) => grid.FirstDisplayedScrollingRowIndex = ShownRows[index].Index;

        public void SetNodeVisible(int row, bool visible)
        {
            N(row).Hidden = !visible;
            ShowRows();
        }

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
            if (fixedLeft)
                c.DisplayIndex = grid.Columns.Cast<DataGridViewColumn>().Count(x => x.Frozen && x != c);
            c.Frozen = fixedLeft;
        }

        public void SetColumnTextIndent(int col, int textIndent) => grid.Columns[col].DefaultCellStyle.Padding = new Padding(textIndent, 0, 0, 0);
        public void SetColumnImageIndent(int col, int imageIndent) => CO(col).ImageIndent = imageIndent;
        public void SetColumnVisible(int col, bool visible) => grid.Columns[col].Visible = visible;
        public void SetColumnCustomSortMode(int col, bool customSort) => CO(col).CustomSort = customSort;
        public void SetColumnTextOptionTrimming(int col, int trimType) => CO(col).Trimming = trimType;
        public void SetCellFontName(int row, int col, string name) => C(row, col).Style.Font = F(CellF(row, col), name);
        public void SetCellFontSize(int row, int col, float size) => C(row, col).Style.Font = F(CellF(row, col), size: size);

        public void SetCellPicture(int row, int col, int id)
        {
            CD(C(row, col)).Pic = id;
            grid.InvalidateCell(C(row, col));
        }

        public void SetCellRenderAsDropDownButton(int row, int col, bool renderAsDropDownButton)
        {
            CD(C(row, col)).DropDown = renderAsDropDownButton;
            grid.InvalidateCell(C(row, col));
        }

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

        public void SetHasChildren(int row)
        {
            N(row).HasChildren = true;
            grid.InvalidateRow(R(row).Index);
        }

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
        public void SetCellTag(int row, int col, int tag) => CD(C(row, col)).Tag = tag;
        public int GetCellTag(int row, int col) => CD(C(row, col)).Tag;
        public object GetCellValue(int row, int col) => C(row, col).Value;
        public void SetAllowMultiSelection(bool enable) => grid.MultiSelect = enable;
        public int GetSelectedNodesCount() => grid.SelectedRows.Count;
        public int GetSelectedNodeId(int selectionIndex) => grid.Rows.Cast<DataGridViewRow>().Where(r => r.Selected).Select(r => N(r).Id).Concat(new[] { -1 }).ElementAt(Math.Min(selectionIndex, grid.SelectedRows.Count));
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
            var next = grid.Rows.Cast<DataGridViewRow>().Skip(n.Row.Index + 1).Select(N).FirstOrDefault(m => m.Level <= n.Level);
            return next?.Level == n.Level ? next.Id : -1;
        }

        public void SetCellAlignCenter(int row, int col) => throw new NotImplementedException();
        public void SetColumnHeaderAlignCenter(int col) => throw new NotImplementedException();
        public void EnableColumnSort(int col, bool enable) => throw new NotImplementedException();
        public void SetRowForeColor(int row, int color) => throw new NotImplementedException();
        public void SetViewOptions(int option, bool enabled) => throw new NotImplementedException();
        public void EnableColumnCustomizationMenu(bool enable) => throw new NotImplementedException();
        public void SetRowFontBold(int row, bool bold) => throw new NotImplementedException();
        public void SetRowShadeStyle(int row, bool shade) => throw new NotImplementedException();
        public void EnableRowSelectHighLight(bool enable) => throw new NotImplementedException();
        public void DisableColumnAutoWidth(bool disableAutoWidth) => throw new NotImplementedException();
        public void CreateColumnCustomization() => throw new NotImplementedException();
        public void SetColumnVisibleIndex(int col, int visibleIndex) => throw new NotImplementedException();
        public void ExportDataToTxt(string fileName) => throw new NotImplementedException();
        public void ShowRowIndicator(bool show) => throw new NotImplementedException();
        public void SetColPicHCenter(int col, bool center) => throw new NotImplementedException();
        public void EnableSortAsendingMenu(bool enable) => throw new NotImplementedException();
        public void EnableSortDesndingMenu(bool enable) => throw new NotImplementedException();
        public void MakeEmptySpaceTransparent(bool transparent) => throw new NotImplementedException();
        public void SaveExpandedState() => throw new NotImplementedException();
        public void RestoreExpandedState() => throw new NotImplementedException();
        public void SetFontUnderLine(int row, int col, bool underline) => throw new NotImplementedException();
        public void SetLookStyle(int style) => throw new NotImplementedException();
        public void SetCellStateImage(int row, int col, int id) => throw new NotImplementedException();
        public void SetColumnCustomMenuName(string name) => throw new NotImplementedException();
        public void SetColumnCustomFormName(string name) => throw new NotImplementedException();
        public void ShowContextMenuSortItems(bool show) => throw new NotImplementedException();
        public void SetStylesColumnMenu(bool styles) => throw new NotImplementedException();
        public void SetCustomEqnStyleColMenu(bool style) => throw new NotImplementedException();
        public void SetColumnOptions(int col, int option, bool enabled) => throw new NotImplementedException();
        public void SetAlwaysCustomDrawNodeCell() => throw new NotImplementedException();
        public void SetSupportLocalizeFromClient(bool support) => throw new NotImplementedException();
        public void EnableFind() => throw new NotImplementedException();
        public bool IsFindTextEmpty() => throw new NotImplementedException();
        public bool IsFindPanelHasFocus() => throw new NotImplementedException();

        public void SetRowHeight(int height)
        {
            grid.RowTemplate.Height = height;
            foreach (DataGridViewRow r in grid.Rows)
                r.Height = height;
        }

        public void SetUIScaleFactor(double xScale, double yScale) => throw new NotImplementedException();
        public void SetIndicatorWidth(int width) => grid.RowHeadersWidth = width;
        public void SetTreeLevelWidth(int width)
        {
            levelWidth = width;
            grid.Invalidate();
        }
    }
}
