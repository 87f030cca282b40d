/*
 * Forwards bill-of-materials requests over an IPC message channel. Each public method sends a
 * message named after itself (through nameof) that carries its arguments, and where it returns
 * data it reads the reply fields in a fixed order. Scalar and flat-array arguments go through the
 * parameter list of _SendMessage. Methods that take jagged path arrays instead pass an
 * Action<BinaryWriter> that writes the payload by hand through WritePaths. Methods returning void
 * ignore the reply. The factory registers under the same "GlobalBOMMessages" name as the class
 * attribute, and each Create disposes and replaces the single static CommTerm before handing back
 * its InputMessageTransfer.
 */
using System;
using System.IO;
using Autodesk.Inventor.IPC;
using GBClassLib;

namespace Autodesk.IopManaged
{
    // Communication terminal forwarding Global Bill Of Materials requests.
    [CommTerm(Name = "GlobalBOMMessages")]
    internal class IOPxGlobalBOMMessageCommTerm : CommTermEx, IGlobalBOMMessage, IDisposable
    {
        /// <summary>
        /// The only instance is assigned by the factory's Create, which replaces any earlier
        /// instance. It is null until the first Create runs.
        /// </summary>
        internal static IOPxGlobalBOMMessageCommTerm? CommTerm { get; set; }

        /// <summary>
        /// Hands the outgoing channel to the base class; this terminal keeps no fields of its own.
        /// </summary>
        public IOPxGlobalBOMMessageCommTerm(IMessageChannel outputMessageChannel) : base(outputMessageChannel)
        {
        }

        // writes the number of paths followed by each path
        private static void WritePaths(BinaryWriter writer, int[][] paths)
        {
            // The count goes first so the receiver knows how many paths follow. For example, the
            // paths {1,3} and {1,4,2} are written as 2 and then each path. An empty outer array
            // writes only 0, and a null one throws a NullReferenceException here.
            writer.Write(paths.Length);
            foreach (int[] path in paths)
            {
                // Each inner path goes through the _Write extension, which decides how that path's
                // own length is encoded.
                writer._Write(path);
            }
        }

        public bool AddBOMOverride(int nTab, int[] path, string param, string val, long time, int[] srcMaterialPath)
        {
            // The message name comes from nameof, so renaming this method changes the name on the
            // wire. Arguments are sent in the order listed, and the first reply field is read as a
            // bool.
            return _SendMessage(nameof(AddBOMOverride), nTab, path, param, val, time, srcMaterialPath).ReadBoolean();
        }

        public bool SetRollupDisplayFilter(int nPane, int nDisplay)
        {
            return _SendMessage(nameof(SetRollupDisplayFilter), nPane, nDisplay).ReadBoolean();
        }

        public bool RefreshViewData(int schemeIdIndex)
        {
            return _SendMessage(nameof(RefreshViewData), schemeIdIndex).ReadBoolean();
        }

        public bool CanRenumber(int schemeIdIndex, int[][] selOrderPath)
        {
            // The callback fixes the payload as schemeIdIndex, then the path count, then each
            // path, and the receiver must read the fields in that order.
            return _SendMessage(nameof(CanRenumber), new Action<BinaryWriter>(writer =>
            {
                writer.Write(schemeIdIndex);
                WritePaths(writer, selOrderPath);
            })).ReadBoolean();
        }

        public bool RenumberItem(int nTab, int[] path, int[] rowIndices, int[] rowItemIds, bool bAllRows, string startValue, string increment, int iLocked)
        {
            return _SendMessage(nameof(RenumberItem), nTab, path, rowIndices, rowItemIds, bAllRows, startValue, increment, iLocked).ReadBoolean();
        }

        public void SetCalculateMassProperties(bool bCalc)
        {
            // The reply is not read; the call only delivers the flag.
            _SendMessage(nameof(SetCalculateMassProperties), bCalc);
        }

        public void UpdateMassProperties()
        {
            _SendMessage(nameof(UpdateMassProperties));
        }

        public void CreateVirtualComponent(nint bom_editor_window)
        {
            // Casting the window handle to long selects the 8-byte overload whatever the process
            // bitness. Every bom_editor_window argument in this class is cast the same way.
            _SendMessage(nameof(CreateVirtualComponent), (long)bom_editor_window);
        }

        public bool DeleteOverrides(int nTab, int[][] paths, string[] names, bool bRecursive)
        {
            // The payload order is tab, paths through WritePaths, the names array, then the
            // recursive flag. Paths and names are sent as separate arrays, and nothing here
            // compares their lengths.
            return _SendMessage(nameof(DeleteOverrides), new Action<BinaryWriter>(writer =>
            {
                writer.Write(nTab);
                WritePaths(writer, paths);
                writer._Write(names);
                writer.Write(bRecursive);
            })).ReadBoolean();
        }

        public bool CanOverride(int nTab, int[] path)
        {
            return _SendMessage(nameof(CanOverride), nTab, path).ReadBoolean();
        }

        public bool CreateOverrides(int nTab, int[][] paths, string[] names, int[] types, bool bRecursive)
        {
            // Uses the same layout as DeleteOverrides, with the types array written between names
            // and bRecursive.
            return _SendMessage(nameof(CreateOverrides), new Action<BinaryWriter>(writer =>
            {
                writer.Write(nTab);
                WritePaths(writer, paths);
                writer._Write(names);
                writer._Write(types);
                writer.Write(bRecursive);
            })).ReadBoolean();
        }

        public void GetPassivePaths(int nTab, int[] path, out string paths)
        {
            // The out string is filled from the reply's single string field, read with the
            // _ReadString helper.
            BinaryReader reply = _SendMessage(nameof(GetPassivePaths), nTab, path);
            paths = reply._ReadString();
        }

        public int DoBOMSettings(nint bom_editor_window, int nTab)
        {
            // The result is read as an Int32 rather than a bool, so the receiver must reply with a
            // four-byte integer.
            return _SendMessage(nameof(DoBOMSettings), (long)bom_editor_window, nTab).ReadInt32();
        }

        public void ExportBOMData(int nTab, string[] structuredFields, string[] partsonlyFields, nint bom_editor_window)
        {
            _SendMessage(nameof(ExportBOMData), nTab, structuredFields, partsonlyFields, (long)bom_editor_window);
        }

        public void InsertBOMDataIntoNB(int nTab, string[] structuredFields, string[] partsonlyFields, nint bom_editor_window)
        {
            _SendMessage(nameof(InsertBOMDataIntoNB), nTab, structuredFields, partsonlyFields, (long)bom_editor_window);
        }

        public bool EnableBOMView(int schemeIdIndex, int nEnable)
        {
            return _SendMessage(nameof(EnableBOMView), schemeIdIndex, nEnable).ReadBoolean();
        }

        public bool InitUnitPopup(int schemeIdIndex, int[] path)
        {
            return _SendMessage(nameof(InitUnitPopup), schemeIdIndex, path).ReadBoolean();
        }

        public bool InitParamPopup(int schemeIdIndex, int[] path)
        {
            return _SendMessage(nameof(InitParamPopup), schemeIdIndex, path).ReadBoolean();
        }

        public bool InitMaterialDropDown(int schemeIdIndex, int[] path)
        {
            return _SendMessage(nameof(InitMaterialDropDown), schemeIdIndex, path).ReadBoolean();
        }

        public bool InitAppearanceDropDown(int schemeIdIndex, int[] path)
        {
            return _SendMessage(nameof(InitAppearanceDropDown), schemeIdIndex, path).ReadBoolean();
        }

        public bool IsBOMViewEnabled(int schemeIdIndex)
        {
            return _SendMessage(nameof(IsBOMViewEnabled), schemeIdIndex).ReadBoolean();
        }

        public bool AddCustomIPropColumn(string colname, int propID, int nType, int nTab, int iVisible)
        {
            return _SendMessage(nameof(AddCustomIPropColumn), colname, propID, nType, nTab, iVisible).ReadBoolean();
        }

        public void AddCustomIPropColumnsToBOM(int nTab)
        {
            _SendMessage(nameof(AddCustomIPropColumnsToBOM), nTab);
        }

        public bool ClearCustomIPropColumnsCache()
        {
            return _SendMessage(nameof(ClearCustomIPropColumnsCache)).ReadBoolean();
        }

        public string LoadResourceString(uint resID)
        {
            return _SendMessage(nameof(LoadResourceString), resID)._ReadString();
        }

        public bool SetItemState(int nTab, int[] path, uint expand, uint state)
        {
            return _SendMessage(nameof(SetItemState), nTab, path, expand, state).ReadBoolean();
        }

        public void BOMInitializationFinished()
        {
            _SendMessage(nameof(BOMInitializationFinished));
        }

        public bool CanBOMViewBeDisabled(nint bom_editor_window)
        {
            return _SendMessage(nameof(CanBOMViewBeDisabled), (long)bom_editor_window).ReadBoolean();
        }

        public int CheckReadOnlyProp(int nTab, int[] path, string param)
        {
            return _SendMessage(nameof(CheckReadOnlyProp), nTab, path, param).ReadInt32();
        }

        public int CheckInvalidMaterial(int nTab, int[] path, string val, int[] materialPath)
        {
            return _SendMessage(nameof(CheckInvalidMaterial), nTab, path, val, materialPath).ReadInt32();
        }

        public int CheckCustomIPropertyReadOnly(int nTab, int[] path)
        {
            return _SendMessage(nameof(CheckCustomIPropertyReadOnly), nTab, path).ReadInt32();
        }

        public bool AddCustomIProperty(int nTab, int[] path, string param)
        {
            return _SendMessage(nameof(AddCustomIProperty), nTab, path, param).ReadBoolean();
        }

        public void UpdateViewProperties(int nTab, nint bom_editor_window)
        {
            _SendMessage(nameof(UpdateViewProperties), nTab, (long)bom_editor_window);
        }

        public bool SetDetailId(int nTab, int[] path, string val)
        {
            return _SendMessage(nameof(SetDetailId), nTab, path, val).ReadBoolean();
        }

        public bool LockDetailId(int nTab, int[] path, int iLock)
        {
            return _SendMessage(nameof(LockDetailId), nTab, path, iLock).ReadBoolean();
        }

        public bool PrepareSort(string[] field_names, int schemeIdIndex, nint bom_editor_window)
        {
            return _SendMessage(nameof(PrepareSort), field_names, schemeIdIndex, (long)bom_editor_window).ReadBoolean();
        }

        public int CompareValues(int nTab, string value1, string value2, string param)
        {
            return _SendMessage(nameof(CompareValues), nTab, value1, value2, param).ReadInt32();
        }

        public int CompareNumericCustomIProperty(string value1, string value2)
        {
            return _SendMessage(nameof(CompareNumericCustomIProperty), value1, value2).ReadInt32();
        }

        public bool ReorderItem(int nTab, int[] path, uint[] rowIndices, uint[] rowItemIds)
        {
            // The row arrays are uint[] here, while RenumberItem sends int[] under the same names.
            // The element type picks which writer overload serializes them.
            return _SendMessage(nameof(ReorderItem), nTab, path, rowIndices, rowItemIds).ReadBoolean();
        }

        public int PrepareRenumber(int nTab, int allRows, int[] path, nint bom_editor_window, out bool newAllRows, out string startvalue, out int increment)
        {
            // Reply fields are read strictly in this order: int result, bool newAllRows, string
            // startvalue, int increment. Swapping any two reads would misparse every field after
            // them. All out parameters are assigned before the method returns.
            BinaryReader reply = _SendMessage(nameof(PrepareRenumber), nTab, allRows, path, (long)bom_editor_window);
            int result = reply.ReadInt32();
            newAllRows = reply.ReadBoolean();
            startvalue = reply._ReadString();
            increment = reply.ReadInt32();
            return result;
        }

        public int CanEnableShowModelData(int nTab, int[] path)
        {
            return _SendMessage(nameof(CanEnableShowModelData), nTab, path).ReadInt32();
        }

        public bool ShowModelData(int nTab, int[] path)
        {
            return _SendMessage(nameof(ShowModelData), nTab, path).ReadBoolean();
        }

        public bool ClearModelData()
        {
            return _SendMessage(nameof(ClearModelData)).ReadBoolean();
        }

        public bool UpdateRow(int nSchemeIdIndex, int[] path, int schemeNeedUpdate, int nTab)
        {
            return _SendMessage(nameof(UpdateRow), nSchemeIdIndex, path, schemeNeedUpdate, nTab).ReadBoolean();
        }

        public bool IsFactoryBOM()
        {
            return _SendMessage(nameof(IsFactoryBOM)).ReadBoolean();
        }

        public bool IsiComponentFactoryBOM()
        {
            return _SendMessage(nameof(IsiComponentFactoryBOM)).ReadBoolean();
        }

        public bool SetRowMerge(nint bom_editor_window)
        {
            return _SendMessage(nameof(SetRowMerge), (long)bom_editor_window).ReadBoolean();
        }

        public bool GetNextFactoryMember(int pos, out string memberName)
        {
            BinaryReader reply = _SendMessage(nameof(GetNextFactoryMember), pos);
            // The bool comes before the name in the reply, and memberName is read even when result
            // is false.
            bool result = reply.ReadBoolean();
            memberName = reply._ReadString();
            return result;
        }

        public bool GetActiveFactoryMember(out string memberName)
        {
            BinaryReader reply = _SendMessage(nameof(GetActiveFactoryMember));
            // Uses the same reply layout as GetNextFactoryMember, but no position is sent.
            bool result = reply.ReadBoolean();
            memberName = reply._ReadString();
            return result;
        }

        public bool IsFactoryMemberColumnName(string internalFieldName)
        {
            return _SendMessage(nameof(IsFactoryMemberColumnName), internalFieldName).ReadBoolean();
        }

        public bool IsValidFactoryMemberColumnName(string internalFieldName)
        {
            return _SendMessage(nameof(IsValidFactoryMemberColumnName), internalFieldName).ReadBoolean();
        }

        public void RestoreStdQtyColumns(int schemeIdIndex, int itemQtyVisiblePos, int totalQtyVisiblePos)
        {
            _SendMessage(nameof(RestoreStdQtyColumns), schemeIdIndex, itemQtyVisiblePos, totalQtyVisiblePos);
        }

        public void AddAssmFactoryMemberColumns(int schemeIdIndex, int itemQtyVisiblePos, int totalQtyVisiblePos)
        {
            _SendMessage(nameof(AddAssmFactoryMemberColumns), schemeIdIndex, itemQtyVisiblePos, totalQtyVisiblePos);
        }

        public void SetStdColumnVisibility(int nTab, string fieldName, int visibleIndex)
        {
            _SendMessage(nameof(SetStdColumnVisibility), nTab, fieldName, visibleIndex);
        }

        public int ChangeColumnVisibility(int nTab, string fieldName, int visibleIndex, int customIProp)
        {
            return _SendMessage(nameof(ChangeColumnVisibility), nTab, fieldName, visibleIndex, customIProp).ReadInt32();
        }

        public bool PopulateColumnValue(int nTab, int[] path, string fieldName, int customIProp)
        {
            return _SendMessage(nameof(PopulateColumnValue), nTab, path, fieldName, customIProp).ReadBoolean();
        }

        public void ExpandItem(int nTab, int[] path, bool useModelData)
        {
            _SendMessage(nameof(ExpandItem), nTab, path, useModelData);
        }

        public int Formula(int nTab, int[] path, string fieldName, int customIProp, out string formula)
        {
            // The reply holds the int status first and the formula string second.
            BinaryReader reply = _SendMessage(nameof(Formula), nTab, path, fieldName, customIProp);
            int result = reply.ReadInt32();
            formula = reply._ReadString();
            return result;
        }

        public int BuildFormula(int nTab, int[] path, bool bIsOverride, string fieldName, out string formula, nint bom_editor_window)
        {
            // The out formula is not sent; it is only read back. bIsOverride is written before
            // fieldName, matching this signature's order.
            BinaryReader reply = _SendMessage(nameof(BuildFormula), nTab, path, bIsOverride, fieldName, (long)bom_editor_window);
            int result = reply.ReadInt32();
            formula = reply._ReadString();
            return result;
        }

        public int DoBOMErrorPrompt(int errorId)
        {
            return _SendMessage(nameof(DoBOMErrorPrompt), errorId).ReadInt32();
        }

        public void SuspendBOMRequestRefresh(bool suspend)
        {
            _SendMessage(nameof(SuspendBOMRequestRefresh), suspend);
        }

        public void Terminate()
        {
            // Only sends the message; it neither disposes this terminal nor clears CommTerm.
            _SendMessage(nameof(Terminate));
        }

        public void BuildSelection(int nTab, int[] path, int[] parentPath)
        {
            _SendMessage(nameof(BuildSelection), nTab, path, parentPath);
        }

        public void EndBuildSelection()
        {
            _SendMessage(nameof(EndBuildSelection));
        }

        public void ClearSelection()
        {
            _SendMessage(nameof(ClearSelection));
        }

        public bool CanOpenComponent(int nTab, int[] path)
        {
            return _SendMessage(nameof(CanOpenComponent), nTab, path).ReadBoolean();
        }

        public void OpenComponents(int nTab, int[][] Paths)
        {
            // Nothing is read back, so a failure reported by the receiver's reply is not seen
            // here.
            _SendMessage(nameof(OpenComponents), new Action<BinaryWriter>(writer =>
            {
                writer.Write(nTab);
                WritePaths(writer, Paths);
            }));
        }

        public void ImportLayouts(nint bom_editor_window)
        {
            _SendMessage(nameof(ImportLayouts), (long)bom_editor_window);
        }

        public void ExportLayouts(nint bom_editor_window)
        {
            _SendMessage(nameof(ExportLayouts), (long)bom_editor_window);
        }

        public bool IsLWResolvedState()
        {
            return _SendMessage(nameof(IsLWResolvedState)).ReadBoolean();
        }

        public void ShowHelpInfo()
        {
            _SendMessage(nameof(ShowHelpInfo));
        }

        public void RequestCustomContextMenu(int nTab, int[][] Paths)
        {
            _SendMessage(nameof(RequestCustomContextMenu), new Action<BinaryWriter>(writer =>
            {
                writer.Write(nTab);
                WritePaths(writer, Paths);
            }));
        }

        public void ExecuteCustomContextMenuItem(int nTab, int[][] Paths, string contextMenuItemName)
        {
            _SendMessage(nameof(ExecuteCustomContextMenuItem), new Action<BinaryWriter>(writer =>
            {
                writer.Write(nTab);
                WritePaths(writer, Paths);
                // The menu item name follows the paths, written with _WriteString.
                writer._WriteString(contextMenuItemName);
            }));
        }

        public bool IsRowMergeEnabled()
        {
            return _SendMessage(nameof(IsRowMergeEnabled)).ReadBoolean();
        }

        public string GetRegistrySystemPreferencesKeyString()
        {
            return _SendMessage(nameof(GetRegistrySystemPreferencesKeyString))._ReadString();
        }

        /// <summary>
        /// The body is empty because the class has no fields to release, so the factory's Dispose
        /// call on the previous instance frees nothing here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Factory class for Global Bill Of Materials Service Provider.
    internal class IOPxGlobalBOMMessageCommTermFactory : CommTermFactory
    {
        /// <summary>
        /// The name given to the base class matches the Name on the terminal's CommTerm attribute.
        /// Register runs in the constructor, once per factory instance.
        /// </summary>
        public IOPxGlobalBOMMessageCommTermFactory() : base("GlobalBOMMessages")
        {
            Register();
        }

        public override IMessageChannel Create(IMessageChannel outputTransfer)
        {
            // Disposes the previous terminal before replacing it. The null-conditional skips this
            // on the first call, when none exists.
            IOPxGlobalBOMMessageCommTerm.CommTerm?.Dispose();

            IOPxGlobalBOMMessageCommTerm.CommTerm = new IOPxGlobalBOMMessageCommTerm(outputTransfer);

            // Returns the new terminal's inbound side, which the channel layer uses to deliver
            // incoming messages to it.
            return IOPxGlobalBOMMessageCommTerm.CommTerm.InputMessageTransfer;
        }
    }
}
