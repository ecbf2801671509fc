/*
 * Lets the user choose one HTML template from the Library's templates folder and returns its name
 * and full text to the caller. The constructor lists the folder's *.html files by name and shows
 * the selected file read-only beside the list. OK is disabled when there are none. The two public
 * fields are set only in FormClosing, and only when the dialog closes with OK, so they hold a
 * choice only after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VelsaLia.Generator;

namespace VelsaLia.Designer.Tools {
    /// <summary>
    /// Picks one of the Library's content templates (_Explorer\Templates\*.html): its name and its
    /// markup, in which CONTROL_ID and CONTROL_ID_PRETTY stand for the new control.
    /// </summary>
    public class AddContentForm : Form {
        /// <summary>
        /// Stays null unless the dialog was closed with OK.
        /// </summary>
        public string templateName;
        public string templateText;

        ListBox _templates = new ListBox();
        TextBox _preview = new TextBox();

        public static string TemplatesPath {
            get {
                return Path.Combine(ProjectBuilder.LibraryRoot, "_Explorer", "Templates");
            }
        }

        public AddContentForm() {
            Text = "Add Content";
            ClientSize = new Size(480, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            _templates.SetBounds(8, 8, 160, 250);
            _preview.SetBounds(176, 8, 296, 250);
            _preview.Multiline = true;
            _preview.ReadOnly = true;
            _preview.ScrollBars = ScrollBars.Vertical;
            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(316, 266, 75, 26);
            ok.DialogResult = DialogResult.OK;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.SetBounds(397, 266, 75, 26);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { _templates, _preview, ok, cancel });
            // A missing folder leaves the list empty. Names are shown without the .html extension,
            // in sorted order.
            if (Directory.Exists(TemplatesPath)) {
                string[] files = Directory.GetFiles(TemplatesPath, "*.html");
                Array.Sort(files);
                foreach (string file in files) {
                    _templates.Items.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
            // Subscribed before the first item is selected below, so that selection already fills
            // the preview.
            _templates.SelectedIndexChanged += delegate {
                _preview.Text = ReadTemplate();
            };
            if (_templates.Items.Count > 0) {
                _templates.SelectedIndex = 0;
            }
            else {
                ok.Enabled = false;
            }
            // OK carries DialogResult.OK, so a double-click closes the dialog as an accepted
            // choice.
            _templates.DoubleClick += delegate {
                ok.PerformClick();
            };
            FormClosing += delegate {
                if (DialogResult == DialogResult.OK) {
                    templateName = (string)_templates.SelectedItem;
                    // The file is read again here, so the returned text is what is on disk at
                    // closing, not what the preview showed.
                    templateText = ReadTemplate();
                }
            };
        }

        string ReadTemplate() {
            if (_templates.SelectedItem == null) {
                return string.Empty;
            }
            return File.ReadAllText(Path.Combine(TemplatesPath, _templates.SelectedItem + ".html"));
        }
    }
}
