// Stand-in for the host's GBClassLib editor window: a plain WinForms Form with one tab per view,
// each tab holding a tree-list control from the CustomTreeListLib stand-in.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CustomTreeListLib;

namespace GBClassLib
{
    public class GlobalBOM : Form
    {
        // What the tree does not hold about a column: its field name and the host's strings. The
        // tree only appends columns, so a view's column list order is kept here and Index is the
        // column's index in the tree. Caption is used only in the editor's registered columns.
        sealed class Column
        {
            public string Field, ReadOnly, Caption, DefaultView, Type;
            public int Index;
        }

        sealed class View
        {
            public TabPage Page;
            public ITreeControlDotNET Tree;
            public readonly List<Column> Columns = new List<Column>();
            public readonly List<int> Rows = new List<int>();
            public readonly Dictionary<string, int> Named = new Dictionary<string, int>();
            public readonly Dictionary<int, int> Items = new Dictionary<int, int>();
            public List<int> SavedSelection = new List<int>();
            public bool LayoutChanged, MarkedForRefresh;
        }

        sealed class Category
        {
            public string Name;
            public readonly List<(string, string)> Entries = new List<(string, string)>();
        }

        sealed class Owner : IWin32Window
        {
            public Owner(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }

        readonly IGlobalBOMMessage _messages;
        readonly double _scaleX, _scaleY;
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly ContextMenuStrip _menu = new ContextMenuStrip();
        readonly List<View> _views = new List<View>();
        readonly List<Column> _registered = new List<Column>();
        readonly List<Category> _units = new List<Category>(), _parameters = new List<Category>();
        readonly List<string> _materials = new List<string>(), _appearances = new List<string>();
        readonly List<(string Name, int Id, int Type)> _customIProps = new List<(string, int, int)>();
        Category _category;
        View _current;
        int _row, _addingFrom, _initialTab, _mergeFilter;
        bool _bestFit;

        public GlobalBOM(IGlobalBOMMessage messages, double uiScaleFactorX, double uiScaleFactorY)
        {
            _messages = messages;
            _scaleX = uiScaleFactorX;
            _scaleY = uiScaleFactorY;
            Controls.Add(_tabs);
        }

        public bool bestFitAllColumns
        {
            get => _bestFit;
            set
            {
                _bestFit = value;
                if (value)
                    _views.ForEach(BestFit);
            }
        }

        View V(int n) => n >= 0 && n < _views.Count ? _views[n] : null;
        static Column Find(View view, string field) => view.Columns.FirstOrDefault(c => c.Field == field);
        static bool Flag(string s) => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);

        // arg is the view's name, shown on its tab; the view starts with the registered columns.
        public int createView(string arg, string sFontName, float fontSize, int enabled)
        {
            var view = new View { Tree = TreeListFactory.CreateTreeList(), Page = new TabPage(arg) { Enabled = enabled != 0 } };
            var control = (Control)view.Tree;
            control.Dock = DockStyle.Fill;
            control.Font = new Font(sFontName, fontSize);
            control.ContextMenuStrip = _menu;
            view.Tree.SetUIScaleFactor(_scaleX, _scaleY);
            view.Tree.SetAllowMultiSelection(true);
            // The user's own column changes in the tree change the layout too.
            view.Tree.Message += (handle, type, data) => view.LayoutChanged |= type == CustomEventType.ColumnWidthChanged
                || type == CustomEventType.DeleteColumn || type == CustomEventType.InsertColumn;
            view.Page.Controls.Add(control);
            _views.Add(view);
            _tabs.TabPages.Add(view.Page);
            foreach (Column c in _registered)
                AddTo(view, c.Field, c.ReadOnly, c.Caption, c.DefaultView, c.Type, view.Columns.Count, Flag(c.DefaultView));
            return _views.Count - 1;
        }

        public int enableView(int nView, string viewName, int enabled)
        {
            View view = V(nView);
            if (view == null)
                return 0;
            view.Page.Text = viewName;
            view.Page.Enabled = enabled != 0;
            return 1;
        }

        public int deleteAllViews(string arg)
        {
            int count = _views.Count;
            _tabs.TabPages.Clear();
            _views.ForEach(v => v.Page.Dispose());
            _views.Clear();
            _current = null;
            return count;
        }

        // arg is the window's caption. Modal returns the dialog result, modeless whether it shows.
        public int launchGlobalBOM(string arg, int modal, IntPtr owner)
        {
            Text = arg;
            if (_initialTab < _tabs.TabCount)
                _tabs.SelectedIndex = _initialTab;
            IWin32Window window = owner == IntPtr.Zero ? null : (IWin32Window)NativeWindow.FromHandle(owner) ?? new Owner(owner);
            if (modal != 0)
                return (int)ShowDialog(window);
            Show(window);
            return Visible ? 1 : 0;
        }

        public void terminateGlobalBOM(string arg) => Close();

        // Closing a modeless window hides it, so that the editor stays until it is disposed.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (!Modal && !e.Cancel)
            {
                e.Cancel = true;
                Hide();
            }
        }

        // Begin returns the number of registered columns, End how many were registered since.
        public int beginAddingColumns(string arg)
        {
            _views.ForEach(v => v.Tree.PushDisableRedraw());
            return _addingFrom = _registered.Count;
        }

        public int endAddingColumns(string arg)
        {
            _views.ForEach(v => v.Tree.PopDisableRedraw());
            return _registered.Count - _addingFrom;
        }

        // The column is registered with the editor (views created later start with it) and added
        // to every view, shown when defaultView reads as true ("1" or "true"); the result is its
        // index among the registered columns.
        public int addColumn(string prop, string readOnly, string caption, string defaultView, string type)
        {
            _registered.Add(new Column { Field = prop, ReadOnly = readOnly, Caption = caption, DefaultView = defaultView, Type = type });
            foreach (View view in _views)
                AddTo(view, prop, readOnly, caption, defaultView, type, view.Columns.Count, Flag(defaultView));
            return _registered.Count - 1;
        }

        static Column AddTo(View view, string field, string readOnly, string caption, string defaultView, string type, int position, bool visible)
        {
            var column = new Column { Field = field, ReadOnly = readOnly, DefaultView = defaultView, Type = type };
            column.Index = view.Tree.AddColumn(field, field, caption, visible, Flag(readOnly), int.TryParse(type, out int t) ? t : 0, true);
            view.Columns.Insert(Math.Max(0, Math.Min(position, view.Columns.Count)), column);
            view.LayoutChanged = true;
            return column;
        }

        // A negative visible position leaves the column hidden; the result is its index in the tree.
        public int insertColumn(int viewIndex, string internalName, string readOnly, string caption, string defaultView, string type, int columnListPosition, int visiblePosition)
        {
            View view = _views[viewIndex];
            Column column = AddTo(view, internalName, readOnly, caption, defaultView, type, columnListPosition, visiblePosition >= 0);
            if (visiblePosition >= 0)
                view.Tree.SetColumnVisibleIndex(column.Index, visiblePosition);
            return column.Index;
        }

        public int removeColumn(int viewIndex, string internalFieldName)
        {
            View view = _views[viewIndex];
            Column column = Find(view, internalFieldName);
            if (column == null)
                return 0;
            view.Tree.RemoveColumn(column.Index);
            view.Columns.Remove(column);
            view.Columns.Where(c => c.Index > column.Index).ToList().ForEach(c => c.Index--);
            view.LayoutChanged = true;
            return 1;
        }

        // viewTypes are the columns' default-view flags, as in addColumn; the result is the view's
        // column count afterwards, i.e. the next free column index.
        public int appendColumns(int viewIndex, string[] internalNames, string[] readOnly, string[] captions, string[] viewTypes, string[] types, int[] colListPos)
        {
            View view = _views[viewIndex];
            for (int i = 0; i < internalNames.Length; i++)
                AddTo(view, internalNames[i], readOnly[i], captions[i], viewTypes[i], types[i], colListPos[i], Flag(viewTypes[i]));
            return view.Columns.Count;
        }

        // The tree drops its rows with its columns, so the view's rows go too.
        public int clearColumns(int nView)
        {
            View view = _views[nView];
            int count = view.Columns.Count;
            view.Tree.ClearColumns();
            view.Columns.Clear();
            ForgetRows(view);
            view.LayoutChanged = true;
            return count;
        }

        public void setColumnCaption(int viewIndex, string fieldName, string newCaption)
        {
            View view = _views[viewIndex];
            view.Tree.SetColumnCaption(Find(view, fieldName).Index, newCaption);
            view.LayoutChanged = true;
        }

        // Registers the view's columns with the editor, so that views created later get them too.
        public void registerViewColumns(int viewIndex)
        {
            View view = _views[viewIndex];
            foreach (Column c in view.Columns.Where(c => !_registered.Any(r => r.Field == c.Field)))
                _registered.Add(new Column { Field = c.Field, ReadOnly = c.ReadOnly, Caption = view.Tree.GetColumnCaption(c.Index)?.ToString(), DefaultView = c.DefaultView, Type = c.Type });
        }

        // The field names of the columns the view shows, in their visible order.
        public string[] getUsedColumnNames(int schemeIdIndex)
        {
            View view = _views[schemeIdIndex];
            return view.Columns.Where(c => view.Tree.GetColumnVisible(c.Index))
                .OrderBy(c => view.Tree.GetColumnVisibleIndex(c.Index)).Select(c => c.Field).ToArray();
        }

        // Plainest reading: the view's factory member columns that the host still takes as valid
        // are shown again, and those it no longer takes are removed.
        public void RestoreFactoryMemberColumns(int viewIndex)
        {
            View view = _views[viewIndex];
            foreach (Column c in view.Columns.Where(c => _messages.IsFactoryMemberColumnName(c.Field)).ToList())
            {
                if (_messages.IsValidFactoryMemberColumnName(c.Field))
                    view.Tree.SetColumnVisible(c.Index, true);
                else
                    removeColumn(viewIndex, c.Field);
            }
        }

        public int beginView(int view)
        {
            _current = V(view);
            return _current == null ? 0 : 1;
        }

        // The row goes under the latest row named componentParentName (top level if none); the
        // result is its level.
        public int beginItem(string s, string componentName, string componentParentName, string itemOrder, bool expandable, bool expanded)
        {
            ITreeControlDotNET tree = _current.Tree;
            _row = tree.AddNode(string.Empty, _current.Named.TryGetValue(componentParentName, out int parent) ? parent : -1);
            _current.Rows.Add(_row);
            _current.Named[componentName] = _row;
            if (expandable)
                tree.SetHasChildren(_row);
            if (expanded)
                tree.FullExpandNode(_row);
            return tree.GetNodeLevel(_row);
        }

        // Both return whether the view has a column of that field name to hold the cell.
        public int addCell(string col, string val, string style, IntPtr thumbnail) => SetCell(col, val);
        public int addEnumCell(string col, int val, string style) => SetCell(col, val);

        int SetCell(string field, object value)
        {
            Column column = Find(_current, field);
            if (column == null)
                return 0;
            _current.Tree.SetCellValue(_row, column.Index, value);
            return 1;
        }

        // The node's tag holds the item id; the result is the number of rows with an id.
        public int endItem(int id, int type, bool promoted, bool selected, bool overridesRow)
        {
            _current.Items[id] = _row;
            _current.Tree.SetNodeTag(_row, new IntPtr(id));
            if (selected)
                _current.Tree.SelectNode(_row, true);
            return _current.Items.Count;
        }

        // Selects again the rows whose ids were kept by saveItemSelectedState; returns the row count.
        public int endView(string arg)
        {
            View view = _current;
            Tree(view).Sort(Tree(view).SortKeys.ToList());
            foreach (int id in view.SavedSelection.Where(view.Items.ContainsKey))
                view.Tree.SelectNode(view.Items[id], true);
            view.SavedSelection.Clear();
            if (_bestFit)
                BestFit(view);
            _current = null;
            return view.Rows.Count;
        }

        public int clearView(int nView)
        {
            View view = _views[nView];
            int count = view.Rows.Count;
            view.Tree.ClearNodes();
            ForgetRows(view);
            return count;
        }

        static void ForgetRows(View view)
        {
            view.Rows.Clear();
            view.Named.Clear();
            view.Items.Clear();
        }

        // Pick lists: begin returns the new category's index, add the entries so far, end the
        // category's entry count, clear how many categories went.
        public int beginUnitCategory(string category) => Begin(_units, category);
        public int addUnit(string unit, string abbr) => Add(unit, abbr);
        public int endUnitCategory(string arg) => End();
        public int clearUnits(string arg) => Clear(_units);
        public int beginParameterCategory(string category) => Begin(_parameters, category);
        public int addParameter(string param, string val) => Add(param, val);
        public int endParameterCategory(string arg) => End();
        public int clearParameters(string arg) => Clear(_parameters);

        int Begin(List<Category> list, string name)
        {
            list.Add(_category = new Category { Name = name });
            return list.Count - 1;
        }

        int Add(string name, string value)
        {
            _category.Entries.Add((name, value));
            return _category.Entries.Count;
        }

        int End()
        {
            int count = _category.Entries.Count;
            _category = null;
            return count;
        }

        static int Clear<T>(List<T> list)
        {
            int count = list.Count;
            list.Clear();
            return count;
        }

        // Materials and appearances: begin starts the list afresh (returns how many went), add
        // and end return the list's count.
        public int beginMaterials(string arg) => Clear(_materials);
        public int addMaterial(string material) => Append(_materials, material);
        public int endMaterials(string arg) => _materials.Count;
        public int beginAppearance(string arg) => Clear(_appearances);
        public int addAppearance(string appearance) => Append(_appearances, appearance);
        public int endAppearance(string arg) => _appearances.Count;

        static int Append<T>(List<T> list, T item)
        {
            list.Add(item);
            return list.Count;
        }

        public int addCustomIProp(string name, int propID, int propType) => Append(_customIProps, (name, propID, propType));

        // Plainest reading: n is the tab the window opens at (as setInitialTab) and member the
        // active factory member, which titles the window; the host then hears that the
        // initialization finished. The result is the number of views.
        public int finalInitializeBOM(int n, string member)
        {
            _initialTab = n;
            Text = member;
            _messages.BOMInitializationFinished();
            return _views.Count;
        }

        // The filter is kept; the result tells whether it changed.
        public int setMergeDisplayFilter(int n)
        {
            int old = _mergeFilter;
            _mergeFilter = n;
            return old == n ? 0 : 1;
        }

        XElement Layout(View view) => new XElement("Layout",
            view.Columns.Select(c => new XElement("Column",
                new XAttribute("Field", c.Field),
                new XAttribute("Caption", view.Tree.GetColumnCaption(c.Index) ?? ""),
                new XAttribute("Width", view.Tree.GetColumnWidth(c.Index)),
                new XAttribute("VisibleIndex", view.Tree.GetColumnVisibleIndex(c.Index)),
                new XAttribute("Visible", view.Tree.GetColumnVisible(c.Index)))),
            SortKeys(view).Select(k => new XElement("SortKey", new XAttribute("Field", k.Field), new XAttribute("Order", k.Order))));

        // The view shows the layout's columns as it describes them and hides the others; the
        // result is the number of the layout's columns that the view has.
        int Apply(View view, XElement layout)
        {
            ITreeControlDotNET tree = view.Tree;
            var listed = layout.Elements("Column").Select(e => (Column: Find(view, (string)e.Attribute("Field")), Element: e))
                .Where(x => x.Column != null).ToList();
            foreach (Column c in view.Columns.Except(listed.Select(x => x.Column)))
                tree.SetColumnVisible(c.Index, false);
            foreach (var (c, e) in listed.OrderBy(x => (int)x.Element.Attribute("VisibleIndex")))
            {
                tree.SetColumnCaption(c.Index, (string)e.Attribute("Caption"));
                tree.SetColumnWidth(c.Index, (int)e.Attribute("Width"));
                tree.SetColumnVisible(c.Index, (bool)e.Attribute("Visible"));
                if ((bool)e.Attribute("Visible"))
                    tree.SetColumnVisibleIndex(c.Index, (int)e.Attribute("VisibleIndex"));
            }
            Tree(view).Sort(layout.Elements("SortKey").Select(e => (Column: Find(view, (string)e.Attribute("Field")), Order: (string)e.Attribute("Order")))
                .Where(k => k.Column != null).Select(k => (k.Column.Index, k.Order == nameof(SortOrder.Ascending))).ToList());
            view.LayoutChanged = false;
            return listed.Count;
        }

        public void saveViewLayout(int viewIndex, Stream layout)
        {
            Layout(_views[viewIndex]).Save(layout);
            _views[viewIndex].LayoutChanged = false;
        }

        public int restoreViewLayout(int viewIndex, Stream layout) => Apply(_views[viewIndex], XElement.Load(layout));

        public void SaveLayoutToXml(int viewIndex, string fileName)
        {
            Layout(_views[viewIndex]).Save(fileName);
            _views[viewIndex].LayoutChanged = false;
        }

        public int RestoreLayoutFromXml(int viewIndex, string fileName) => Apply(_views[viewIndex], XElement.Load(fileName));

        // bDelete, as read here: the view has no columns left (or no longer exists), so a layout
        // stored for it is to be deleted rather than saved.
        public bool viewLayoutChanged(int viewIndex, out bool bDelete)
        {
            View view = V(viewIndex);
            bDelete = view == null || view.Columns.Count == 0;
            return view != null && view.LayoutChanged;
        }

        public void setLayoutChanged(int viewIndex) => _views[viewIndex].LayoutChanged = true;

        static IEnumerable<int> SelectedNodes(ITreeControlDotNET tree) => Enumerable.Range(0, tree.GetSelectedNodesCount()).Select(tree.GetSelectedNodeId).ToList();

        // Selects exactly the rows of those item ids and focuses each, last the first one, which
        // opens the rows above them; returns how many of the ids were found.
        static int Select(View view, IEnumerable<int> itemIds)
        {
            List<int> nodes = itemIds.Where(view.Items.ContainsKey).Select(id => view.Items[id]).ToList();
            view.Tree.ClearSelection();
            Enumerable.Reverse(nodes).ToList().ForEach(view.Tree.SetFocusedRow);
            nodes.ForEach(n => view.Tree.SelectNode(n, true));
            return nodes.Count;
        }

        public int setCurrentItem(int view, int[] itemIds, int count) => Select(_views[view], itemIds.Take(count));

        // In the shown view. Plainest reading: singleExpand first collapses every top-level row, so
        // that only the paths to the highlighted rows stay open; important brings the window to
        // the front when it is shown.
        public void highlightItem(int[] itemIds, int count, bool singleExpand, bool important)
        {
            View view = _views[_tabs.SelectedIndex];
            if (singleExpand)
                view.Rows.Where(n => view.Tree.GetParentNodeId(n) < 0).ToList().ForEach(view.Tree.CollapseNode);
            Select(view, itemIds.Take(count));
            if (important && Visible)
                Activate();
        }

        public void clearBOMSelection() => _views.ForEach(v => v.Tree.ClearSelection());

        // Keeps the ids of the selected rows, which endView selects again; returns their count.
        public int saveItemSelectedState(int nView)
        {
            View view = _views[nView];
            view.SavedSelection = SelectedNodes(view.Tree).Select(n => (int)view.Tree.GetNodeTag(n)).ToList();
            return view.SavedSelection.Count;
        }

        public int getSelectedTab() => _tabs.SelectedIndex;
        public void setInitialTab(int iTab) => _initialTab = iTab;
        public bool IsTabMarkedForRefresh(int iTab) => _views[iTab].MarkedForRefresh;
        public void MarkTabForRefresh(int iTab, bool mark) => _views[iTab].MarkedForRefresh = mark;

        // Every view has its tab, so the shown tab's view index.
        public int getSchemeIdIndex() => _views.FindIndex(v => v.Page == _tabs.SelectedTab);

        static TreeControl Tree(View view) => (TreeControl)view.Tree;

        // The sort that the view's rows show, by field name.
        static List<(string Field, SortOrder Order)> SortKeys(View view) => Tree(view).SortKeys
            .Select(k => (view.Columns.First(c => c.Index == k.Col).Field, k.Up ? SortOrder.Ascending : SortOrder.Descending)).ToList();

        // The keys of the view's sort, each with its direction as a SortOrder number.
        public void getUsedSortKeys(int viewIndex, out string[] fieldNames, out int[] sortKeys)
        {
            var keys = SortKeys(_views[viewIndex]);
            fieldNames = keys.Select(k => k.Field).ToArray();
            sortKeys = keys.Select(k => (int)k.Order).ToArray();
        }

        void BestFit(View view)
        {
            Font font = ((Control)view.Tree).Font;
            int Measure(object text) => TextRenderer.MeasureText(Convert.ToString(text), font).Width;
            foreach (Column c in view.Columns)
                view.Tree.SetColumnWidth(c.Index, view.Rows.Select(n => Measure(view.Tree.GetCellValue(n, c.Index)) + Tree(view).Indent(n, c.Index))
                    .Append(Measure(view.Tree.GetColumnCaption(c.Index))).Max() + 8);
        }

        // Without a parent (or one not found) the item goes at the top of the menu; an item that
        // holds sub-items only opens them, the others are sent to the host when chosen.
        public void AddCustomContextMenuItem(string parentName, bool containSubItems, string name, string displayname, bool enabled, bool beginGroup)
        {
            ToolStripItemCollection items = parentName.Length > 0 && _menu.Items.Find(parentName, true).FirstOrDefault() is ToolStripMenuItem parent
                ? parent.DropDownItems : _menu.Items;
            if (beginGroup)
                items.Add(new ToolStripSeparator());
            var item = new ToolStripMenuItem(displayname) { Name = name, Enabled = enabled };
            if (!containSubItems)
                item.Click += (sender, e) => ExecuteMenuItem(name);
            items.Add(item);
        }

        // The shown tab and the paths (item ids from the top level down) of its selected rows.
        void ExecuteMenuItem(string name)
        {
            ITreeControlDotNET tree = _views[_tabs.SelectedIndex].Tree;
            int[][] paths = SelectedNodes(tree).Select(n =>
            {
                var path = new List<int>();
                for (; n >= 0; n = tree.GetParentNodeId(n))
                    path.Insert(0, (int)tree.GetNodeTag(n));
                return path.ToArray();
            }).ToArray();
            _messages.ExecuteCustomContextMenuItem(_tabs.SelectedIndex, paths, name);
        }

        public void Tree_SetRowHeight(int height) => _views.ForEach(v => v.Tree.SetRowHeight(height));
        public void Tree_SetIndicatorWidth(int width) => _views.ForEach(v => v.Tree.SetIndicatorWidth(width));
        public void Tree_SetTreeLevelWidth(int width) => _views.ForEach(v => v.Tree.SetTreeLevelWidth(width));
    }
}
