/*
 * Hosts a value list editor dialog on behalf of the other end of an IPC channel. Handlers marked
 * MessageHandlerEx create the dialog in Initialize, adjust or query it, show it modally in
 * DoModal, and tear it down in Uninitialize. Every handler except Initialize throws
 * ArgumentNullException when no dialog exists. The dialog validates values through ParameterInfo,
 * which calls back over the same channel via IsRealParameter and ParameterEquationIsValid. The
 * factory keeps one static terminal and disposes the previous one before creating the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.Forms.ParameterEditor;

namespace Autodesk.IopManaged
{
    // we need a ParameterInfo to pass to the ValueListEditDialog
    internal class ParameterInfo : IParameterInfo
    {
        /// <summary>
        /// Each query is passed to the owning terminal, which turns it into an outgoing message and
        /// waits for the reply.
        /// </summary>
        private IOPxValueListEditorCommTerm _owner;

        public ParameterInfo(IOPxValueListEditorCommTerm owner)
        {
            _owner = owner;
        }
        public bool IsRealParameter
        {
            get { return _owner.IsRealParameter(); }
        }

        public bool ParameterEquationIsValid(string equation)
        {
            return _owner.ParameterEquationIsValid(equation);
        }
    }

    internal sealed class IOPxValueListEditorCommTerm : CommTermEx, IDisposable
    {
        /// <summary>
        /// These are the Win32 dialog return codes that DoModal writes back.
        /// </summary>
        const int IDOK = 1;
        const int IDCANCEL = 2;
        const int IDIGNORE = 5;

        internal static IOPxValueListEditorCommTerm? CommTerm { get; set; }

        /// <summary>
        /// Initialize sets both fields, and Dispose and Uninitialize clear both of them.
        /// </summary>
        private IParameterInfo? _info;
        private ValueListEditDialog? _dlg;

        public IOPxValueListEditorCommTerm(IMessageChannel outputMessageChannel) : base(outputMessageChannel)
        {
            Register();
        }

        public void Dispose()
        {
            _dlg?.Dispose();
            _dlg = null;
            _info = null;
        }

        // communication functions for ParameterInfo
        public bool IsRealParameter()
        {
            return _SendMessage(nameof(IsRealParameter)).ReadBoolean();
        }

        public bool ParameterEquationIsValid(string equation)
        {
            return _SendMessage(nameof(ParameterEquationIsValid),equation).ReadBoolean();
        }

        // communication functions for ValueListEditDialog
        [MessageHandlerEx]
        private void Initialize(BinaryReader inputs)
        {
            // read the list
            IEnumerable<string> values = ((ICollection<object>)inputs._ReadArray(typeof(string))).OfType<string>();
            // The inputs are read in the sender's order: a string array, the equation, and then
            // one byte of precision.
            string equation = inputs._ReadString();
            uint precision = inputs.ReadChar(); // char is of type "unsigned char" in C++
            // A new info and dialog replace any existing ones, and the old dialog is disposed
            // first.
            _dlg?.Dispose();
            _info = new ParameterInfo(this);
            _dlg = new ValueListEditDialog(_info, values, equation, precision);
        }

        [MessageHandlerEx]
        private void Uninitialize()
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            _dlg.Dispose();
            _dlg = null;
            _info = null;
        }

        [MessageHandlerEx]
        private void DoModal(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            DialogResult result = _dlg.ShowDialog();

            int resultCode = IDCANCEL;
            switch (result)
            {
                case DialogResult.OK:
                    // OK with edits maps to IDOK (1), and OK with no edits maps to IDIGNORE (5).
                    // Cancel, and any other result such as Abort, leaves IDCANCEL (2).
                    resultCode = (_dlg.Changed) ? IDOK : IDIGNORE;
                    break;

                case DialogResult.Cancel:
                default:
                    resultCode = IDCANCEL;
                    break;
            }

            replies.Write(resultCode);
        }

        [MessageHandlerEx]
        private void GetListValues(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            // ToList materializes the values so _Write receives a finished list rather than a lazy
            // sequence.
            var values = _dlg.GetListValues().ToList();
            replies._Write(values);
        }

        /// <summary>
        /// Requires a prior Initialize. The setting is lost when Uninitialize or a later Initialize
        /// replaces the dialog, so it must be sent again after that.
        /// </summary>
        [MessageHandlerEx]
        private void SetAllowCustomValue(bool value)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            _dlg.AllowCustomValue = value;
        }

        [MessageHandlerEx]
        private void GetAllowCustomValue(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            replies.Write(_dlg.AllowCustomValue);
        }

        [MessageHandlerEx]
        private void SetAllowCustomOrder(bool value)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            _dlg.AllowCustomOrder = value;
        }

        [MessageHandlerEx]
        private void GetAllowCustomOrder(BinaryWriter replies)
        {
            ArgumentNullException.ThrowIfNull(_dlg, nameof(_dlg));
            replies.Write(_dlg.AllowCustomOrder);
        }
    }

    // Factory class for the value list editor communication terminal.
    internal class IOPxValueListEditorCommTermFactory : CommTermFactory
    {
        public IOPxValueListEditorCommTermFactory() : base("IOPxValueListEditor")
        {
            Register();
        }

        public override IMessageChannel Create(IMessageChannel outputTransfer)
        {
            // Follows the same replace pattern as the BOM factory. Disposing the old terminal also
            // disposes any dialog it still holds.
            IOPxValueListEditorCommTerm.CommTerm?.Dispose();
            IOPxValueListEditorCommTerm.CommTerm = new IOPxValueListEditorCommTerm(outputTransfer);
            return IOPxValueListEditorCommTerm.CommTerm.InputMessageTransfer;
        }
    }
}
