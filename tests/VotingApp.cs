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

    public VotingApp(string folder)
    {
        Environment.CurrentDirectory = folder;
        timer.Tick += Answer;
        timer.Start();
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
        foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && f.DialogResult == DialogResult.None).ToList())
        {
            if (dialog.GetType().Name == "MessageBoxForm")
            {
                Messages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                dialog.DialogResult = DialogResult.OK;
            }
            else if (answers.Count == 0)
                dialog.DialogResult = DialogResult.Cancel;
            else
            {
                Control box = dialog.Controls.Cast<Control>().Last(c => c.GetType() == typeof(TextBox) || c.GetType() == typeof(ComboBox));
                box.Text = answers.Dequeue();
                (dialog.AcceptButton ?? dialog.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save")).PerformClick();
            }
        }
    }

    public void Dispose()
    {
        timer.Dispose();
        Form.Dispose();
    }
}
