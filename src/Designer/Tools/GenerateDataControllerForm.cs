using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace VelsaLia.Designer.Tools
{
    /// <summary>
    /// How a controller defined from a script reads and changes its data: through business rules
    /// written in code, or through SQL business rules that hold the script.
    /// </summary>
    public enum ScriptDefines
    {
        CodeBusinessRules,
        SQLBusinessRules
    }

    /// <summary>
    /// Defines a data controller from a SQL script: the user enters the script and chooses the
    /// business rules, and OK reads the script's columns from the project's database without
    /// running it. The form closes only when a definition was made; errors are shown by
    /// ResultSetBuilder and keep it open.
    /// </summary>
    public class GenerateDataControllerForm : Form
    {
        private string _controllerName;
        private string _connectionString;
        private string _providerName;
        private string _tableName = string.Empty;
        private string _controller = string.Empty;
        private TextBox _script;
        private RadioButton _sqlBusinessRules;
        private RadioButton _codeBusinessRules;

        public GenerateDataControllerForm(string controllerName, string connectionString, string providerName, XPathNavigator controller)
        {
            _controllerName = controllerName;
            _connectionString = connectionString;
            _providerName = providerName;
            Text = String.Format("Define Data Controller '{0}'", controllerName);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            ClientSize = new Size(600, 400);

            _script = new TextBox();
            _script.Name = "Script";
            _script.Multiline = true;
            _script.AcceptsReturn = true;
            _script.ScrollBars = ScrollBars.Both;
            _script.WordWrap = false;
            _script.Font = new Font(FontFamily.GenericMonospace, 9);
            _script.Dock = DockStyle.Fill;
            Label label = new Label();
            label.Text = "SQL script that returns the controller's rows:";
            label.Dock = DockStyle.Top;
            _sqlBusinessRules = new RadioButton();
            _sqlBusinessRules.Name = "SQLBusinessRules";
            _sqlBusinessRules.Text = "SQL business rules";
            _sqlBusinessRules.AutoSize = true;
            _sqlBusinessRules.Checked = true;
            _codeBusinessRules = new RadioButton();
            _codeBusinessRules.Name = "CodeBusinessRules";
            _codeBusinessRules.Text = "Code business rules";
            _codeBusinessRules.AutoSize = true;
            Button ok = new Button();
            ok.Name = "OK";
            ok.Text = "OK";
            ok.Click += OK_Click;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.AutoSize = true;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Controls.AddRange(new Control[] { cancel, ok, _codeBusinessRules, _sqlBusinessRules });
            Controls.Add(_script);
            Controls.Add(label);
            Controls.Add(buttons);

            // A controller defined before keeps its script in its command, the table of the
            // script in the command's tableName, and the kind of its rules.
            XmlNamespaceManager resolver = new XmlNamespaceManager(controller.NameTable);
            resolver.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
            XPathNavigator command = controller.SelectSingleNode("c:commands/c:command", resolver);
            if (command != null)
            {
                XPathNavigator text = command.SelectSingleNode("c:text", resolver);
                if (text != null)
                {
                    _script.Text = text.Value.Trim().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
                }
                _tableName = command.GetAttribute("tableName", String.Empty);
            }
            _codeBusinessRules.Checked = controller.SelectSingleNode("c:businessRules/c:rule[@type='Code']", resolver) != null;
        }

        /// <summary>
        /// The definition of the controller made by OK; empty until then.
        /// </summary>
        public string GetController()
        {
            return _controller;
        }

        void OK_Click(object sender, EventArgs e)
        {
            ScriptDefines defines = _codeBusinessRules.Checked ? ScriptDefines.CodeBusinessRules : ScriptDefines.SQLBusinessRules;
            // The script's columns are read first: a script that fails, or whose columns repeat a
            // name, is reported there and not defined.
            if (ResultSetBuilder.GetResultSet(_connectionString, _providerName, _script.Text) == null)
            {
                return;
            }
            _controller = ResultSetBuilder.GetControllerDefinition(_connectionString, _providerName, _script.Text, defines, _tableName, _controllerName);
            if (!String.IsNullOrEmpty(_controller))
            {
                DialogResult = DialogResult.OK;
            }
        }
    }
}
