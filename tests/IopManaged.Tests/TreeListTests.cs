/*
 * Drives the tree-list endpoint through Host messages. Each test builds a small tree with Tree,
 * sends setters and getters with the handle h as the first argument, reads the replies in the wire
 * format and ends with Destroy. Node ids are handed out in the order nodes are added and are not
 * reused, while node indices follow tree order. Some tests reach the WinForms control through
 * Control.FromHandle on h to type find text, scroll or send keys, and then read the events the
 * endpoint sent back to Host.Transfer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Inventor.IPC;
using Xunit;

namespace IopManaged.Tests
{
    public class TreeListTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Host, and the Host
        /// constructor runs Initialize before opening the endpoint.
        /// </summary>
        readonly Host host = new Host("IOPxXtraTreeList");
        /// <summary>
        /// Handle of the tree built by Tree; the helpers below send it as the first argument.
        /// </summary>
        ulong h;

        // A tree with columns "Name" and "Qty" (key field "Name") and nodes a, b under a, c.
        void Tree()
        {
            // CreateNew replies with the tree's handle as a UInt64; later tests cast it to IntPtr
            // for Control.FromHandle.
            h = host.Send("CreateNew").ReadUInt64();
            // The first flag makes the column visible; Columns adds one with false and finds it
            // hidden.
            host.Send("AddColumn", h, "P1", "Name", "Name", true, false, 0, true);
            host.Send("AddColumn", h, "P2", "Qty", "Quantity", true, false, 0, true);
            // Node text is split on this delimiter into cells in column order, so "a|1" puts a
            // under Name and 1 under Qty.
            host.Send("SetDelimiter", h, "|");
            host.Send("SetKeyFieldName", h, "Name");
            // Parent -1 adds a root and parent 0 puts b under a, so the ids are a=0, b=1, c=2.
            host.Send("AddNode", h, "a|1", -1);
            host.Send("AddNode", h, "b|2", 0);
            host.Send("AddNode", h, "c|3", -1);
        }

        /// <summary>
        /// Each helper puts h before the arguments and reads one value from the reply; Str uses the
        /// wire string reader.
        /// </summary>
        int Int(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray()).ReadInt32();
        bool Bool(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray()).ReadBoolean();
        string Str(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray())._ReadString();

        /// <summary>
        /// Rectangles come back as four ints whose last two exceed the first two, so the asserts
        /// treat them as left, top, right, bottom.
        /// </summary>
        int[] Ints(string message, int count, params object[] args)
        {
            var reply = host.Send(message, new object[] { h }.Concat(args).ToArray());
            return Enumerable.Range(0, count).Select(_ => reply.ReadInt32()).ToArray();
        }

        /// <summary>
        /// Lists every id from 0 to GetNodeCount-1 that has a visible index of 0 or more; this only
        /// matches the tree's ids while no node has been removed.
        /// </summary>
        int[] Visible() => Enumerable.Range(0, Int("GetNodeCount")).Where(i => Int("GetNodeVisibleIndex", i) >= 0).ToArray();

        [Fact]
        public void CreateNewAndDestroyByHandleAndAnUnknownHandleDoesNothing()
        {
            ulong a = host.Send("CreateNew").ReadUInt64(), b = host.Send("CreateNew").ReadUInt64();
            Assert.NotEqual(a, b);
            host.Send("Destroy", a);
            // After Destroy the handle no longer maps to a Control.
            Assert.Null(Control.FromHandle((IntPtr)(long)a));
            // A destroyed or unknown handle gives an empty reply instead of an error, for getters
            // and adders alike.
            Assert.Equal(0, host.Send("GetNodeCount", a).BaseStream.Length);
            Assert.Equal(0, host.Send("AddNode", 12345UL, "x", -1).BaseStream.Length);
            Assert.Equal(0, host.Send("AddNodeEx", 12345UL, "Arial", 9, 0, 0L, 0).BaseStream.Length);
            host.Send("Destroy", 12345UL);
            // Destroying a and an unknown handle leaves b usable; b has no nodes yet.
            Assert.Equal(0, host.Send("GetNodeCount", b).ReadInt32());
            host.Send("Destroy", b);
        }

        [Fact]
        public void Columns()
        {
            Tree();
            // AddColumn replies with the new column's index; Note is added hidden, so the visible
            // count stays 2 and its visible index is -1.
            Assert.Equal(2, Int("AddColumn", "P3", "Note", "Note", false, true, 0, false));
            Assert.Equal(new[] { 3, 2 }, new[] { Int("GetColumnCount"), Int("GetVisibleColumnCount") });
            Assert.Equal(-1, Int("GetColumnVisibleIndex", 2));
            // Moving Note to visible position 0 pushes Name and Qty to positions 1 and 2.
            host.Send("SetColumnVisibleIndex", h, 2, 0);
            Assert.Equal(new[] { 1, 2, 0 }, new[] { 0, 1, 2 }.Select(c => Int("GetColumnVisibleIndex", c)));
            // Next and previous follow visible order: Name (0) comes after Note, and nothing comes
            // before it (-1).
            Assert.Equal(new[] { 0, -1 }, new[] { Int("GetNextVisibleColumnIndex", 2), Int("GetPreVisibleColumnIndex", 2) });
            host.Send("SetColumnVisible", h, 0, false);
            // With Name hidden, the next visible column after Note is Qty (1).
            Assert.Equal(1, Int("GetNextVisibleColumnIndex", 2));
            Assert.False(Bool("GetColumnVisible", 0));
            host.Send("SetColumnCaption", h, 1, "Qty");
            host.Send("SetColumnWidth", h, 1, 77);
            host.Send("SetColumnTag", h, 1, 9);
            host.Send("SetColumnCustomSortMode", h, 1, true);
            Assert.Equal("Qty", Str("GetColumnCaption", 1));
            Assert.Equal(new[] { 77, 9 }, new[] { Int("GetColumnWidth", 1), Int("GetColumnTag", 1) });
            Assert.True(Bool("GetColumnCustomSortMode", 1));
            // Removing column 0 moves Qty down to index 0.
            host.Send("RemoveColumn", h, 0);
            Assert.Equal("Qty", Str("GetColumnCaption", 0));
            host.Send("ClearColumns", h);
            // ClearColumns also removes the nodes, since the node count reads 0.
            Assert.Equal(new[] { 0, 0 }, new[] { Int("GetColumnCount"), Int("GetNodeCount") });
            host.Send("Destroy", h);
        }

        [Fact]
        public void Nodes()
        {
            Tree();
            Assert.Equal(3, Int("GetNodeCount"));
            // Until the tree changes, each id equals its index.
            Assert.Equal(new[] { 0, 1, 2 }, new[] { 0, 1, 2 }.Select(i => Int("GetNodeIndexById", i)));
            // d gets id 3 under a, but its index is 2 because indices follow tree order a, b, d,
            // c.
            Assert.Equal(3, Int("AddNode", "d|4", 0));
            Assert.Equal(2, Int("GetNodeIndexById", 3));
            Assert.Equal(1, Int("GetNodeLevel", 3));
            Assert.Equal(0, Int("GetParentNode", 3));
            // b's next sibling is d, since both are children of a.
            Assert.Equal(3, Int("GetNextSiblingNode", 1));
            // The lookup uses the key field Name, and an unknown key gives -1.
            Assert.Equal(2, Int("GetNodeIdByKeyValue", "c"));
            Assert.Equal(-1, Int("GetNodeIdByKeyValue", "z"));
            // The tag holds 64 bits: ulong.MaxValue reads back as -1 when read as Int64.
            host.Send("SetNodeTag", h, 3, ulong.MaxValue);
            Assert.Equal(-1L, host.Send("GetNodeTag", h, 3).ReadInt64());
            // Removing a also removes its children b and d, which leaves only c.
            host.Send("RemoveNode", h, 0);
            Assert.Equal(1, Int("GetNodeCount"));
            host.Send("ClearNodes", h);
            // Ids keep counting after ClearNodes, so e gets 4; text with no delimiter fills column
            // 0.
            Assert.Equal(4, Int("AddNode", "e", -1));
            Assert.Equal("e", Str("GetCellValue", 4, 0));
            // The payload is written by an Action<BinaryWriter>: handle, font name, two ints, then
            // for each of two cells a string, three ints and a string, then tag 77 and parent id
            // 4, which puts the new node at level 1.
            Assert.Equal(5, host.Send("AddNodeEx", (Action<BinaryWriter>)(w =>
            {
                w.Write(h); w._WriteString("Arial"); w.Write(12); w.Write(2);
                w._WriteString("f"); w.Write(0); w.Write(0); w.Write(0); w._WriteString("F!");
                w._WriteString("6"); w.Write(unchecked((int)0xFFFF0000)); w.Write(0); w.Write(0); w._WriteString("");
                w.Write(77L); w.Write(4);
            })).ReadInt32());
            Assert.Equal(1, Int("GetNodeLevel", 5));
            Assert.Equal(77L, host.Send("GetNodeTag", h, 5).ReadInt64());
            Assert.Equal("6", Str("GetCellValue", 5, 1));
            host.Send("Destroy", h);
        }

        [Fact]
        public void Cells()
        {
            Tree();
            // Node 2 is c and column 1 is Qty.
            host.Send("SetCellValueS", h, 2, 1, "30");
            host.Send("SetCellTag", h, 2, 1, 5);
            host.Send("SetCellDisplayText", h, 2, 1, "thirty");
            // Display text is kept apart from the value, so the value still reads "30".
            Assert.Equal("30", Str("GetCellValue", 2, 1));
            host.Send("SetCellValueB", h, 2, 0, true);
            // A boolean value reads back as the string "True".
            Assert.Equal("True", Str("GetCellValue", 2, 0));
            Assert.Equal(5, Int("GetCellTag", 2, 1));
            // A cell that was never tagged reads 0.
            Assert.Equal(0, Int("GetCellTag", 2, 0));
            // An unknown node id gives an empty reply.
            Assert.Equal(0, host.Send("GetCellValue", h, 9, 0).BaseStream.Length);
            host.Send("Destroy", h);
        }

        [Fact]
        public void Expansion()
        {
            Tree();
            // d (id 3) goes under b, which makes the three-level branch a, b, d.
            host.Send("AddNode", h, "d|4", 1);
            // Nodes start collapsed, so only the roots a and c are visible.
            Assert.Equal(new[] { 0, 2 }, Visible());
            host.Send("FullExpandNode", h, 0);
            // FullExpandNode opens a and all of its descendants: four rows show, with d at visible
            // index 2 (a, b, d, c).
            Assert.Equal(new[] { 4, 2 }, new[] { Int("GetVisibleNodesCount"), Int("GetNodeVisibleIndex", 3) });
            Assert.True(Bool("IsExpanded", 1));
            Assert.False(Bool("IsExpanded", 2));
            host.Send("SaveExpandedState", h);
            // Collapsing a hides its children but keeps b's own expanded flag;
            // RestoreExpandedState then reopens a.
            host.Send("CollapseNode", h, 0);
            Assert.Equal(new[] { 0, 2 }, Visible());
            Assert.True(Bool("IsExpanded", 1));
            host.Send("RestoreExpandedState", h);
            Assert.Equal(4, Int("GetVisibleNodesCount"));
            // With auto-expand on, adding e and then f under e (id 4) leaves all six nodes visible
            // without an explicit expand.
            host.Send("SetAutoExpand", h, true);
            host.Send("AddNode", h, "e|5", -1);
            host.Send("AddNode", h, "f|6", 4);
            Assert.Equal(6, Int("GetVisibleNodesCount"));
            host.Send("Destroy", h);
        }

        [Fact]
        public void FocusSelectionAndHitTests()
        {
            Tree();
            // Focusing b expands its parent a so that b can be shown.
            host.Send("SetFocusedRow", h, 1);
            Assert.Equal(1, Int("GetFocusedRow"));
            Assert.True(Bool("IsExpanded", 0));
            host.Send("SetFocusedCol", h, 1);
            Assert.Equal(1, Int("GetFocusedCol"));
            // Without multi-selection, selecting c replaces a, so one node stays selected.
            host.Send("SelectNode", h, 0, true);
            host.Send("SelectNode", h, 2, true);
            Assert.Equal(new[] { 1, 2, -1 }, new[] { Int("GetSelectedNodesCount"), Int("GetSelectedNodeId", 0), Int("GetSelectedNodeId", 1) });
            host.Send("SetAllowMultiSelection", h, true);
            // With multi-selection on, SelectOffspring adds a's child b next to c and does not
            // select a itself.
            host.Send("SelectOffspring", h, 0);
            Assert.Equal(new[] { 1, 2 }, new[] { Int("GetSelectedNodeId", 0), Int("GetSelectedNodeId", 1) });
            Assert.False(Bool("IsSelected", 0));
            host.Send("ClearSelection", h);
            Assert.Equal(0, Int("GetSelectedNodesCount"));
            // Gets the rectangles of the cell at node 2, column 1 and of column 1's header; the
            // header starts at top 0 and shares the cell's left edge.
            int[] cell = Ints("GetCellRect", 4, 2, 1), header = Ints("GetColumnHeaderRect", 4, 1);
            Assert.True(cell[2] > cell[0] && cell[3] > cell[1] && header[1] == 0 && header[0] == cell[0]);
            // A point 2 pixels inside the cell maps back to row 2 and column 1; a point at y 2 is
            // in the header and gives row -1.
            Assert.Equal(new[] { 2, 1 }, new[] { Int("GetRowByPoint", cell[0] + 2, cell[1] + 2), Int("GetColByPoint", cell[0] + 2, cell[1] + 2) });
            Assert.Equal(-1, Int("GetRowByPoint", cell[0] + 2, 2));
            // With 60-pixel rows, focusing c scrolls it to the top; after scrolling back to 0, y
            // 30 falls in a's row.
            host.Send("SetRowHeight", h, 60);
            host.Send("SetFocusedRow", h, 2);
            Assert.Equal(2, Int("GetTopVisibleNodeIndex"));
            host.Send("SetTopVisibleNodeIndex", h, 0);
            Assert.Equal(0, Int("GetRowByPoint", 2, 30));
            host.Send("Destroy", h);
        }

        [Fact]
        public void FilterAndFind()
        {
            Tree();
            // EnableFind provides the TextBox that is typed into below; its text starts out empty.
            host.Send("EnableFind", h);
            Assert.True(Bool("IsFindTextEmpty"));
            Assert.False(Bool("IsFindPanelHasFocus"));
            host.Send("ExpandTlistAll", h);
            // With b hidden, c (2) follows a, a precedes c, and nothing follows c (-1).
            host.Send("SetNodeVisible", h, 1, false);
            Assert.Equal(new[] { 2, 2, 0 }, new[] { Int("GetVisibleNodesCount"), Int("GetNextVisibleNodeId", 0), Int("GetPreVisibleNodeId", 2) });
            Assert.Equal(-1, Int("GetNextVisibleNodeId", 2));
            // With every reply false, FilterNodes makes all three nodes visible again, b included.
            host.Answer = (message, input) => Host.Bytes(false);
            host.Send("FilterNodes", h);
            Assert.Equal(new[] { 0, 1, 2 }, Visible());
            // With Qty hidden, find text is matched on visible columns only: "b" keeps b and its
            // parent a, and "3", found only in c's hidden Qty cell, matches nothing.
            host.Send("SetColumnVisible", h, 1, false);
            var find = Control.FromHandle((IntPtr)h).Controls.OfType<TextBox>().Single();
            find.Text = "b";
            Assert.Equal(new[] { 0, 1 }, Visible());
            find.Text = "3";
            Assert.Empty(Visible());
            host.Send("Destroy", h);
        }

        [Fact]
        public void ExportWritesTheVisibleRowsTexts()
        {
            Tree();
            string file = Path.GetTempFileName();
            // The export uses the display text and the new column order, and it leaves out b
            // because a is collapsed; each of the two rows is written as tab-separated cells.
            host.Send("SetCellDisplayText", h, 2, 1, "three");
            host.Send("SetColumnVisibleIndex", h, 1, 0);
            host.Send("ExportDataToTxt", h, file);
            Assert.Equal(new[] { "1\ta", "three\tc" }, File.ReadAllLines(file));
            File.Delete(file);
            host.Send("Destroy", h);
        }

        [Fact]
        public void LookSettersShowInTheGridsGeometry()
        {
            Tree();
            host.Send("SetRowHeight", h, 30);
            host.Send("SetColumnHeaderHeight", h, 30);
            host.Send("SetIndicatorWidth", h, 20);
            int[] a = Ints("GetCellRect", 4, 0, 0), c = Ints("GetCellRect", 4, 2, 0);
            // Row height 30 gives a cell 30 high, and c sits one row below a because b is
            // collapsed.
            Assert.Equal(new[] { 30, 30 }, new[] { a[3] - a[1], c[1] - a[1] });
            // Hiding the 20-pixel indicator moves cells 20 left, the 50-pixel header moves them 20
            // down, and fixing Qty left puts it at visible index 0, where Name used to be.
            host.Send("ShowRowIndicator", h, false);
            host.Send("SetColumnHeaderHeight", h, 50);
            host.Send("SetColumnFixedLeft", h, 1, true);
            Assert.Equal(0, Int("GetColumnVisibleIndex", 1));
            Assert.Equal(new[] { a[0] - 20, a[1] + 20 }, Ints("GetCellRect", 2, 0, 1));
            host.Send("AddImage", h, 3, 0, 0, 16, 12);
            host.Send("SetCellPicture", h, 0, 1, 3);
            host.Send("SetTreeLevelWidth", h, 10);
            // The picture rectangle for a is 16 by 12, the size passed to AddImage, and starts 10
            // left of a's first cell rectangle.
            int[] pic = Ints("GetPictureRect", 4, 0);
            Assert.Equal(new[] { a[0] - 10, 16, 12 }, new[] { pic[0], pic[2] - pic[0], pic[3] - pic[1] });
            host.Send("Destroy", h);
        }

        [Fact]
        public void EventsReachTheHostAsNamedMessagesAndTheFilterReplyDecides()
        {
            Tree();
            // The host hides node 2 itself and says so; the other nodes are left to the filter.
            host.Answer = (message, input) =>
            {
                if (message != "FilterNode")
                    return new byte[0];
                // The answer reads only the handle and the node id from the payload.
                input.ReadInt64();
                bool handled = input.ReadInt32() == 2;
                if (handled)
                    host.Send("SetNodeVisible", h, 2, false);
                return Host.Bytes(handled);
            };
            host.Send("SetNodeVisible", h, 1, false);
            host.Send("ExpandTlistAll", h);
            host.Send("FilterNodes", h);
            // a and b end up visible, b included though it was hidden before, while c stays
            // hidden.
            Assert.Equal(new[] { 0, 1 }, Visible());
            // ExpandTlistAll raises BeforeExpand and AfterExpand only for a, the one node with
            // children.
            var expand = host.Received.Where(r => r.Message.EndsWith("Expand")).Select(r => (r.Message, r.Input.ReadInt64(), r.Input.ReadInt32()));
            Assert.Equal(new[] { ("BeforeExpand", (long)h, 0), ("AfterExpand", (long)h, 0) }, expand);
            var filter = host.Received.Where(r => r.Message == "FilterNode").Select(r => (r.Input.ReadInt64(), r.Input.ReadInt32(), r.Input.ReadBoolean()));
            // Each node is offered to FilterNode once, in id order.
            Assert.Equal(new[] { ((long)h, 0, true), ((long)h, 1, true), ((long)h, 2, true) }, filter);
            var grid = Control.FromHandle((IntPtr)h).Controls.OfType<DataGridView>().Single();
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // The two scroll-bar ends and a window message carrying the Subtract key are raised
            // through non-public members, so the grid reports them without real input.
            foreach (string bar in new[] { "VerticalScrollBar", "HorizontalScrollBar" })
                typeof(ScrollBar).GetMethod("OnScroll", flags).Invoke(typeof(DataGridView).GetProperty(bar, flags).GetValue(grid), new object[] { new ScrollEventArgs(ScrollEventType.EndScroll, 0) });
            typeof(Control).GetMethod("WndProc", flags).Invoke(grid, new object[] { Message.Create(grid.Handle, 0x100, (IntPtr)Keys.Subtract, IntPtr.Zero) });
            // The events arrive in the order they were raised: vertical drag, horizontal drag,
            // then the collapse.
            Assert.Equal(new[] { "VScrollbarDrag", "HScrollbarDrag", "AfterCollapse" }, host.Received.Select(r => r.Message).Where(m => m.EndsWith("Drag") || m == "AfterCollapse"));
            host.Send("Destroy", h);
        }
    }
}
