// Stand-in for the host's ParameterEditor: the value-list dialog for a parameter.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Autodesk.Inventor.Forms.ParameterEditor
{
    public interface IParameterInfo
    {
        bool IsRealParameter { get; }
        bool ParameterEquationIsValid(string equation);
    }

    /// <summary>
    /// Shows the values one per line for editing, the parameter's equation, and the two Allow
    /// check boxes; OK closes only once every value is valid for the parameter.
    /// </summary>
    public class ValueListEditDialog : Form
    {
        readonly IParameterInfo _info;
        readonly TextBox _values = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        readonly CheckBox _customValue = new CheckBox { Text = "Allow custom values", Dock = DockStyle.Bottom };
        readonly CheckBox _customOrder = new CheckBox { Text = "Allow custom order", Dock = DockStyle.Bottom };
        readonly Label _error = new Label { Dock = DockStyle.Bottom, ForeColor = Color.Red };
        List<string> _shownValues;
        bool _shownCustomValue, _shownCustomOrder;

        public ValueListEditDialog(IParameterInfo info, IEnumerable<string> values, string equation, uint precision)
        {
            _info = info;
            Text = "Value List";
            ClientSize = new Size(320, 320);
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            _values.Lines = values.ToArray();
            // The precision is the number of decimal places the host shows the parameter's values
            // with; the dialog only shows it next to the equation and keeps the values as typed.
            var equationLabel = new Label { Text = $"Equation: {equation}   (precision {precision})", Dock = DockStyle.Top };
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            ok.Click += OnOk;
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            Controls.AddRange(new Control[] { _values, equationLabel, _customValue, _customOrder, _error, buttons });
            AcceptButton = ok;
            CancelButton = cancel;
            TakeShownState();
        }

        public bool AllowCustomValue
        {
            get => _customValue.Checked;
            set => _customValue.Checked = value;
        }

        public bool AllowCustomOrder
        {
            get => _customOrder.Checked;
            set => _customOrder.Checked = value;
        }

        /// <summary>Whether the values or a check box differ from what the dialog showed when it opened.</summary>
        public bool Changed => !GetListValues().SequenceEqual(_shownValues)
            || AllowCustomValue != _shownCustomValue || AllowCustomOrder != _shownCustomOrder;

        /// <summary>The lines as edited, trimmed, without the empty ones.</summary>
        public IEnumerable<string> GetListValues() => _values.Lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                TakeShownState();
        }

        void TakeShownState()
        {
            _shownValues = GetListValues().ToList();
            _shownCustomValue = AllowCustomValue;
            _shownCustomOrder = AllowCustomOrder;
            _error.Text = "";
        }

        void OnOk(object sender, EventArgs e)
        {
            string invalid = _info.IsRealParameter ? GetListValues().FirstOrDefault(value => !_info.ParameterEquationIsValid(value)) : null;
            if (invalid == null)
                DialogResult = DialogResult.OK;
            else
                _error.Text = $"Not a valid value: {invalid}";
        }
    }
}
