// Stand-in for the host's GBClassLib editor window: a plain WinForms Form with one tab per view,
// each tab holding a tree-list control from the CustomTreeListLib stand-in.
using System;
using System.IO;
using System.Windows.Forms;

namespace GBClassLib
{
    public class GlobalBOM : Form
    {
        public GlobalBOM(IGlobalBOMMessage messages, double uiScaleFactorX, double uiScaleFactorY) => throw new NotImplementedException();

        public bool bestFitAllColumns { get; set; }

        public int createView(string arg, string sFontName, float fontSize, int enabled) => throw new NotImplementedException();
        public int enableView(int nView, string viewName, int enabled) => throw new NotImplementedException();
        public int deleteAllViews(string arg) => throw new NotImplementedException();
        public int launchGlobalBOM(string arg, int modal, IntPtr owner) => throw new NotImplementedException();
        public void terminateGlobalBOM(string arg) => throw new NotImplementedException();
        public int beginAddingColumns(string arg) => throw new NotImplementedException();
        public int endAddingColumns(string arg) => throw new NotImplementedException();
        public int addColumn(string prop, string readOnly, string caption, string defaultView, string type) => throw new NotImplementedException();
        public int insertColumn(int viewIndex, string internalName, string readOnly, string caption, string defaultView, string type, int columnListPosition, int visiblePosition) => throw new NotImplementedException();
        public int removeColumn(int viewIndex, string internalFieldName) => throw new NotImplementedException();
        public int appendColumns(int viewIndex, string[] internalNames, string[] readOnly, string[] captions, string[] viewTypes, string[] types, int[] colListPos) => throw new NotImplementedException();
        public int clearColumns(int nView) => throw new NotImplementedException();
        public void setColumnCaption(int viewIndex, string fieldName, string newCaption) => throw new NotImplementedException();
        public void registerViewColumns(int viewIndex) => throw new NotImplementedException();
        public string[] getUsedColumnNames(int schemeIdIndex) => throw new NotImplementedException();
        public void RestoreFactoryMemberColumns(int viewIndex) => throw new NotImplementedException();
        public int beginView(int view) => throw new NotImplementedException();
        public int beginItem(string s, string componentName, string componentParentName, string itemOrder, bool expandable, bool expanded) => throw new NotImplementedException();
        public int addCell(string col, string val, string style, IntPtr thumbnail) => throw new NotImplementedException();
        public int addEnumCell(string col, int val, string style) => throw new NotImplementedException();
        public int endItem(int id, int type, bool promoted, bool selected, bool overridesRow) => throw new NotImplementedException();
        public int endView(string arg) => throw new NotImplementedException();
        public int clearView(int nView) => throw new NotImplementedException();
        public int beginUnitCategory(string category) => throw new NotImplementedException();
        public int addUnit(string unit, string abbr) => throw new NotImplementedException();
        public int endUnitCategory(string arg) => throw new NotImplementedException();
        public int clearUnits(string arg) => throw new NotImplementedException();
        public int beginParameterCategory(string category) => throw new NotImplementedException();
        public int addParameter(string param, string val) => throw new NotImplementedException();
        public int endParameterCategory(string arg) => throw new NotImplementedException();
        public int clearParameters(string arg) => throw new NotImplementedException();
        public int beginMaterials(string arg) => throw new NotImplementedException();
        public int addMaterial(string material) => throw new NotImplementedException();
        public int endMaterials(string arg) => throw new NotImplementedException();
        public int beginAppearance(string arg) => throw new NotImplementedException();
        public int addAppearance(string appearance) => throw new NotImplementedException();
        public int endAppearance(string arg) => throw new NotImplementedException();
        public int addCustomIProp(string name, int propID, int propType) => throw new NotImplementedException();
        public int finalInitializeBOM(int n, string member) => throw new NotImplementedException();
        public int setMergeDisplayFilter(int n) => throw new NotImplementedException();
        public void saveViewLayout(int viewIndex, Stream layout) => throw new NotImplementedException();
        public int restoreViewLayout(int viewIndex, Stream layout) => throw new NotImplementedException();
        public void SaveLayoutToXml(int viewIndex, string fileName) => throw new NotImplementedException();
        public int RestoreLayoutFromXml(int viewIndex, string fileName) => throw new NotImplementedException();
        public bool viewLayoutChanged(int viewIndex, out bool bDelete) => throw new NotImplementedException();
        public void setLayoutChanged(int viewIndex) => throw new NotImplementedException();
        public int setCurrentItem(int view, int[] itemIds, int count) => throw new NotImplementedException();
        public void highlightItem(int[] itemIds, int count, bool singleExpand, bool important) => throw new NotImplementedException();
        public void clearBOMSelection() => throw new NotImplementedException();
        public int saveItemSelectedState(int nView) => throw new NotImplementedException();
        public int getSelectedTab() => throw new NotImplementedException();
        public void setInitialTab(int iTab) => throw new NotImplementedException();
        public bool IsTabMarkedForRefresh(int iTab) => throw new NotImplementedException();
        public void MarkTabForRefresh(int iTab, bool mark) => throw new NotImplementedException();
        public int getSchemeIdIndex() => throw new NotImplementedException();
        public void getUsedSortKeys(int viewIndex, out string[] fieldNames, out int[] sortKeys) => throw new NotImplementedException();
        public void AddCustomContextMenuItem(string parentName, bool containSubItems, string name, string displayname, bool enabled, bool beginGroup) => throw new NotImplementedException();
        public void Tree_SetRowHeight(int height) => throw new NotImplementedException();
        public void Tree_SetIndicatorWidth(int width) => throw new NotImplementedException();
        public void Tree_SetTreeLevelWidth(int width) => throw new NotImplementedException();
    }
}
