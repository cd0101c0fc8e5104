using System;
using System.Windows.Forms;

namespace Plugin.FileRename
{
    /// <summary>
    /// Dialog that edits the new-name pattern and the overwrite switch
    /// </summary>
    public class frmConfigure : Form
    {
        TextBox txtNewFilename = new TextBox { Left = 12, Top = 28, Width = 360 };
        CheckBox chkOverWrite = new CheckBox { Left = 12, Top = 78, Width = 360, Text = "Overwrite an existing file" };
        Button btnOK = new Button { Left = 216, Top = 110, Text = "OK", DialogResult = DialogResult.OK };
        Button btnCancel = new Button { Left = 297, Top = 110, Text = "Cancel", DialogResult = DialogResult.Cancel };

        public frmConfigure()
        {
            Text = "File rename";
            ClientSize = new System.Drawing.Size(384, 145);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.Add(new Label { Left = 12, Top = 8, Width = 360, Text = "New file name:" });
            Controls.Add(txtNewFilename);
            Controls.Add(new Label { Left = 12, Top = 54, Width = 360, Text = "Variables: %FILENAME% %EXTENSION% %DATE% %TIME%" });
            Controls.Add(chkOverWrite);
            Controls.Add(btnOK);
            Controls.Add(btnCancel);

            Settings settings = new Settings();
            txtNewFilename.Text = settings.NewFilename;
            chkOverWrite.Checked = settings.OverWrite;
            btnOK.Click += btnOK_Click;
        }

        void btnOK_Click(object sender, EventArgs e)
        {
            Settings settings = new Settings();
            settings.NewFilename = txtNewFilename.Text;
            settings.OverWrite = chkOverWrite.Checked;
        }
    }
}
