/*
 * Connects a message channel to a GlobalBOM editor. Each call to the factory's Create disposes the
 * terminal held in the static CommTerm and stores a new one in its place. Every terminal method
 * tagged MessageHandlerEx passes its arguments on to the editor inside the current
 * IOPxBOMEditorControl. Initialize must come first, because every other handler except
 * Uninitialize throws ArgumentNullException while that control is null; Uninitialize and Dispose
 * release the control again. Most handlers write the editor's result to the replies writer. A few
 * first read counted arrays or byte blocks from the inputs reader, and some send no reply at all.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.Inventor.IPC;

#pragma warning disable CS1591


namespace Autodesk.IopManaged
{
    /// <summary>
    /// The terminal is registered under the same name string that the factory below passes to its
    /// base constructor.
    /// </summary>
    [CommTerm(Name = "IOPxBOMEditor")]
    public sealed class IOPxBOMEditorCommTerm : CommTermEx, IDisposable
    {
        /// <summary>
        /// This is the only reference to the live control and its editor. It is null until
        /// Initialize runs and null again after Uninitialize or Dispose.
        /// </summary>
        private IOPxBOMEditorControl _curCtrl = null;

        /// <summary>
        /// Only the factory's Create assigns this property, and it disposes the previous instance
        /// before assigning.
        /// </summary>
        internal static IOPxBOMEditorCommTerm CommTerm { get; set; } = null;

        public IOPxBOMEditorCommTerm(IMessageChannel outputMessageChannel)
            : base(outputMessageChannel)
        {
            // Registration happens in the constructor, before the factory hands out this
            // terminal's InputMessageTransfer.
            Register();
        }

        [MessageHandlerEx()]
        void Initialize(int langID, double uiScaleFactorX, double uiScaleFactorY)
        {
            // Disposing the old control first means a repeated Initialize can change language or
            // scale without keeping two editors alive. The control's Dispose also restores the
            // thread UI culture it changed.
            _curCtrl?.Dispose();
            _curCtrl = new IOPxBOMEditorControl(langID, uiScaleFactorX, uiScaleFactorY);
        }

        [MessageHandlerEx()]
        void Uninitialize()
        {
            // Clearing the field after disposal makes each later handler throw
            // ArgumentNullException until Initialize runs again.
            _curCtrl?.Dispose();
            _curCtrl = null;
        }

        [MessageHandlerEx()]
        void CreateView(string arg, string sFontName, float fontSize, int enabled, BinaryWriter replies)
        {
            // Every handler below starts with this guard, so a call made before Initialize fails
            // here rather than inside the editor.
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The index returned here is the value that later calls take back as viewIndex, nView
            // or view.
            int viewIndex = _curCtrl.Editor.createView(arg, sFontName, fontSize, enabled);
            replies.Write(viewIndex);
        }

        [MessageHandlerEx()]
        void EnableView(int nView, string viewName, int enabled, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.enableView(nView, viewName, enabled);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void DeleteAllViews(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.deleteAllViews(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void LaunchGlobalBOM(string arg, int modal, long owner, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The owner handle travels as a long and is rebuilt as an IntPtr. In a 32-bit process,
            // a value outside the int range makes the IntPtr constructor throw OverflowException.
            IntPtr handle = new IntPtr(owner);

            int retVal = _curCtrl.Editor.launchGlobalBOM(arg, modal, handle);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddColumn(string prop, string readOnly, string caption, string defaultView, string type,BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // Unlike InsertColumn, this call takes no view index. The reply is whatever index the
            // editor assigns to the new column.
            int colIndex = _curCtrl.Editor.addColumn(prop, readOnly, caption, defaultView, type);
            replies.Write(colIndex);
        }

        [MessageHandlerEx()]
        void InsertColumn(int viewIndex, string internalName, string readOnly, string caption, string defaultView, string type, int columnListPosition, int visiblePosition, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // Both the column list position and the visible position are passed through unchanged.
            // The reply is the editor's id for the inserted column.
            int colId = _curCtrl.Editor.insertColumn(viewIndex, internalName, readOnly, caption, defaultView, type, columnListPosition, visiblePosition);
            replies.Write(colId);
        }

        [MessageHandlerEx()]
        void RemoveColumn(int viewIndex, string internalFieldName, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.removeColumn(viewIndex, internalFieldName);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void TerminateGlobalBOM()
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // No reply is written, so the caller receives nothing to confirm that the editor was
            // terminated.
            _curCtrl.Editor.terminateGlobalBOM(string.Empty);
        }

        [MessageHandlerEx()]
        void SaveViewLayout(int viewIndex, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The editor writes the layout into this growable stream. The reply is a
            // length-prefixed block: an Int32 length followed by exactly that many bytes.
            MemoryStream viewLayout = new MemoryStream();
            _curCtrl.Editor.saveViewLayout(viewIndex, viewLayout);
            int length = (int)viewLayout.Length;
            replies.Write(length);
            // GetBuffer returns the stream's whole internal array, which can be longer than
            // Length. The loop therefore copies only the first length bytes; for example, 300
            // bytes of layout in a 512-byte buffer sends 300.
            byte[] bytes = viewLayout.GetBuffer();
            for (int i = 0; i < length; i++)
                replies.Write(bytes[i]);
            viewLayout.Close();
        }

        [MessageHandlerEx()]
        void SaveLayoutToXml(int viewIndex, string s)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.SaveLayoutToXml(viewIndex, s);
        }

        [MessageHandlerEx()]
        void RestoreViewLayout(int viewIndex, BinaryReader inputs, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // This reads the same block format that SaveViewLayout writes. ReadBytes returns fewer
            // bytes if the input ends early, which gives the editor a shorter stream, and a
            // negative length throws ArgumentOutOfRangeException.
            int length = inputs.ReadInt32();
            MemoryStream viewLayout = new MemoryStream(inputs.ReadBytes(length));
            int retVal = _curCtrl.Editor.restoreViewLayout(viewIndex, viewLayout);
            viewLayout.Close();
            // The stream is closed before the reply is written, so the editor must have finished
            // reading it inside restoreViewLayout.
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void RestoreLayoutFromXml(int viewIndex, string s, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.RestoreLayoutFromXml(viewIndex, s);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void RestoreFactoryMemberColumns(int viewIndex)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.RestoreFactoryMemberColumns(viewIndex);
        }

        [MessageHandlerEx()]
        void BeginView(int view,BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // Each view-building handler maps one to one onto an editor call. Any pairing of begin
            // and end calls is therefore enforced by the editor, not by this terminal.
            int retVal = _curCtrl.Editor.beginView(view);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginItem(string s, string componentName, string componentParentName, string itemOrder, bool expandable, bool expanded, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The expandable and expanded flags and the parent name go straight to the editor,
            // which shapes the item's position in the tree.
            int retVal = _curCtrl.Editor.beginItem(s, componentName, componentParentName, itemOrder, expandable, expanded);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddCell(string col, string val, string style, long thumbnail, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The thumbnail handle is carried and rebuilt in the same way as the owner handle in
            // LaunchGlobalBOM.
            IntPtr handle = new IntPtr(thumbnail);
            int retVal = _curCtrl.Editor.addCell(col, val, style, handle);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddEnumCell(string col, int val, string style, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.addEnumCell(col, val, style);
            replies.Write(retVal);
        }


        [MessageHandlerEx()]
        void EndItem(int id, int type, bool promoted, bool selected, bool overridesRow, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The row's id, type and state flags are supplied when the item is closed, not when it
            // is opened.
            int retVal = _curCtrl.Editor.endItem(id, type, promoted, selected, overridesRow);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndView(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endView(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginAddingColumns(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The begin and end column handlers each reply with the editor's int result and take
            // no other input.
            int retVal = _curCtrl.Editor.beginAddingColumns(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndAddingColumns(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endAddingColumns(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void ClearView(int nView, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.clearView(nView);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void ClearColumns(int nView, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.clearColumns(nView);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginUnitCategory(string s, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // Unit, parameter, material and appearance lists follow the same pattern: a begin
            // call, any number of add calls, then an end call, each answered with the editor's int
            // result.
            int retVal = _curCtrl.Editor.beginUnitCategory(s);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddUnit(string unit, string abbr, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.addUnit(unit, abbr);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndUnitCategory(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endUnitCategory(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void ClearUnits(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.clearUnits(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginParameterCategory(string arg, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.beginParameterCategory(arg);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddParameter(string param, string val, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.addParameter(param, val);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndParameterCategory(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endParameterCategory(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void ClearParameters(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.clearParameters(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginMaterials(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.beginMaterials(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddMaterial(string material, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.addMaterial(material);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndMaterials(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endMaterials(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void BeginAppearance(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.beginAppearance(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddAppearance(string appearance, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.addAppearance(appearance);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void EndAppearance(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.endAppearance(string.Empty);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void AddCustomIProp(string name, int propID, int propType, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The property id and type are passed through as plain ints, with no checking here.
            int retVal = _curCtrl.Editor.addCustomIProp(name, propID, propType);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void FinalInitializeBOM(int n,string member, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The reply is whatever int finalInitializeBOM returns; no state on this side changes.
            int retVal = _curCtrl.Editor.finalInitializeBOM(n,member);
            replies.Write(retVal);
        }
        
        [MessageHandlerEx()]
        void SetMergeDisplayFilter(int n, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.setMergeDisplayFilter(n);
            replies.Write(retVal);
        }
        
        [MessageHandlerEx()]
        void SaveItemSelectedState(int nView, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int retVal = _curCtrl.Editor.saveItemSelectedState(nView);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void SetCurrentItem(int view, BinaryReader inputs, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The input is a count-prefixed Int32 array. For example, a count of 3 followed by 4,
            // 7 and 9 gives {4, 7, 9} with a size of 3. A negative count makes the List
            // constructor throw ArgumentOutOfRangeException.
            int iSize = inputs.ReadInt32();
            var viewItems = new List<int>(iSize);
            for (int i = 0; i < iSize; i++)
            {
                viewItems.Add(inputs.ReadInt32());
            }

            // The size is passed alongside the array, and it equals the array's length here.
            int retVal = _curCtrl.Editor.setCurrentItem(view, viewItems.ToArray(), iSize);
            replies.Write(retVal);
        }

        [MessageHandlerEx()]
        void GetUsedColumnNames(int schemeIdIndex, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            string[] names = _curCtrl.Editor.getUsedColumnNames(schemeIdIndex);
            // The reply layout is a bool flag, which is true on this path, then the name count,
            // then each name written with _WriteString. The reader must consume the fields in that
            // order.
            replies.Write(true);
            replies.Write(names.Length);
            foreach (string name in names)
            {
                replies._WriteString(name);
            }
        }
        
        [MessageHandlerEx()]
        void GetSchemeIdIndex(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int id = _curCtrl.Editor.getSchemeIdIndex();
            replies.Write(id);
        }

        [MessageHandlerEx()]
        void ClearBOMSelection()
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.clearBOMSelection();
        }

        [MessageHandlerEx()]
        void HighlightItem(BinaryReader inputs)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The item list uses the same count-prefixed layout as SetCurrentItem. Two booleans
            // follow it, and they must be read in the order the sender wrote them.
            int iSize = inputs.ReadInt32();

            var viewItems = new List<int>(iSize);
            for (int i = 0; i < iSize; i++)
            {
                viewItems.Add(inputs.ReadInt32());
            }

            bool bSingleExpand = inputs.ReadBoolean();
            bool bImportant  = inputs.ReadBoolean();
            // No reply is written, so the sender must not wait for one.
            _curCtrl.Editor.highlightItem(viewItems.ToArray(), iSize, bSingleExpand, bImportant);
        }

        [MessageHandlerEx()]
        void LayoutChanged(int viewIndex, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The reply holds two bools in a fixed order: first the editor's result, then the out
            // flag bDelete.
            bool retVal = _curCtrl.Editor.viewLayoutChanged(viewIndex, out bool bDelete);
            replies.Write(retVal);
            replies.Write(bDelete);
        }

        [MessageHandlerEx()]
        void GetSelectedTab(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            int tabId = _curCtrl.Editor.getSelectedTab();
            replies.Write(tabId);
        }

        [MessageHandlerEx()]
        void SetInitialTab(int iTab)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.setInitialTab(iTab);
        }

        [MessageHandlerEx()]
        void IsTabMarkedForRefresh(int iTab, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            bool marked = _curCtrl.Editor.IsTabMarkedForRefresh(iTab);
            replies.Write(marked);
        }

        [MessageHandlerEx()]
        void MarkTabForRefresh(int iTab, bool mark)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.MarkTabForRefresh(iTab, mark);
        }
        
        [MessageHandlerEx()]
        void GetAutoBestFit(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // GetAutoBestFit and SetAutoBestFit read and write the same editor property,
            // bestFitAllColumns.
            bool autoBestFit = _curCtrl.Editor.bestFitAllColumns;
            replies.Write(autoBestFit);
        }

        [MessageHandlerEx()]
        void SetAutoBestFit(bool bAutoBestFit)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.bestFitAllColumns = bAutoBestFit;
        }

        [MessageHandlerEx()]
        void SetLayoutChanged(int viewIndex)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.setLayoutChanged(viewIndex);
        }
        
        [MessageHandlerEx()]
        void RegisterViewColumns(int viewIndex)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.registerViewColumns(viewIndex);
        }
        
        [MessageHandlerEx()]
        void SetColumnCaption(int viewIndex, string fieldName, string newCaption)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.setColumnCaption(viewIndex, fieldName, newCaption);
        }
        
        [MessageHandlerEx()]
        void AppendColumns(int viewIndex, BinaryReader inputs, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The input is a column count followed by one record per column: five strings and then
            // an Int32, in the order read below. For example, a count of 2 means twelve reads in
            // total.
            int numCols = inputs.ReadInt32();
            string[] internalNames = new string[numCols];
            string[] readOnly = new string[numCols];
            string[] captions = new string[numCols];
            string[] viewTypes = new string[numCols];
            string[] types = new string[numCols];
            // These six arrays are parallel: index i across all of them describes one column.
            int[] colListPos = new int [numCols];
            
            for (int i = 0; i < numCols; i++)
            {
                internalNames[i] = inputs._ReadString();
                readOnly[i] = inputs._ReadString();
                captions[i] = inputs._ReadString();
                viewTypes[i] = inputs._ReadString();
                types[i] = inputs._ReadString();
                colListPos[i] = inputs.ReadInt32();
            }
         
            int idx = _curCtrl.Editor.appendColumns(viewIndex, internalNames, readOnly, captions, viewTypes, types, colListPos);
            // The reply is the index the editor returns from appendColumns.
            replies.Write(idx);
        }
        
        [MessageHandlerEx()]
        void GetUISortKeys(int viewIndex, BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The reply is the count followed by one name and one sort key for each field.
            // sortKeys is indexed by the fieldNames count, so a shorter sortKeys array throws
            // IndexOutOfRangeException.
            _curCtrl.Editor.getUsedSortKeys(viewIndex, out string[] fieldNames, out int[] sortKeys);
            replies.Write(fieldNames.Length);
            for (int i = 0; i < fieldNames.Length; ++i)
            {
                replies._WriteString(fieldNames[i]);
                replies.Write(sortKeys[i]);
            }
        }

        [MessageHandlerEx()]
        void AddCustomContextMenuItem(string parentName, bool containSubItems, string name, string displayname, bool enabled, bool beginGroup)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The item's parent, its flags and the grouping are handed to the editor unchanged,
            // and no reply is sent.
            _curCtrl.Editor.AddCustomContextMenuItem(parentName, containSubItems, name, displayname, enabled, beginGroup);
        }

        [MessageHandlerEx()]
        void SetRowHeight(int height)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            // The three tree sizing handlers pass a single int to the editor and send no reply.
            _curCtrl.Editor.Tree_SetRowHeight(height);
        }

        [MessageHandlerEx()]
        void SetIndicatorWidth(int width)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.Tree_SetIndicatorWidth(width);
        }

        [MessageHandlerEx()]
        void SetTreeLevelWidth(int width)
        {
            ArgumentNullException.ThrowIfNull(_curCtrl, nameof(_curCtrl));
            _curCtrl.Editor.Tree_SetTreeLevelWidth(width);
        }

        public void Dispose()
        {
            // Disposal matches Uninitialize. A second call does nothing, because the field is
            // already null.
            _curCtrl?.Dispose();
            _curCtrl = null;
        }
    }

    /// <summary>
    /// This factory is registered under the same name as the terminal, and it builds a new terminal
    /// for each incoming channel.
    /// </summary>
    internal class IOPxBOMEditorCommTermFactory : CommTermFactory
    {
        public IOPxBOMEditorCommTermFactory()
            : base("IOPxBOMEditor")
        {
            Register();
        }

        public override IMessageChannel Create(IMessageChannel outputTransfer)
        {
            // Create disposes the previous terminal, and with it that terminal's control, before
            // replacing it, so CommTerm always refers to the latest terminal. The returned
            // InputMessageTransfer is the side the channel sends messages into.
            IOPxBOMEditorCommTerm.CommTerm?.Dispose();
            IOPxBOMEditorCommTerm.CommTerm = new IOPxBOMEditorCommTerm(outputTransfer);
            return IOPxBOMEditorCommTerm.CommTerm.InputMessageTransfer;
        }
    }
}
