// Stand-in for the host's ParameterEditor: the value-list dialog for a parameter.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Autodesk.Inventor.Forms.ParameterEditor
{
    public interface IParameterInfo
    {
        bool IsRealParameter { get; }
        bool ParameterEquationIsValid(string equation);
    }

    public class ValueListEditDialog : Form
    {
        public ValueListEditDialog(IParameterInfo info, IEnumerable<string> values, string equation, uint precision) => throw new NotImplementedException();

        public bool AllowCustomValue { get; set; }
        public bool AllowCustomOrder { get; set; }
        public bool Changed => throw new NotImplementedException();
        public IEnumerable<string> GetListValues() => throw new NotImplementedException();
    }
}
