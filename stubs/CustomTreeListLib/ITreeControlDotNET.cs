// Stand-in for the host's CustomTreeListLib: the tree-list control's interface, its factory and
// the data that crosses it. The control itself is TreeControl (TreeControl.cs).
using System;
using System.Windows.Forms;

namespace CustomTreeListLib
{
    public delegate void TreeMessageHandler(IntPtr handle, CustomEventType eventType, EventArgs parameters);

    public interface ITreeControlDotNET
    {
        event TreeMessageHandler Message;

        IntPtr GetHandle();
        void ReDraw(bool bValue);
        void PushDisableRedraw();
        void PopDisableRedraw();

        int AddNode(string parameters, int parentNodeId);
        int AddNodeEx(_RowInfo rowInfo, int index);
        int AddColumn(string property, string fieldName, string caption, bool visible, bool readOnly, int type, bool bCanMoved);
        IntPtr GetNodeTag(int row);
        void SetNodeTag(int row, IntPtr tag);
        int GetNodeIdByKeyValue(string keyValue);
        Rect GetCellBounds(int row, int col);
        Rect GetBounds();
        Rect GetPictureBounds(int row);
        int GetNodeCount();
        int GetColumnCount();
        int GetNodeLevel(int row);
        int GetParentNodeId(int row);
        int GetFocusedRow();
        int GetFocusedCol();
        int GetColByPoint(int x, int y);
        int GetRowByPoint(int x, int y);
        int GetNextVisibleColumnIndex(int col);
        int GetPreVisibleColumnIndex(int col);
        int GetPreVisibleNodeId(int nodeId);
        int GetNextVisibleNodeId(int nodeId);
        int GetVisibleColumnCount();
        int GetVisibleNodesCount();
        int GetNodeVisibleIndex(int row);
        int GetColumnVisibleIndex(int col);
        int GetColumnWidth(int col);
        bool GetColumnVisible(int col);
        bool GetColumnCustomSortMode(int col);
        object GetColumnCaption(int col);
        int GetNodeIndexById(int row);
        void SetCellDisplayText(int row, int col, string text);
        void FilterNodes();
        int GetTopVisibleNodeIndex();
        void SetTopVisibleNodeIndex(int index);
        void SetNodeVisible(int row, bool visible);
        void SetDelimiter(string delimiter);
        void SetKeyFieldName(string keyFieldName);
        void SetColumnHeaderFontName(int col, string name);
        void SetColumnHeaderFontSize(int col, float size);
        void SetColumnHeaderFontGdiCharSet(int col, byte gdiCharSet);
        void SetColumnHeaderPicture(int col, int id);
        void SetColumnHeaderBackColor(int col, int color);
        void SetColumnHeaderForeColor(int col, int color);
        void SetColumnWidth(int col, int width);
        void SetColumnFixedLeft(int col, bool fixedLeft);
        void SetColumnTextIndent(int col, int textIndent);
        void SetColumnImageIndent(int col, int imageIndent);
        void SetColumnVisible(int col, bool visible);
        void SetColumnCustomSortMode(int col, bool customSort);
        void SetColumnTextOptionTrimming(int col, int trimType);
        void SetCellFontName(int row, int col, string name);
        void SetCellFontSize(int row, int col, float size);
        void SetCellPicture(int row, int col, int id);
        void SetCellRenderAsDropDownButton(int row, int col, bool renderAsDropDownButton);
        void SetCellBackColor(int row, int col, int color);
        void SetCellForeColor(int row, int col, int color);
        void SetRowFontName(int row, string name);
        void SetRowFontSize(int row, float size);
        void SetRowFontGdiCharSet(int row, byte gdiCharSet);
        void SetRowBackColor(int row, int color);
        void SetRowSelectedBackColor(int row, int color);
        void SetRowSelectedForeColor(int row, int color);
        void SetCellValue(int row, int col, object value);
        void SetFocusedRow(int row);
        void SetFocusedCol(int col);
        void SetBackgroundImage(int image);
        void RemoveNode(int row);
        void RemoveColumn(int col);
        void ClearNodes();
        void SetHasChildren(int row);
        void ClearColumns();
        void ExpandAll();
        void AddImage(int id, int image, int type, int width, int height);
        void SetColumnCaption(int col, string caption);
        void SetCellTag(int row, int col, int tag);
        int GetCellTag(int row, int col);
        object GetCellValue(int row, int col);
        void SetAllowMultiSelection(bool enable);
        int GetSelectedNodesCount();
        int GetSelectedNodeId(int selectionIndex);
        void SetColumnTag(int col, int tag);
        int GetColumnTag(int col);
        bool IsSelected(int row);
        void ClearSelection();
        void SelectNode(int row, bool select);
        void SetAutoExpand(bool autoExpand);
        void FullExpandNode(int row);
        bool IsExpanded(int row);
        void CollapseNode(int row);
        void SelectOffspring(int row);
        void SetColumnHeaderHeight(int height);
        int GetNextSibling(int row);
        void SetCellAlignCenter(int row, int col);
        void SetColumnHeaderAlignCenter(int col);
        void EnableColumnSort(int col, bool enable);
        void SetRowForeColor(int row, int color);
        void SetViewOptions(int option, bool enabled);
        void EnableColumnCustomizationMenu(bool enable);
        void SetRowFontBold(int row, bool bold);
        void SetRowShadeStyle(int row, bool shade);
        void EnableRowSelectHighLight(bool enable);
        void DisableColumnAutoWidth(bool disableAutoWidth);
        void CreateColumnCustomization();
        void SetColumnVisibleIndex(int col, int visibleIndex);
        void ExportDataToTxt(string fileName);
        void ShowRowIndicator(bool show);
        void SetColPicHCenter(int col, bool center);
        void EnableSortAsendingMenu(bool enable);
        void EnableSortDesndingMenu(bool enable);
        void MakeEmptySpaceTransparent(bool transparent);
        void SaveExpandedState();
        void RestoreExpandedState();
        void SetFontUnderLine(int row, int col, bool underline);
        void SetLookStyle(int style);
        void SetCellStateImage(int row, int col, int id);
        void SetColumnCustomMenuName(string name);
        void SetColumnCustomFormName(string name);
        void ShowContextMenuSortItems(bool show);
        void SetStylesColumnMenu(bool styles);
        void SetCustomEqnStyleColMenu(bool style);
        void SetColumnOptions(int col, int option, bool enabled);
        void SetAlwaysCustomDrawNodeCell();
        void SetSupportLocalizeFromClient(bool support);
        void EnableFind();
        bool IsFindTextEmpty();
        bool IsFindPanelHasFocus();
        void SetRowHeight(int height);
        void SetUIScaleFactor(double xScale, double yScale);
        void SetIndicatorWidth(int width);
        void SetTreeLevelWidth(int width);
    }

    public static class TreeListFactory
    {
        public static ITreeControlDotNET CreateTreeList() => new TreeControl();
    }

    public struct Rect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }

    public class _CellInfo
    {
        public string value;
        public int ForeColor;
        public int BackColor;
        public int nPic;
        public string DisplayText;
    }

    public class _RowInfo
    {
        public string RowFont;
        public float RowFontSize;
        public _CellInfo[] CellinfoArray;
        public IntPtr iNodeTag;
    }

    public enum CustomEventType
    {
        CellEditForEditing,
        CellRightMouseDown,
        AfterCollapse,
        BeforeExpand,
        AfterExpand,
        Click,
        MouseMove,
        ScrollbarDrag,
        HScrollbarDrag,
        CellLeftMouseDoubleClickCell,
        MouseClick,
        PasteData,
        PasteTable,
        CopyTable,
        DeleteColumn,
        InsertColumn,
        FilterNode,
        ColumnWidthChanged,
        FocusedRowChanged,
    }

    public class CellPosition : EventArgs
    {
        public int row;
        public int column;
    }

    public class MousePositionData : EventArgs
    {
        public int mouseX;
        public int mouseY;
    }

    public class CellRightClickData : MousePositionData
    {
        public MouseButtons customButtons;
        public int nodeId;
        public int columnIndex;
    }

    public class CellLeftDoubleClickData : MousePositionData
    {
        public int nodeId;
        public int columnIndex;
    }

    public class ExpandCollapseData : EventArgs
    {
        public int nodeId;
    }

    public class FilterNodeData : EventArgs
    {
        public int nodeId;
        public bool fitsFilter;
        public bool Handled;
    }

    public class FocusedRowChangedData : EventArgs
    {
        public int oldRowId;
        public int newRowId;
    }
}
