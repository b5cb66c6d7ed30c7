using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VolebnaAplikacia;

// Drives the voting application's Form1 on this thread as its user does: clicks its buttons and answers
// the dialogs that they open (message boxes are read and closed, file and password boxes filled in).
public class VotingApp : IDisposable
{
    public readonly Form1 Form;
    public readonly List<string> Messages = new List<string>();
    readonly Queue<string> answers = new Queue<string>();
    readonly Timer timer = new Timer { Interval = 100 };
    Form answered;
    static bool fileDialogInAFolder;

    public VotingApp(string folder)
    {
        Environment.CurrentDirectory = folder;
        timer.Tick += Answer;
        timer.Start();
        // Mono's file dialog opens in the folder it used last, and gets stuck when an earlier run deleted that folder
        if (!fileDialogInAFolder)
            using (var dialog = new OpenFileDialog { InitialDirectory = folder })
                fileDialogInAFolder = dialog.ShowDialog() == DialogResult.Cancel;
        Form = new Form1();
        Form.Show();
    }

    public Control this[string name] { get { return Form.Controls[name]; } }

    public void Click(string button, params string[] dialogAnswers)
    {
        foreach (string answer in dialogAnswers)
            answers.Enqueue(answer);
        ((Button)this[button]).PerformClick();
    }

    void Answer(object sender, EventArgs e)
    {
        Form[] dialogs = Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && f.DialogResult == DialogResult.None).ToArray();
        Form box = dialogs.LastOrDefault(f => f.GetType().Name == "MessageBoxForm");
        if (box != null)
        {
            Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            box.DialogResult = DialogResult.OK;
        }
        else if (dialogs.Length > 0 && dialogs[0] != answered)
        {
            answered = dialogs[0];
            if (answers.Count == 0)
                answered.DialogResult = DialogResult.Cancel;
            else
            {
                // the password box, or a file dialog's file name box
                answered.Controls.Cast<Control>().Last(c => c.GetType() == typeof(TextBox) || c.GetType() == typeof(ComboBox)).Text = answers.Dequeue();
                IButtonControl ok = answered.AcceptButton ?? answered.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save");
                answered.BeginInvoke((Action)ok.PerformClick);
            }
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        Form.Dispose();
    }
}
