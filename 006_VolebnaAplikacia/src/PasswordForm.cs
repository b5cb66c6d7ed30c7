/*
 * Modal password prompt: clicking OK copies the typed text into the public password field before
 * the dialog closes with the OK result.
 */
using System;
using System.Windows.Forms;

namespace VolebnaAplikacia
{
    public partial class PasswordForm : Form
    {
        public string password;

        public PasswordForm()
        {
            InitializeComponent();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            password = inputPassword.Text;
        }
    }
}
