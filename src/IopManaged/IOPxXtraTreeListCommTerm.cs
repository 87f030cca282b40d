/*
 * Lets a peer drive tree-list controls over a message channel and hears back about their events.
 * CreateNew builds a tree through TreeListFactory, stores it in a map keyed by its handle and
 * returns that handle. Every later handler takes that handle, finds the tree through
 * _safe_call_tree, forwards the call and writes any result to the reply stream. Events raised by a
 * tree go the other way through OnMessage, which sends a named message carrying the handle.
 * Handlers need CreateNew first and stop working after Destroy; an unknown handle or a failing
 * call is swallowed and leaves the reply unwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Inventor.IPC;
using CustomTreeListLib;

namespace Autodesk.IopManaged
{
    /// <summary>
    /// One instance serves any number of trees at once. Handlers tell trees apart only by the
    /// handle argument, and OnMessage tells them apart by the handle the tree passes with its
    /// event.
    /// </summary>
    class IOPxXtraTreeListCommTerm : CommTermEx
    {
        /// <summary>
        /// Static slot of this class's own type, readable and settable within the assembly; the
        /// code here neither reads nor assigns it.
        /// </summary>
        internal static IOPxXtraTreeListCommTerm CommTerm { get; set; }
        /// <summary>
        /// Holds the live trees. Each entry is added by CreateNew and taken out by Destroy, and its
        /// key is the same value the peer sends back as the first argument of every handler.
        /// </summary>
        private Dictionary<UInt64, ITreeControlDotNET> _trees = new Dictionary<UInt64, ITreeControlDotNET>();
        /// <summary>
        /// The output channel goes to the base class. Register runs inside the constructor, so
        /// handlers are set up as soon as the object exists, with no separate start call.
        /// </summary>
        public IOPxXtraTreeListCommTerm(IMessageChannel outputMessageChannel) : base(outputMessageChannel)
        {
            Register();
        }
        /// <summary>
        /// Shared wrapper for nearly every handler. It looks up the tree and runs the given action
        /// on it, catching every exception. An unknown handle or a throwing tree call therefore
        /// ends the message quietly. For handlers that reply, nothing after the failure point is
        /// written to the reply stream.
        /// </summary>
        private void _safe_call_tree(UInt64 handle, Action<ITreeControlDotNET> method)
        {
            try
            {
                // The dictionary indexer throws KeyNotFoundException for a handle that CreateNew
                // never returned or that Destroy has removed. The catch below absorbs it, so the
                // action never runs.
                ITreeControlDotNET tree = _trees[handle];
                method(tree);
            }
            catch (Exception){ }
        }
        /// <summary>
        /// Unlike the other handlers it takes no handle and does not go through _safe_call_tree, so
        /// a failure in the factory or in GetHandle is not caught here.
        /// </summary>
        [MessageHandlerEx]
        void CreateNew(BinaryWriter output)
        {
            ITreeControlDotNET tree = TreeListFactory.CreateTreeList();
            // The subscription stays in place until Destroy detaches it, so from this point every
            // event this tree raises reaches OnMessage.
            tree.Message += OnMessage;
            // The handle is converted to UInt64 and serves both as the map key and as the reply
            // value. Indexer assignment on the next line replaces any entry already under the same
            // key instead of throwing, as Add would.
            UInt64 handle = (UInt64)tree.GetHandle();
            _trees[handle] = tree;
            // Writes eight bytes, the handle, which the peer must pass back to address this tree.
            output.Write(handle);
        }
        [MessageHandlerEx]
        void Destroy(UInt64 handle)
        {
            // Unsubscribes before releasing and removing, so a destroyed tree sends no further
            // messages; an unknown handle throws at the lookup and is ignored, leaving the map
            // unchanged.
            try
            {
                _trees[handle].Message -= OnMessage;
                (_trees[handle] as IDisposable)?.Dispose();
                _trees.Remove(handle);
            }
            catch (Exception){ }
        }
        /// <summary>
        /// bValue goes to the tree's ReDraw unchanged; UpdateControl further down has the same
        /// effect as sending true here.
        /// </summary>
        [MessageHandlerEx]
        void Redraw(UInt64 handle, bool bValue) { _safe_call_tree(handle, (_tree) => { _tree.ReDraw(bValue); }); }

        /// <summary>
        /// This class keeps no count of pushes. Balancing PushDisableRedraw with PopDisableRedraw
        /// is left to the sender, and each call goes straight to the tree.
        /// </summary>
        [MessageHandlerEx]
        void PushDisableRedraw(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.PushDisableRedraw(); }); }

        [MessageHandlerEx]
        void PopDisableRedraw(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.PopDisableRedraw(); }); }

        /// <summary>
        /// Unlike most handlers, this one reads its arguments itself from the raw input stream. The
        /// order on the wire is handle, then the row record, then an Int32 index. The reply is the
        /// Int32 id the tree gives the new row.
        /// </summary>
        [MessageHandlerEx]
        void AddNodeEx(BinaryReader inputs, BinaryWriter replies)
        {
            UInt64 handle = inputs.ReadUInt64();
            // The row and index are read inside the action. For an unknown handle the lookup fails
            // first, so those bytes stay unread in the input stream and no row id is written.
            _safe_call_tree(handle, (_tree) => {
                // InputParametersEx.ReadRow must consume exactly the row record, because the index
                // is read straight after it from the same stream.
                RowInfo rowInfo = InputParametersEx.ReadRow(inputs);
                int index = inputs.ReadInt32();
                int rowId = _tree.AddNodeEx(rowInfo, index);
                replies.Write(rowId);
            });
        }

        /// <summary>
        /// parameters is passed as one string and parentNodeId names the parent. The reply is the
        /// Int32 row id returned by the tree.
        /// </summary>
        [MessageHandlerEx]
        void AddNode(UInt64 handle, string parameters, int parentNodeId, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { int rowId = _tree.AddNode(parameters, parentNodeId); replies.Write(rowId); }); }

        /// <summary>
        /// All seven column settings are forwarded in the order the tree's AddColumn expects, and
        /// the Int32 column id it returns is the reply. That id is what later column handlers take
        /// as col.
        /// </summary>
        [MessageHandlerEx]
        void AddColumn(UInt64 handle, string property, string fieldName, string caption, bool visible, bool readOnly, int type, bool bCanMoved, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { int colId = _tree.AddColumn(property, fieldName, caption, visible, readOnly, type, bCanMoved); replies.Write(colId); }); }

        /// <summary>
        /// The tag comes back as an IntPtr and is widened with ToInt64, so the reply is always
        /// eight bytes. That gives the same bit pattern SetNodeTag stores from its UInt64 argument.
        /// </summary>
        [MessageHandlerEx]
        void GetNodeTag(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { Int64 tag = _tree.GetNodeTag(row).ToInt64(); replies.Write(tag); }); }

        [MessageHandlerEx]
        void GetNodeIdByKeyValue(UInt64 handle, string keyValue, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { int nodeId = _tree.GetNodeIdByKeyValue(keyValue); replies.Write(nodeId); }); }

        /// <summary>
        /// The cell bounds are written through InputParametersEx.WriteRect, so the reply layout is
        /// whatever that helper writes for a Rect. GetControlRect, GetPictureRect and
        /// GetColumnHeaderRect reply in the same layout.
        /// </summary>
        [MessageHandlerEx]
        void GetCellRect(UInt64 handle, int row, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { InputParametersEx.WriteRect(replies, _tree.GetCellBounds(row, col)); }); }

        [MessageHandlerEx]
        void GetControlRect(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { InputParametersEx.WriteRect(replies, _tree.GetBounds()); }); }

        /// <summary>
        /// Getters like this write the tree's return value with the BinaryWriter.Write overload
        /// that matches its type. The byte width of the reply therefore follows the tree method's
        /// return type, and the peer must read it with the same type.
        /// </summary>
        [MessageHandlerEx]
        void GetNodeCount(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNodeCount()); }); }

        [MessageHandlerEx]
        void GetColumnCount(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnCount()); }); }

        [MessageHandlerEx]
        void GetNodeLevel(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNodeLevel(row)); }); }

        /// <summary>
        /// The message name differs from the tree method it calls, GetParentNodeId; the reply is
        /// whatever id that method returns.
        /// </summary>
        [MessageHandlerEx]
        void GetParentNode(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetParentNodeId(row)); }); }

        [MessageHandlerEx]
        void GetFocusedRow(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetFocusedRow()); }); }

        [MessageHandlerEx]
        void GetFocusedCol(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetFocusedCol()); }); }

        /// <summary>
        /// x and y are passed as given; the point is hit-tested by the tree, and its result is the
        /// reply.
        /// </summary>
        [MessageHandlerEx]
        void GetColByPoint(UInt64 handle, int x, int y, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColByPoint(x, y)); }); }

        [MessageHandlerEx]
        void GetRowByPoint(UInt64 handle, int x, int y, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetRowByPoint(x, y)); }); }

        [MessageHandlerEx]
        void GetNextVisibleColumnIndex(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNextVisibleColumnIndex(col)); }); }

        [MessageHandlerEx]
        void GetPreVisibleColumnIndex(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetPreVisibleColumnIndex(col)); }); }

        /// <summary>
        /// These two step from a node id to the previous or next visible node id, as the tree
        /// reports them, so the peer can walk visible rows one call at a time.
        /// </summary>
        [MessageHandlerEx]
        void GetPreVisibleNodeId(UInt64 handle, int nodeId, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetPreVisibleNodeId(nodeId)); }); }

        [MessageHandlerEx]
        void GetNextVisibleNodeId(UInt64 handle, int nodeId, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNextVisibleNodeId(nodeId)); }); }

        [MessageHandlerEx]
        void GetVisibleColumnCount(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetVisibleColumnCount()); }); }

        [MessageHandlerEx]
        void GetVisibleNodesCount(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetVisibleNodesCount()); }); }

        [MessageHandlerEx]
        void GetNodeVisibleIndex(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNodeVisibleIndex(row)); }); }

        [MessageHandlerEx]
        void GetColumnVisibleIndex(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnVisibleIndex(col)); }); }

        [MessageHandlerEx]
        void GetColumnWidth(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnWidth(col)); }); }

        [MessageHandlerEx]
        void GetColumnVisible(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnVisible(col)); }); }

        [MessageHandlerEx]
        void GetColumnCustomSortMode(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnCustomSortMode(col)); }); }

        /// <summary>
        /// The caption is cast to string before it is written with _WriteString, so a caption value
        /// that is not a string makes the cast throw; _safe_call_tree swallows that and nothing is
        /// written.
        /// </summary>
        [MessageHandlerEx]
        void GetColumnCaption(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies._WriteString((string)_tree.GetColumnCaption(col)); }); }

        /// <summary>
        /// Builds a rectangle for a column header from the bounds of that column's cell in row
        /// argument 0. The header rectangle takes the cell's X, width and height, and only Y is
        /// replaced.
        /// </summary>
        [MessageHandlerEx]
        void GetColumnHeaderRect(UInt64 handle, int col, BinaryWriter replies)
        {
            _safe_call_tree(handle, (_tree) => {
                // Starts as a default Rect, so a tree with no nodes replies with that default
                // rectangle, since there is no row 0 to measure.
                Rect rect = new Rect();
                if (_tree.GetNodeCount() > 0)
                {
                    // Example: if the cell at row 0 of this column has bounds X=40, Y=22, width
                    // 100, height 18, the reply is X=40, Y=0, width 100, height 18.
                    rect = _tree.GetCellBounds(0, col);
                    rect.Y = 0; // Column Header is where the rows are not drawn.
                }
                InputParametersEx.WriteRect(replies, rect);
            });
        }

        [MessageHandlerEx]
        void GetNodeIndexById(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNodeIndexById(row)); }); }

        [MessageHandlerEx]
        void SetCellDisplayText(UInt64 handle, int row, int col, string name) { _safe_call_tree(handle, (_tree) => { _tree.SetCellDisplayText(row, col, name); }); }

        [MessageHandlerEx]
        void FilterNodes(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.FilterNodes(); }); }

        [MessageHandlerEx]
        void GetTopVisibleNodeIndex(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetTopVisibleNodeIndex()); }); }

        [MessageHandlerEx]
        void SetTopVisibleNodeIndex(UInt64 handle, int index) { _safe_call_tree(handle, (_tree) => { _tree.SetTopVisibleNodeIndex(index); }); }

        /// <summary>
        /// The UInt64 is cast to Int64 before it becomes an IntPtr, keeping all 64 bits. In the
        /// default unchecked context, 2^63 becomes Int64.MinValue, and GetNodeTag returns that same
        /// Int64 to the peer.
        /// </summary>
        [MessageHandlerEx]
        void SetNodeTag(UInt64 handle, int index, UInt64 newValue) { _safe_call_tree(handle, (_tree) => { _tree.SetNodeTag(index, new IntPtr((Int64)newValue)); }); }

        [MessageHandlerEx]
        void SetNodeVisible(UInt64 handle, int index, bool visible) { _safe_call_tree(handle, (_tree) => { _tree.SetNodeVisible(index, visible); }); }

        [MessageHandlerEx]
        void SetDelimiter(UInt64 handle, string delimiter) { _safe_call_tree(handle, (_tree) => { _tree.SetDelimiter(delimiter); }); }

        [MessageHandlerEx]
        void SetKeyFieldName(UInt64 handle, string keyFieldName) { _safe_call_tree(handle, (_tree) => { _tree.SetKeyFieldName(keyFieldName); }); }

        [MessageHandlerEx]
        void SetColumnHeaderFontName(UInt64 handle, int col, string name) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderFontName(col, name); }); }

        [MessageHandlerEx]
        void SetColumnHeaderFontSize(UInt64 handle, int col, float size) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderFontSize(col, size); }); }

        [MessageHandlerEx]
        void SetColumnHeaderFontGdiCharSet(UInt64 handle, int col, byte gdiCharSet) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderFontGdiCharSet(col, gdiCharSet); }); }

        [MessageHandlerEx]
        void SetColumnHeaderPicture(UInt64 handle, int col, int id) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderPicture(col, id); }); }

        /// <summary>
        /// Colors arrive as UInt32 and are cast to int, which keeps the bits but can change the
        /// sign in the default unchecked context: 0xFF0000FF becomes -16776961. Every UInt32 color
        /// handler below works the same way.
        /// </summary>
        [MessageHandlerEx]
        void SetColumnHeaderBackColor(UInt64 handle, int col, UInt32 uvalue) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderBackColor(col, (int)uvalue); }); }

        [MessageHandlerEx]
        void SetColumnHeaderForeColor(UInt64 handle, int col, UInt32 uvalue) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderForeColor(col, (int)uvalue); }); }

        [MessageHandlerEx]
        void SetColumnWidth(UInt64 handle, int index, int width) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnWidth(index, width); }); }

        [MessageHandlerEx]
        void SetColumnFixedLeft(UInt64 handle, int col, bool bFixedLeft) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnFixedLeft(col, bFixedLeft); }); }

        [MessageHandlerEx]
        void SetColumnTextIndent(UInt64 handle, int col, int textIndent) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnTextIndent(col, textIndent); }); }

        [MessageHandlerEx]
        void SetColumnImageIndent(UInt64 handle, int col, int imageIndent) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnImageIndent(col, imageIndent); }); }

        [MessageHandlerEx]
        void SetColumnVisible(UInt64 handle, int col, bool visible) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnVisible(col, visible); }); }

        [MessageHandlerEx]
        void SetColumnCustomSortMode(UInt64 handle, int col, bool customSort) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnCustomSortMode(col, customSort); }); }

        [MessageHandlerEx]
        void SetColumnTextOptionTrimming(UInt64 handle, int col, int trimType) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnTextOptionTrimming(col, trimType); }); }

        [MessageHandlerEx]
        void SetCellFontName(UInt64 handle, int row, int col, string name) { _safe_call_tree(handle, (_tree) => { _tree.SetCellFontName(row, col, name); }); }

        [MessageHandlerEx]
        void SetCellFontSize(UInt64 handle, int row, int col, float size) { _safe_call_tree(handle, (_tree) => { _tree.SetCellFontSize(row, col, size); }); }

        [MessageHandlerEx]
        void SetCellPicture(UInt64 handle, int row, int col, int id) { _safe_call_tree(handle, (_tree) => { _tree.SetCellPicture(row, col, id); }); }

        [MessageHandlerEx]
        void SetCellRenderAsDropDownButton(UInt64 handle, int row, int col, bool renderAsDropDownButton) { _safe_call_tree(handle, (_tree) => { _tree.SetCellRenderAsDropDownButton(row, col, renderAsDropDownButton); }); }

        /// <summary>
        /// Same UInt32-to-int bit reinterpretation as the column header colors, applied to a single
        /// cell.
        /// </summary>
        [MessageHandlerEx]
        void SetCellBackColor(UInt64 handle, int row, int col, UInt32 uvalue) { _safe_call_tree(handle, (_tree) => { _tree.SetCellBackColor(row, col, (int)uvalue); }); }

        [MessageHandlerEx]
        void SetCellForeColor(UInt64 handle, int row, int col, UInt32 uvalue) { _safe_call_tree(handle, (_tree) => { _tree.SetCellForeColor(row, col, (int)uvalue); }); }

        [MessageHandlerEx]
        void SetRowFontName(UInt64 handle, int row, string name) { _safe_call_tree(handle, (_tree) => { _tree.SetRowFontName(row, name); }); }

        [MessageHandlerEx]
        void SetRowFontSize(UInt64 handle, int row, float size) { _safe_call_tree(handle, (_tree) => { _tree.SetRowFontSize(row, size); }); }

        [MessageHandlerEx]
        void SetRowFontGdiCharSet(UInt64 handle, int row, byte gdiCharSet) { _safe_call_tree(handle, (_tree) => { _tree.SetRowFontGdiCharSet(row, gdiCharSet); }); }

        [MessageHandlerEx]
        void SetRowBackColor(UInt64 handle, int row, UInt32 uvalue) { _safe_call_tree(handle, (_tree) => { _tree.SetRowBackColor(row, (int)uvalue); }); }

        /// <summary>
        /// ulColor is cast to int in the same way as the other UInt32 colors before it reaches the
        /// tree.
        /// </summary>
        [MessageHandlerEx]
        void SetRowSelectedBackColor(UInt64 handle, int row, UInt32 ulColor) { _safe_call_tree(handle, (_tree) => { _tree.SetRowSelectedBackColor(row, (int)ulColor); }); }

        [MessageHandlerEx]
        void SetRowSelectedForeColor(UInt64 handle, int row, UInt32 ulColor) { _safe_call_tree(handle, (_tree) => { _tree.SetRowSelectedForeColor(row, (int)ulColor); }); }

        /// <summary>
        /// SetCellValueS and SetCellValueB both call SetCellValue. Only the argument type differs,
        /// string or bool, and it selects the tree's overload.
        /// </summary>
        [MessageHandlerEx]
        void SetCellValueS(UInt64 handle, int row, int col, string value) { _safe_call_tree(handle, (_tree) => { _tree.SetCellValue(row, col, value); }); }

        [MessageHandlerEx]
        void SetCellValueB(UInt64 handle, int row, int col, bool value) { _safe_call_tree(handle, (_tree) => { _tree.SetCellValue(row, col, value); }); }

        /// <summary>
        /// Does the same as SetFocusedRow: both call the tree's SetFocusedRow with the row
        /// unchanged.
        /// </summary>
        [MessageHandlerEx]
        void SetSelected(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.SetFocusedRow(row); }); }

        [MessageHandlerEx]
        void SetFocusedRow(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.SetFocusedRow(row); }); }

        [MessageHandlerEx]
        void SetFocusedCol(UInt64 handle, int col) { _safe_call_tree(handle, (_tree) => { _tree.SetFocusedCol(col); }); }

        /// <summary>
        /// The UInt64 image handle is cast to int, which in the default unchecked context keeps
        /// only the low 32 bits: 0x100000005 arrives as 5.
        /// </summary>
        [MessageHandlerEx]
        void SetBackgroundImage(UInt64 handle, UInt64 handleImage) { _safe_call_tree(handle, (_tree) => { _tree.SetBackgroundImage((int)handleImage); }); }

        /// <summary>
        /// The row is forwarded as given; whatever the tree does with a row that does not exist
        /// ends here, since any exception is swallowed.
        /// </summary>
        [MessageHandlerEx]
        void RemoveNode(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.RemoveNode(row); }); }

        [MessageHandlerEx]
        void RemoveColumn(UInt64 handle, int col) { _safe_call_tree(handle, (_tree) => { _tree.RemoveColumn(col); }); }

        [MessageHandlerEx]
        void ClearNodes(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.ClearNodes(); }); }

        [MessageHandlerEx]
        void SetHasChildren(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.SetHasChildren(row); }); }

        [MessageHandlerEx]
        void ClearColumns(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.ClearColumns(); }); }

        /// <summary>
        /// The message name differs from the tree call, ExpandAll, which is invoked with no
        /// arguments.
        /// </summary>
        [MessageHandlerEx]
        void ExpandTlistAll(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.ExpandAll(); }); }

        [MessageHandlerEx]
        void AddImage(UInt64 handle, int id, int lImage, int type, int width, int height) { _safe_call_tree(handle, (_tree) => { _tree.AddImage(id, lImage, type, width, height); }); }

        /// <summary>
        /// Same effect as Redraw with true; it exists as a separate message name with no argument.
        /// </summary>
        [MessageHandlerEx]
        void UpdateControl(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.ReDraw(true); }); }

        [MessageHandlerEx]
        void SetColumnCaption(UInt64 handle, int col, string value) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnCaption(col, value); }); }

        /// <summary>
        /// The tag is an Int32 and is written back by GetCellTag with the overload that matches the
        /// tree's return type.
        /// </summary>
        [MessageHandlerEx]
        void SetCellTag(UInt64 handle, int row, int col, int tag) { _safe_call_tree(handle, (_tree) => { _tree.SetCellTag(row, col, tag); }); }

        [MessageHandlerEx]
        void GetCellTag(UInt64 handle, int row, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetCellTag(row, col)); }); }

        /// <summary>
        /// The value is turned into text with Convert.ToString before writing, so any value type
        /// can be sent; a null value becomes an empty string, since Convert.ToString of a null
        /// object returns String.Empty.
        /// </summary>
        [MessageHandlerEx]
        void GetCellValue(UInt64 handle, int row, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies._WriteString(Convert.ToString(_tree.GetCellValue(row, col))); }); }

        [MessageHandlerEx]
        void SetAllowMultiSelection(UInt64 handle, bool bEnable) { _safe_call_tree(handle, (_tree) => { _tree.SetAllowMultiSelection(bEnable); }); }

        /// <summary>
        /// The reply is the tree's selected-node count, written with the overload for its return
        /// type.
        /// </summary>
        [MessageHandlerEx]
        void GetSelectedNodesCount(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetSelectedNodesCount()); }); }

        /// <summary>
        /// iSelIdx is forwarded unchanged and the tree's node id for that selection slot is the
        /// reply.
        /// </summary>
        [MessageHandlerEx]
        void GetSelectedNodeId(UInt64 handle, int iSelIdx, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetSelectedNodeId(iSelIdx)); }); }

        [MessageHandlerEx]
        void SetColumnTag(UInt64 handle, int col, int tag) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnTag(col, tag); }); }

        [MessageHandlerEx]
        void GetColumnTag(UInt64 handle, int col, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetColumnTag(col)); }); }

        [MessageHandlerEx]
        void IsSelected(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.IsSelected(row)); }); }

        [MessageHandlerEx]
        void ClearSelection(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.ClearSelection(); }); }

        /// <summary>
        /// bSelect is forwarded together with the row, so this one message both selects and
        /// deselects.
        /// </summary>
        [MessageHandlerEx]
        void SelectNode(UInt64 handle, int row, bool bSelect) { _safe_call_tree(handle, (_tree) => { _tree.SelectNode(row, bSelect); }); }

        [MessageHandlerEx]
        void SetAutoExpand(UInt64 handle, bool bAutoExpand) { _safe_call_tree(handle, (_tree) => { _tree.SetAutoExpand(bAutoExpand); }); }

        [MessageHandlerEx]
        void FullExpandNode(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.FullExpandNode(row); }); }

        [MessageHandlerEx]
        void IsExpanded(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.IsExpanded(row)); }); }

        [MessageHandlerEx]
        void CollapseNode(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.CollapseNode(row); }); }

        [MessageHandlerEx]
        void SelectOffspring(UInt64 handle, int row) { _safe_call_tree(handle, (_tree) => { _tree.SelectOffspring(row); }); }

        [MessageHandlerEx]
        void SetColumnHeaderHeight(UInt64 handle, int height) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderHeight(height); }); }

        /// <summary>
        /// The message name differs from the tree call, GetNextSibling; the reply is the value it
        /// returns for the row.
        /// </summary>
        [MessageHandlerEx]
        void GetNextSiblingNode(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.GetNextSibling(row)); }); }

        [MessageHandlerEx]
        void SetCellAlignCenter(UInt64 handle, int row, int col) { _safe_call_tree(handle, (_tree) => { _tree.SetCellAlignCenter(row, col); }); }

        [MessageHandlerEx]
        void SetColumnHeaderAlignCenter(UInt64 handle, int col) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnHeaderAlignCenter(col); }); }

        [MessageHandlerEx]
        void EnableColumnSort(UInt64 handle, int col, bool bEnable) { _safe_call_tree(handle, (_tree) => { _tree.EnableColumnSort(col, bEnable); }); }

        /// <summary>
        /// Unlike the other color setters, this one already receives an int, so no UInt32
        /// conversion happens here.
        /// </summary>
        [MessageHandlerEx]
        void SetRowForeColor(UInt64 handle, int row, int iForeColor) { _safe_call_tree(handle, (_tree) => { _tree.SetRowForeColor(row, iForeColor); }); }

        /// <summary>
        /// iOption is an integer code passed through untouched, and benabled switches it on or off.
        /// SetColumnOptions further down does the same for a single column.
        /// </summary>
        [MessageHandlerEx]
        void SetViewOptions(UInt64 handle, int iOption, bool benabled) { _safe_call_tree(handle, (_tree) => { _tree.SetViewOptions(iOption, benabled); }); }

        [MessageHandlerEx]
        void EnableColumnCustomizationMenu(UInt64 handle, bool benable) { _safe_call_tree(handle, (_tree) => { _tree.EnableColumnCustomizationMenu(benable); }); }

        [MessageHandlerEx]
        void SetRowFontBold(UInt64 handle, int row, bool bBold) { _safe_call_tree(handle, (_tree) => { _tree.SetRowFontBold(row, bBold); }); }

        [MessageHandlerEx]
        void SetRowShadeStyle(UInt64 handle, int row, bool bShade) { _safe_call_tree(handle, (_tree) => { _tree.SetRowShadeStyle(row, bShade); }); }

        [MessageHandlerEx]
        void EnableRowSelectHighLight(UInt64 handle, bool bEnableRowSelectHighLight) { _safe_call_tree(handle, (_tree) => { _tree.EnableRowSelectHighLight(bEnableRowSelectHighLight); }); }

        [MessageHandlerEx]
        void DisableColumnAutoWidth(UInt64 handle, bool bDisableAutoWidth) { _safe_call_tree(handle, (_tree) => { _tree.DisableColumnAutoWidth(bDisableAutoWidth); }); }

        [MessageHandlerEx]
        void CreateColumnCustomization(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.CreateColumnCustomization(); }); }

        [MessageHandlerEx]
        void SetColumnVisibleIndex(UInt64 handle, int col, int visibleIndex) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnVisibleIndex(col, visibleIndex); }); }

        /// <summary>
        /// strname goes to the tree as given; any file or path failure inside the export ends in
        /// the swallowing catch and is not reported to the peer.
        /// </summary>
        [MessageHandlerEx]
        void ExportDataToTxt(UInt64 handle, string strname) { _safe_call_tree(handle, (_tree) => { _tree.ExportDataToTxt(strname); }); }

        [MessageHandlerEx]
        void ShowRowIndicator(UInt64 handle, bool bshow) { _safe_call_tree(handle, (_tree) => { _tree.ShowRowIndicator(bshow); }); }

        [MessageHandlerEx]
        void SetColPicHCenter(UInt64 handle, int col, bool bCenter) { _safe_call_tree(handle, (_tree) => { _tree.SetColPicHCenter(col, bCenter); }); }

        [MessageHandlerEx]
        void EnableSortAsendingMenu(UInt64 handle, bool bEnableSortAsend) { _safe_call_tree(handle, (_tree) => { _tree.EnableSortAsendingMenu(bEnableSortAsend); }); }

        [MessageHandlerEx]
        void EnableSortDesndingMenu(UInt64 handle, bool bEnableSortDesend) { _safe_call_tree(handle, (_tree) => { _tree.EnableSortDesndingMenu(bEnableSortDesend); }); }

        [MessageHandlerEx]
        void MakeEmptySpaceTransparent(UInt64 handle, bool transparent) { _safe_call_tree(handle, (_tree) => { _tree.MakeEmptySpaceTransparent(transparent); }); }

        /// <summary>
        /// SaveExpandedState and RestoreExpandedState only forward the call; what is stored, and
        /// for how long, is kept by the tree rather than by this class.
        /// </summary>
        [MessageHandlerEx]
        void SaveExpandedState(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.SaveExpandedState(); }); }

        [MessageHandlerEx]
        void RestoreExpandedState(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.RestoreExpandedState(); }); }

        [MessageHandlerEx]
        void SetFontUnderLine(UInt64 handle, int row, int col, bool bUnderline) { _safe_call_tree(handle, (_tree) => { _tree.SetFontUnderLine(row, col, bUnderline); }); }

        [MessageHandlerEx]
        void SetLookStyle(UInt64 handle, int iStyle) { _safe_call_tree(handle, (_tree) => { _tree.SetLookStyle(iStyle); }); }

        [MessageHandlerEx]
        void SetCellStateImage(UInt64 handle, int row, int col, int id) { _safe_call_tree(handle, (_tree) => { _tree.SetCellStateImage(row, col, id); }); }

        /// <summary>
        /// Takes only a row and replies with the tree's picture bounds in the WriteRect layout
        /// shared with the other rectangle replies.
        /// </summary>
        [MessageHandlerEx]
        void GetPictureRect(UInt64 handle, int row, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { InputParametersEx.WriteRect(replies, _tree.GetPictureBounds(row)); }); }

        [MessageHandlerEx]
        void SetColumnCustomMenuName(UInt64 handle, string strname) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnCustomMenuName(strname); }); }

        [MessageHandlerEx]
        void SetColumnCustomFormName(UInt64 handle, string strname) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnCustomFormName(strname); }); }

        [MessageHandlerEx]
        void ShowContextMenuSortItems(UInt64 handle, bool bShow) { _safe_call_tree(handle, (_tree) => { _tree.ShowContextMenuSortItems(bShow); }); }

        [MessageHandlerEx]
        void SetStylesColumnMenu(UInt64 handle, bool bStyles) { _safe_call_tree(handle, (_tree) => { _tree.SetStylesColumnMenu(bStyles); }); }

        [MessageHandlerEx]
        void SetCustomEqnStyleColMenu(UInt64 handle, bool bStyle) { _safe_call_tree(handle, (_tree) => { _tree.SetCustomEqnStyleColMenu(bStyle); }); }

        /// <summary>
        /// col, iOption and enabled are forwarded in the same order, so the option code means
        /// whatever the tree's SetColumnOptions defines.
        /// </summary>
        [MessageHandlerEx]
        void SetColumnOptions(UInt64 handle, int col, int iOption, bool enabled) { _safe_call_tree(handle, (_tree) => { _tree.SetColumnOptions(col, iOption, enabled); }); }

        [MessageHandlerEx]
        void SetAlwaysCustomDrawNodeCell(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.SetAlwaysCustomDrawNodeCell(); }); }

        [MessageHandlerEx]
        void SetSupportLocalizeFromClient(UInt64 handle, bool bSupport) { _safe_call_tree(handle, (_tree) => { _tree.SetSupportLocalizeFromClient(bSupport); }); }

        [MessageHandlerEx]
        void EnableFind(UInt64 handle) { _safe_call_tree(handle, (_tree) => { _tree.EnableFind(); }); }

        /// <summary>
        /// The result of IsFindTextEmpty is the reply; if the lookup or call fails, the peer
        /// receives no bytes for this message.
        /// </summary>
        [MessageHandlerEx]
        void IsFindTextEmpty(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.IsFindTextEmpty()); }); }

        [MessageHandlerEx]
        void IsFindPanelHasFocus(UInt64 handle, BinaryWriter replies) { _safe_call_tree(handle, (_tree) => { replies.Write(_tree.IsFindPanelHasFocus()); }); }

        [MessageHandlerEx]
        void SetRowHeight(UInt64 handle, int height) { _safe_call_tree(handle, (_tree) => { _tree.SetRowHeight(height); }); }

        /// <summary>
        /// Both scale factors travel as doubles and are handed to the tree unchanged, horizontal
        /// first, then vertical.
        /// </summary>
        [MessageHandlerEx]
        void SetUIScaleFactor(UInt64 handle, double dXScale, double dYScale) { _safe_call_tree(handle, (_tree) => { _tree.SetUIScaleFactor(dXScale, dYScale); }); }

        [MessageHandlerEx]
        void SetIndicatorWidth(UInt64 handle, int width) { _safe_call_tree(handle, (_tree) => { _tree.SetIndicatorWidth(width); }); }

        [MessageHandlerEx]
        void SetTreeLevelWidth(UInt64 handle, int width) { _safe_call_tree(handle, (_tree) => { _tree.SetTreeLevelWidth(width); }); }

        /// <summary>
        /// Turns tree events into outgoing messages: each case sends a fixed message name with the
        /// tree handle as an Int64 first, followed by fields from the event data. Event types with
        /// no case here are dropped, since the switch has no default. There is no try/catch in this
        /// method, so a failed cast or send surfaces to the code that raised the event.
        /// </summary>
        void OnMessage(IntPtr handle, CustomEventType eventType, EventArgs parameters)
        {
            switch (eventType)
            {
                case CustomEventType.CellEditForEditing:
                    {
                        // The event data is cast to the type this event type carries; a different
                        // type would make the cast throw.
                        CellPosition pos = (CellPosition)parameters;
                        // The event is sent under the name ShowingEditor, and pos.row is narrowed
                        // to int before sending.
                        _SendMessage("ShowingEditor", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.CellRightMouseDown:
                    {
                        CellRightClickData pos = (CellRightClickData)parameters;
                        // customButtons is sent as an int, and the node id and column index follow
                        // the mouse coordinates in that order.
                        _SendMessage("CellRightMouse", (Int64)handle, pos.mouseX, pos.mouseY, (int)pos.customButtons, pos.nodeId, pos.columnIndex);
                        break;
                    }
                case CustomEventType.AfterCollapse:
                    {
                        // AfterCollapse, BeforeExpand and AfterExpand all carry ExpandCollapseData
                        // and send only the handle and node id.
                        ExpandCollapseData data = (ExpandCollapseData)parameters;
                        _SendMessage("AfterCollapse", (Int64)handle, data.nodeId);
                        break;
                    }
                case CustomEventType.BeforeExpand:
                    {
                        ExpandCollapseData data = (ExpandCollapseData)parameters;
                        _SendMessage("BeforeExpand", (Int64)handle, data.nodeId);
                        break;
                    }
                case CustomEventType.AfterExpand:
                    {
                        ExpandCollapseData data = (ExpandCollapseData)parameters;
                        _SendMessage("AfterExpand", (Int64)handle, data.nodeId);
                        break;
                    }
                case CustomEventType.Click:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("Click", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.MouseMove:
                    {
                        MousePositionData pos = (MousePositionData)parameters;
                        _SendMessage("MouseMove", (Int64)handle, pos.mouseX, pos.mouseY);
                        break;
                    }
                // The vertical scrollbar drag is sent under the name VScrollbarDrag, to sit
                // alongside HScrollbarDrag below; neither carries any event data.
                case CustomEventType.ScrollbarDrag:
                    {
                        _SendMessage("VScrollbarDrag", (Int64)handle);
                        break;
                    }
                case CustomEventType.HScrollbarDrag:
                    {
                        _SendMessage("HScrollbarDrag", (Int64)handle);
                        break;
                    }
                case CustomEventType.CellLeftMouseDoubleClickCell:
                    {
                        CellLeftDoubleClickData pos = (CellLeftDoubleClickData)parameters;
                        _SendMessage("CellLeftMouseDoubleClick", (Int64)handle, pos.mouseX, pos.mouseY, pos.nodeId, pos.columnIndex);
                        break;
                    }
                case CustomEventType.MouseClick:
                    {
                        MousePositionData pos = (MousePositionData)parameters;
                        _SendMessage("MouseClick", (Int64)handle, pos.mouseX, pos.mouseY);
                        break;
                    }
                // PasteData, PasteTable, CopyTable, DeleteColumn and InsertColumn all send the
                // handle, the row cast to int and the column, and differ only in message name.
                case CustomEventType.PasteData:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("PasteData", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.PasteTable:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("PasteTable", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.CopyTable:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("CopyTable", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.DeleteColumn:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("DeleteColumn", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                case CustomEventType.InsertColumn:
                    {
                        CellPosition pos = (CellPosition)parameters;
                        _SendMessage("InsertColumn", (Int64)handle, (int)pos.row, pos.column);
                        break;
                    }
                // The only event that waits for an answer: _SendMessage returns a reader, and the
                // peer's Boolean reply is stored in data.Handled so the tree can see it after
                // OnMessage returns.
                case CustomEventType.FilterNode:
                    {
                        FilterNodeData data = (FilterNodeData)parameters;
                        BinaryReader replies = _SendMessage("FilterNode", (Int64)handle, data.nodeId, data.fitsFilter);
                        // Reads exactly one Boolean, so the peer's reply to FilterNode must begin
                        // with that value.
                        data.Handled = replies.ReadBoolean();
                        break;
                    }
                case CustomEventType.ColumnWidthChanged:
                    {
                        _SendMessage("ColumnWidthChanged", (Int64)handle);
                        break;
                    }
                // Sends the old and new row ids, in that order, after the handle.
                case CustomEventType.FocusedRowChanged:
                    {
                        FocusedRowChangedData data = (FocusedRowChangedData)parameters;
                        _SendMessage("FocusedRowChanged", (Int64)handle, data.oldRowId, data.newRowId);
                        break;
                    }
            }
        }
    }
}
