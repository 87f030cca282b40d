/*
 * Drives the BOM editor endpoint with the same messages a host would send, then checks the replies
 * and the live WinForms controls. Most tests start with Init or Filled and end with Uninitialize.
 * In between, they build views, columns and rows through Begin/End message pairs. The helpers
 * below encode the arguments and decode the replies in the length-prefixed format of
 * BufferService_Extension. The second Host, back, takes the other direction: tests script its
 * replies through Answer and read what arrived through Received. Editor() and Tree() reach the
 * editor's controls by reflection, so those assertions look at real UI state rather than at
 * replies.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Inventor.IPC;
using Autodesk.IopManaged;
using CustomTreeListLib;
using GBClassLib;
using Xunit;

namespace IopManaged.Tests
{
    public class BomEditorTests
    {
        /// <summary>
        /// bom sends into the editor's endpoint. back is named after the channel the editor sends
        /// to, and its Answer and Received drive and record that direction.
        /// </summary>
        readonly Host bom = new Host("IOPxBOMEditor"), back = new Host("GlobalBOMMessages");

        /// <summary>
        /// The first argument is a culture LCID:
        /// InitializeSwitchesTheUICultureAndUninitializeRestoresIt sees the UI culture switch to
        /// the value passed here.
        /// </summary>
        void Init() => bom.Send("Initialize", 1033, 1.0, 1.0);
        /// <summary>
        /// Returns the new view's index, which counts up from 0 in creation order; Tree(view)
        /// relies on that same index to pick the tab page.
        /// </summary>
        int View(string name) => Int("CreateView", name, "Arial", 9f, 1);
        /// <summary>
        /// Each reply is read as a little-endian stream, so a handler that writes nothing would
        /// make ReadInt32 or ReadBoolean throw at end of stream.
        /// </summary>
        int Int(string message, params object[] args) => bom.Send(message, args).ReadInt32();
        bool Bool(string message, params object[] args) => bom.Send(message, args).ReadBoolean();

        // The editor with one view "Structured": columns Part, Qty (shown) and Note (hidden);
        // rows Asm (10) and under it Bolt (11) and Nut (12).
        void Filled()
        {
            Init();
            View("Structured");
            bom.Send("BeginAddingColumns");
            // The fourth argument is the shown flag as text. Note gets "0", so it exists but is
            // left out of GetUsedColumnNames, which lists only shown columns.
            foreach (var (field, shown) in new[] { ("Part", "1"), ("Qty", "1"), ("Note", "0") })
                bom.Send("AddColumn", field, "0", field + " caption", shown, "0");
            bom.Send("EndAddingColumns");
            // Rows can be added only between BeginView and EndView for an existing view; BeginView
            // returns 1 for view 0 and 0 for a view that does not exist.
            bom.Send("BeginView", 0);
            Item("Asm", "", 10, "A-1");
            Item("Bolt", "Asm", 11, "B-1");
            Item("Nut", "Asm", 12, "N-1");
            bom.Send("EndView");
        }

        /// <summary>
        /// The parent is given by name, so a parent must be added before its children. The id goes
        /// both into the Qty enum cell and into EndItem, which stores it as the node's tag;
        /// Selected and GetNodeTag read it back from there.
        /// </summary>
        void Item(string name, string parent, int id, string part)
        {
            bom.Send("BeginItem", "", name, parent, "", true, true);
            bom.Send("AddCell", "Part", part, "", 0L);
            bom.Send("AddEnumCell", "Qty", id, "");
            bom.Send("EndItem", id, 0, false, false, false);
        }

        /// <summary>
        /// Reads the private _curCtrl field of the comm term singleton, so this breaks if that
        /// field is renamed or if no editor exists yet.
        /// </summary>
        static GlobalBOM Editor() => ((IOPxBOMEditorControl)typeof(IOPxBOMEditorCommTerm)
            .GetField("_curCtrl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(IOPxBOMEditorCommTerm.CommTerm)).Editor;

        /// <summary>
        /// Assumes the editor holds exactly one TabControl, with one page per view in creation
        /// order and the tree as each page's first control.
        /// </summary>
        static ITreeControlDotNET Tree(int view) => (ITreeControlDotNET)Editor().Controls.OfType<TabControl>().Single().TabPages[view].Controls[0];

        /// <summary>
        /// Maps each selected node to its item id and sorts the ids, so the assertions do not
        /// depend on the order the rows were selected in.
        /// </summary>
        static int[] Selected(ITreeControlDotNET tree) => Enumerable.Range(0, tree.GetSelectedNodesCount())
            .Select(i => (int)tree.GetNodeTag(tree.GetSelectedNodeId(i))).OrderBy(id => id).ToArray();

        string[] Used(int view)
        {
            // The reply starts with a success flag, followed by a count and then that many
            // strings.
            BinaryReader reply = bom.Send("GetUsedColumnNames", view);
            Assert.True(reply.ReadBoolean());
            return Enumerable.Range(0, reply.ReadInt32()).Select(_ => reply._ReadString()).ToArray();
        }

        byte[] Save(int view)
        {
            BinaryReader reply = bom.Send("SaveViewLayout", view);
            // The layout comes back as a 32-bit byte count followed by the bytes.
            return reply.ReadBytes(reply.ReadInt32());
        }

        /// <summary>
        /// The Action&lt;BinaryWriter&gt; is run directly by _WriteValue, which lets the layout go
        /// out as a raw length-prefixed block instead of a list of boxed bytes.
        /// </summary>
        int Restore(int view, byte[] layout) => Int("RestoreViewLayout", view, (Action<BinaryWriter>)(w => { w.Write(layout.Length); w.Write(layout); }));

        [Fact]
        public void InitializeSwitchesTheUICultureAndUninitializeRestoresIt()
        {
            int before = Thread.CurrentThread.CurrentUICulture.LCID;
            // Before Initialize there is no editor, so even CreateView fails with
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => View("Structured"));
            // Picks 1031, or 1036 when 1031 is already current, so the switch is always visible in
            // the next assertion.
            bom.Send("Initialize", before == 1031 ? 1036 : 1031, 1.0, 1.0);
            Assert.Equal(before == 1031 ? 1036 : 1031, Thread.CurrentThread.CurrentUICulture.LCID);
            Assert.Equal(0, View("Structured"));
            bom.Send("Uninitialize");
            Assert.Equal(before, Thread.CurrentThread.CurrentUICulture.LCID);
            // After Uninitialize the editor is gone again, so messages fail as they did before
            // Initialize.
            Assert.Throws<ArgumentNullException>(() => bom.Send("GetSelectedTab"));
        }

        [Fact]
        public void ViewsAndColumns()
        {
            Init();
            Assert.Equal(0, View("Structured"));
            // AddColumn returns each column's index (0, then 1), and EndAddingColumns returns the
            // count, 2. The shown flag is accepted as "1" or "true".
            Assert.Equal(0, Int("BeginAddingColumns"));
            Assert.Equal(0, Int("AddColumn", "Part", "0", "Part Number", "1", "0"));
            Assert.Equal(1, Int("AddColumn", "Qty", "1", "QTY", "true", "0"));
            Assert.Equal(2, Int("EndAddingColumns"));
            // With a last argument of 0, the new view 1 still starts with view 0's columns, Part
            // and Qty.
            Assert.Equal(1, Int("CreateView", "Parts Only", "Arial", 9f, 0));
            Assert.Equal(new[] { "Part", "Qty" }, Used(1));
            Assert.Equal(2, Int("InsertColumn", 1, "Desc", "1", "Description", "1", "0", 0, 0));
            Assert.Equal(new[] { "Desc", "Part", "Qty" }, Used(1));
            // The first removal returns 1. The second returns 0 because Part is already gone.
            Assert.Equal((1, 0), (Int("RemoveColumn", 1, "Part"), Int("RemoveColumn", 1, "Part")));
            Assert.Equal(new[] { "Desc", "Qty" }, Used(1));
            // Appends two columns to view 0, each given as five strings and an int. The reply, 4,
            // counts Part, Qty, M1 and M2, but Used(0) omits M1 because its shown flag is "0".
            Assert.Equal(4, Int("AppendColumns", 0, 2, "M1", "1", "Member 1", "0", "0", 2, "M2", "1", "Member 2", "1", "0", 3));
            Assert.Equal(new[] { "Part", "Qty", "M2" }, Used(0));
            // Enabling the existing view 1 gives 1; view 2 does not exist yet, so it gives 0.
            Assert.Equal((1, 0), (Int("EnableView", 1, "Parts", 1), Int("EnableView", 2, "None", 1)));
            bom.Send("RegisterViewColumns", 0);
            Assert.Equal(2, View("Third"));
            Assert.Equal(new[] { "Part", "Qty", "M2" }, Used(2));
            // The host takes M1 and M2 as factory member columns and only M1 as still valid.
            back.Answer = (message, input) => Host.Bytes(message == "IsFactoryMemberColumnName" ? input._ReadString().StartsWith("M") : input._ReadString() == "M1");
            // M2 counts as a factory member but not as valid, so it is dropped; M1 passes both
            // checks and is now shown, giving Part, Qty, M1.
            bom.Send("RestoreFactoryMemberColumns", 0);
            Assert.Equal(new[] { "Part", "Qty", "M1" }, Used(0));
            // Returns 0 because RestoreFactoryMemberColumns removed M2 outright rather than hiding
            // it.
            Assert.Equal(0, Int("RemoveColumn", 0, "M2"));
            // Returns 2, for view 1's Desc and Qty. DeleteAllViews then returns 3 for the three
            // views.
            Assert.Equal(2, Int("ClearColumns", 1));
            Assert.Empty(Used(1));
            Assert.Equal(3, Int("DeleteAllViews"));
            bom.Send("Uninitialize");
        }

        [Fact]
        public void RowsSitUnderTheirParentsWithTheirCellsAndIds()
        {
            Filled();
            Assert.Equal(1, Int("BeginView", 0));
            Assert.Equal(2, Int("BeginItem", "", "Washer", "Bolt", "", false, false));
            Assert.Equal(1, Int("AddCell", "Part", "W-1", "", 0L));
            // A cell for an unknown column is dropped and the call returns 0, while the Part cell
            // above returns 1.
            Assert.Equal(0, Int("AddEnumCell", "NoSuchColumn", 3, ""));
            // The value 4 matches the four rows now in view 0: Asm, Bolt, Nut and Washer. EndView
            // and ClearView below report the same number. The true argument here leaves Washer as
            // the only selected row.
            Assert.Equal(4, Int("EndItem", 13, 0, false, true, false));
            Assert.Equal(4, Int("EndView"));
            ITreeControlDotNET tree = Tree(0);
            int washer = tree.GetSelectedNodeId(0), bolt = tree.GetParentNodeId(washer);
            Assert.Equal(new[] { 13 }, Selected(tree));
            Assert.Equal("W-1", tree.GetCellValue(washer, 0));
            Assert.Equal(11, (int)tree.GetNodeTag(bolt));
            Assert.True(tree.IsExpanded(bolt));
            // Column 1 is Qty, and it holds the id that Item passed to AddEnumCell, 11 for Bolt.
            Assert.Equal(11, tree.GetCellValue(bolt, 1));
            Assert.Equal(4, Int("ClearView", 0));
            Assert.Equal(0, tree.GetNodeCount());
            // View 1 was never created, so BeginView refuses it with 0.
            Assert.Equal(0, Int("BeginView", 1));
            bom.Send("Uninitialize");
        }

        [Fact]
        public void PickListsAreKept()
        {
            Init();
            foreach (string kind in new[] { "Unit", "Parameter" })
                Assert.Equal(new[] { 0, 1, 2, 2, 1, 2 }, new[] { Int($"Begin{kind}Category", "Length"), Int($"Add{kind}", "mm", "x"),
                    Int($"Add{kind}", "in", "y"), Int($"End{kind}Category"), Int($"Begin{kind}Category", "Mass"), Int($"Clear{kind}s") });
            foreach (var (begin, add, end) in new[] { ("BeginMaterials", "AddMaterial", "EndMaterials"), ("BeginAppearance", "AddAppearance", "EndAppearance") })
                Assert.Equal(new[] { 0, 1, 2, 2, 2 }, new[] { Int(begin), Int(add, "Steel"), Int(add, "Copper"), Int(end), Int(begin) });
            // The count grows by one with each custom property.
            Assert.Equal(new[] { 1, 2 }, new[] { Int("AddCustomIProp", "Vendor", 2, 30), Int("AddCustomIProp", "Cost", 3, 5) });
            bom.Send("Uninitialize");
        }

        [Fact]
        public void TheWindowOpensModelessOverItsOwnerOrModal()
        {
            Filled();
            // Finishing initialization also sends BOMInitializationFinished back over the other
            // channel.
            Assert.Equal(1, Int("FinalInitializeBOM", 0, "Member-01"));
            Assert.Equal("BOMInitializationFinished", back.Received.Last().Message);
            // Setting the filter to its current value returns 0.
            Assert.Equal((1, 0), (Int("SetMergeDisplayFilter", 2), Int("SetMergeDisplayFilter", 2)));
            using (var owner = new Form())
            {
                // Mode 0 opens modeless; the owner's handle travels as a 64-bit value and becomes
                // the form's Owner.
                Assert.Equal(1, Int("LaunchGlobalBOM", "BOM", 0, owner.Handle.ToInt64()));
                Assert.Same(owner, Editor().Owner);
                bom.Send("TerminateGlobalBOM");
                Assert.False(Editor().Visible);
                Assert.Equal(1, Int("LaunchGlobalBOM", "BOM", 0, owner.Handle.ToInt64()));
                bom.Send("TerminateGlobalBOM");
            }
            Init();
            // Mode 1 is modal, so the send below blocks inside the dialog's own message loop. This
            // WinForms timer ticks within that loop after 50 ms, records that the window is
            // visible and terminates it, which ends the dialog with Cancel; without it the send
            // would never return.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            bool shown = false;
            timer.Tick += (sender, e) => { timer.Stop(); shown = Editor().Visible; bom.Send("TerminateGlobalBOM"); };
            timer.Start();
            Assert.Equal((int)DialogResult.Cancel, Int("LaunchGlobalBOM", "BOM", 1, 0L));
            Assert.True(shown);
            bom.Send("Uninitialize");
        }

        [Fact]
        public void BestFitAndTheTreeLookReachEveryView()
        {
            Filled();
            View("Parts Only");
            bom.Send("BeginView", 0);
            // A 60-character part number under Bolt gives column 0 a long, deep cell for best fit
            // to measure.
            Item("Long", "Bolt", 20, new string('W', 60));
            bom.Send("EndView");
            Assert.False(Bool("GetAutoBestFit"));
            bom.Send("SetAutoBestFit", true);
            Assert.True(Bool("GetAutoBestFit"));
            ITreeControlDotNET tree = Tree(0);
            // With best fit on, column 0 becomes wider than the text alone plus 48 pixels.
            Assert.True(tree.GetColumnWidth(0) > TextRenderer.MeasureText(new string('W', 60), ((Control)tree).Font).Width + 3 * 16);
            bom.Send("SetRowHeight", 31);
            bom.Send("SetIndicatorWidth", 42);
            bom.Send("SetTreeLevelWidth", 25);
            // Row height and indicator width must reach every view's grid, not only the first one.
            foreach (DataGridView grid in new[] { 0, 1 }.Select(v => ((Control)Tree(v)).Controls.OfType<DataGridView>().Single()))
            {
                Assert.Equal(31, grid.RowTemplate.Height);
                Assert.Equal(42, grid.RowHeadersWidth);
            }
            bom.Send("Uninitialize");
        }

        [Fact]
        public void LayoutsAreSavedAndRestoredAndTellWhetherTheyChanged()
        {
            Filled();
            byte[] saved = Save(0);
            BinaryReader changed = bom.Send("LayoutChanged", 0);
            // The reply carries two flags, both false for a layout just filled.
            Assert.Equal((false, false), (changed.ReadBoolean(), changed.ReadBoolean()));
            int width = Tree(0).GetColumnWidth(0);
            bom.Send("SetColumnCaption", 0, "Part", "Number");
            bom.Send("SetAutoBestFit", true);
            // Best fit changes the width, so the restore below must bring back the saved width
            // even with best fit still on.
            Assert.NotEqual(width, Tree(0).GetColumnWidth(0));
            bom.Send("InsertColumn", 0, "Mass", "1", "Mass", "1", "0", 3, 0);
            Assert.True(Bool("LayoutChanged", 0));
            // Restoring undoes the Mass column, the caption and the width, and clears the changed
            // flag.
            Assert.Equal(3, Restore(0, saved));
            Assert.False(Bool("LayoutChanged", 0));
            Assert.Equal(new[] { "Part", "Qty" }, Used(0));
            Assert.Equal(("Part caption", width), (Tree(0).GetColumnCaption(0), Tree(0).GetColumnWidth(0)));
            string file = Path.GetTempFileName();
            bom.Send("RemoveColumn", 0, "Qty");
            bom.Send("SaveLayoutToXml", 0, file);
            bom.Send("InsertColumn", 0, "Cost", "1", "Cost", "1", "0", 0, 0);
            // The XML file holds the layout saved after Qty was removed, so restoring it drops
            // Cost and brings back just Part.
            Assert.Equal(3, Int("RestoreLayoutFromXml", 0, file));
            File.Delete(file);
            Assert.Equal(new[] { "Part" }, Used(0));
            // Marks the layout as changed even though nothing in it changed.
            bom.Send("SetLayoutChanged", 0);
            Assert.True(Bool("LayoutChanged", 0));
            bom.Send("ClearColumns", 0);
            changed = bom.Send("LayoutChanged", 0);
            // Clearing the columns sets both flags.
            Assert.Equal((true, true), (changed.ReadBoolean(), changed.ReadBoolean()));
            bom.Send("Uninitialize");
        }

        [Fact]
        public void RowsAreSelectedByItemIdAndTheSavedSelectionComesBack()
        {
            Filled();
            ITreeControlDotNET tree = Tree(0);
            // Asks for ids 12, 99 and 11 in view 0; 99 matches no row, so 2 rows are selected and
            // the focus goes to 12.
            Assert.Equal(2, Int("SetCurrentItem", 0, 3, 12, 99, 11));
            Assert.Equal(new[] { 11, 12 }, Selected(tree));
            Assert.Equal(12, (int)tree.GetNodeTag(tree.GetFocusedRow()));
            bom.Send("ClearBOMSelection");
            Assert.Empty(Selected(tree));
            bom.Send("BeginView", 0);
            Item("Asm2", "", 20, "A-2");
            Item("Pin", "Asm2", 21, "P-1");
            bom.Send("EndView");
            // Five rows show: Asm, Bolt, Nut, Asm2 and Pin.
            Assert.Equal(5, tree.GetVisibleNodesCount());
            bom.Send("HighlightItem", 1, 11, true, false);
            Assert.Equal(new[] { 11 }, Selected(tree));
            // Asm stays open to Bolt and Nut, Asm2 is closed over Pin.
            Assert.Equal(4, tree.GetVisibleNodesCount());
            // Remembers that Bolt (11) is selected, so the selection comes back after ClearView
            // once a row with that id is added again.
            Assert.Equal(1, Int("SaveItemSelectedState", 0));
            bom.Send("ClearView", 0);
            bom.Send("BeginView", 0);
            Item("Asm", "", 10, "A-1");
            Item("Bolt", "Asm", 11, "B-1");
            bom.Send("EndView");
            Assert.Equal(new[] { 11 }, Selected(tree));
            bom.Send("Uninitialize");
        }

        [Fact]
        public void TheWindowOpensAtTheInitialTabAndTabsKeepTheirRefreshMarks()
        {
            Filled();
            View("Parts Only");
            // The initial tab must be set before launch for the window to open on view 1.
            bom.Send("SetInitialTab", 1);
            bom.Send("LaunchGlobalBOM", "BOM", 0, 0L);
            Assert.Equal(1, Int("GetSelectedTab"));
            Assert.Equal(1, Int("GetSchemeIdIndex"));
            bom.Send("MarkTabForRefresh", 1, true);
            Assert.True(Bool("IsTabMarkedForRefresh", 1));
            Assert.False(Bool("IsTabMarkedForRefresh", 0));
            bom.Send("TerminateGlobalBOM");
            bom.Send("Uninitialize");
        }

        [Fact]
        public void SortKeysAreTheViewsSortWithDirections()
        {
            Filled();
            // The layout is passed as raw UTF-8 XML. The NoSuchColumn key is dropped, leaving Qty
            // descending then Part ascending, and under that sort node 2 comes before node 1.
            Restore(0, Encoding.UTF8.GetBytes("<Layout><SortKey Field='Qty' Order='Descending'/><SortKey Field='NoSuchColumn' Order='Ascending'/><SortKey Field='Part' Order='Ascending'/></Layout>"));
            Assert.True(Tree(0).GetNodeIndexById(2) < Tree(0).GetNodeIndexById(1));
            BinaryReader keys = bom.Send("GetUISortKeys", 0);
            // The reply is a count followed by pairs of a field name and a SortOrder as an int.
            Assert.Equal(2, keys.ReadInt32());
            Assert.Equal(("Qty", (int)SortOrder.Descending), (keys._ReadString(), keys.ReadInt32()));
            Assert.Equal(("Part", (int)SortOrder.Ascending), (keys._ReadString(), keys.ReadInt32()));
            // A click on the Qty header sorts by it alone, going up.
            var grid = ((Control)Tree(0)).Controls.OfType<DataGridView>().Single();
            // Calls the protected handler directly, for column 1 (Qty) and row -1, the header row.
            typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(1, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
            keys = bom.Send("GetUISortKeys", 0);
            // The click replaced both keys with a single ascending Qty key.
            Assert.Equal((1, "Qty", (int)SortOrder.Ascending), (keys.ReadInt32(), keys._ReadString(), keys.ReadInt32()));
            bom.Send("Uninitialize");
        }

        [Fact]
        public void ChoosingACustomMenuItemReachesTheHost()
        {
            Filled();
            // Adds Tools at the top level and then Renumber under it, named by its parent's name.
            bom.Send("AddCustomContextMenuItem", "", true, "Tools", "Tools", true, false);
            bom.Send("AddCustomContextMenuItem", "Tools", false, "Renumber", "Renumber...", true, true);
            // A right click on a row, as the window's messages bring it, opens the editor's menu alone.
            var tree = (Control)Tree(0);
            var grid = tree.Controls.OfType<DataGridView>().Single();
            bom.Send("LaunchGlobalBOM", "BOM", 0, 0L);
            var cell = grid.GetCellDisplayRectangle(0, 1, false);
            // These are the Win32 right-button down and up messages, with wParam 2 for the right
            // button held. lParam packs x in the low 16 bits and y in the high 16: (cell.X + 2) |
            // ((cell.Y + 2) << 16), because + binds tighter than << and << tighter than |.
            foreach (int button in new[] { 0x204, 0x205 })
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(grid, new object[] { Message.Create(grid.Handle, button, (IntPtr)2, (IntPtr)(cell.X + 2 | cell.Y + 2 << 16)) });
            // Collects every ContextMenuStrip field of the TreeControl plus the tree's own menu,
            // and requires that only the tree's own menu is visible.
            var menus = typeof(TreeControl).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(f => f.GetValue(tree)).OfType<ContextMenuStrip>();
            Assert.Equal(new[] { tree.ContextMenuStrip }, menus.Append(tree.ContextMenuStrip).Where(m => m.Visible));
            bom.Send("SetCurrentItem", 0, 2, 11, 12);
            var tools = (ToolStripMenuItem)tree.ContextMenuStrip.Items.Find("Tools", false).Single();
            // The drop-down opens with a separator, so Renumber is at index 1.
            Assert.IsType<ToolStripSeparator>(tools.DropDownItems[0]);
            tools.DropDownItems[1].PerformClick();
            var (message, input) = back.Received.Last();
            // The payload is view 0 and 2 selected rows. Each row follows as its id path from the
            // top, count first (2, 10, 11 for Bolt under Asm), and the item's name comes last.
            Assert.Equal(("ExecuteCustomContextMenuItem", 0, 2), (message, input.ReadInt32(), input.ReadInt32()));
            for (int id = 11; id <= 12; id++)
                Assert.Equal(new[] { 2, 10, id }, new[] { input.ReadInt32(), input.ReadInt32(), input.ReadInt32() });
            Assert.Equal("Renumber", input._ReadString());
            bom.Send("Uninitialize");
        }

        [Fact]
        public void EditorRequestsReachTheHostAndAnswersComeBack()
        {
            // Calls the message terminal directly as IGlobalBOMMessage, the way the editor would,
            // so each call goes out over back.
            IGlobalBOMMessage host = IOPxGlobalBOMMessageCommTerm.CommTerm;
            // CanRenumber gets true. Every other message gets 7, true, "A-10" and 5, which
            // PrepareRenumber reads back as its result and its out values in that order.
            back.Answer = (message, input) => message == "CanRenumber" ? Host.Bytes(true) : Host.Bytes(7, true, "A-10", 5);
            Assert.True(host.CanRenumber(2, new[] { new[] { 10, 11 }, new[] { 12 } }));
            BinaryReader sent = back.Received.Last().Input;
            // View 2, then 2 rows, each length-prefixed: [2: 10, 11] and [1: 12].
            Assert.Equal(new[] { 2, 2, 2, 10, 11, 1, 12 }, Enumerable.Range(0, 7).Select(_ => sent.ReadInt32()));
            Assert.Equal(7, host.PrepareRenumber(1, 0, new[] { 10 }, new IntPtr(99), out bool allRows, out string start, out int increment));
            Assert.Equal((true, "A-10", 5), (allRows, start, increment));
            sent = back.Received.Last().Input;
            // After the view, the mode and the one-item id array, the IntPtr is sent as a 64-bit
            // 99.
            Assert.Equal(("PrepareRenumber", 1, 0, 1, 10, 99L), (back.Received.Last().Message, sent.ReadInt32(), sent.ReadInt32(), sent.ReadInt32(), sent.ReadInt32(), sent.ReadInt64()));
        }
    }
}
