namespace VolebnaAplikacia
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button buttonShowCandidatesList;
        private System.Windows.Forms.Button buttonLoadCandidatesList;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ComboBox candidateListSelector;
        private System.Windows.Forms.Button buttonCreateVote;
        private System.Windows.Forms.TextBox inputNIH;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonGenerateNIH;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonSendVote;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.OpenFileDialog openFileDialog2;
        private System.Windows.Forms.OpenFileDialog openFileDialog3;
        private System.Windows.Forms.OpenFileDialog openFileDialog4;

        private System.Windows.Forms.Button buttonResendVote;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;

        

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonShowCandidatesList = new System.Windows.Forms.Button();
            this.buttonLoadCandidatesList = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.candidateListSelector = new System.Windows.Forms.ComboBox();
            this.buttonCreateVote = new System.Windows.Forms.Button();
            this.inputNIH = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonGenerateNIH = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonSendVote = new System.Windows.Forms.Button();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.openFileDialog2 = new System.Windows.Forms.OpenFileDialog();
            this.openFileDialog3 = new System.Windows.Forms.OpenFileDialog();
            this.openFileDialog4 = new System.Windows.Forms.OpenFileDialog();
            this.buttonResendVote = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // buttonShowCandidatesList
            // 
            this.buttonShowCandidatesList.Location = new System.Drawing.Point(147, 91);
            this.buttonShowCandidatesList.Name = "buttonShowCandidatesList";
            this.buttonShowCandidatesList.Size = new System.Drawing.Size(130, 23);
            this.buttonShowCandidatesList.TabIndex = 0;
            this.buttonShowCandidatesList.Text = "Show Candidates List";
            this.buttonShowCandidatesList.UseVisualStyleBackColor = true;
            this.buttonShowCandidatesList.Click += new System.EventHandler(this.showCandidatesList_click);
            // 
            // buttonLoadCandidatesList
            // 
            this.buttonLoadCandidatesList.Location = new System.Drawing.Point(108, 91);
            this.buttonLoadCandidatesList.Name = "buttonLoadCandidatesList";
            this.buttonLoadCandidatesList.Size = new System.Drawing.Size(152, 23);
            this.buttonLoadCandidatesList.TabIndex = 1;
            this.buttonLoadCandidatesList.Text = "Načítaj zoznam kandidátov";
            this.buttonLoadCandidatesList.UseVisualStyleBackColor = true;
            this.buttonLoadCandidatesList.Visible = false;
            this.buttonLoadCandidatesList.Click += new System.EventHandler(this.loadCandidatesList_click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // candidateListSelector
            // 
            this.candidateListSelector.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.candidateListSelector.FormattingEnabled = true;
            this.candidateListSelector.Location = new System.Drawing.Point(118, 6);
            this.candidateListSelector.Name = "candidateListSelector";
            this.candidateListSelector.Size = new System.Drawing.Size(142, 21);
            this.candidateListSelector.TabIndex = 3;
            this.candidateListSelector.Visible = false;
            // 
            // buttonCreateVote
            // 
            this.buttonCreateVote.Location = new System.Drawing.Point(22, 59);
            this.buttonCreateVote.Name = "buttonCreateVote";
            this.buttonCreateVote.Size = new System.Drawing.Size(75, 23);
            this.buttonCreateVote.TabIndex = 4;
            this.buttonCreateVote.Text = "Vytvor hlas";
            this.buttonCreateVote.UseVisualStyleBackColor = true;
            this.buttonCreateVote.Visible = false;
            this.buttonCreateVote.Click += new System.EventHandler(this.createVote_Click);
            // 
            // inputNIH
            // 
            this.inputNIH.Location = new System.Drawing.Point(56, 33);
            this.inputNIH.Name = "inputNIH";
            this.inputNIH.Size = new System.Drawing.Size(203, 20);
            this.inputNIH.TabIndex = 5;
            this.inputNIH.TextChanged += new System.EventHandler(this.inputNIH_TextChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 36);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(26, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "NIH";
            // 
            // buttonGenerateNIH
            // 
            this.buttonGenerateNIH.Location = new System.Drawing.Point(265, 33);
            this.buttonGenerateNIH.Name = "buttonGenerateNIH";
            this.buttonGenerateNIH.Size = new System.Drawing.Size(75, 23);
            this.buttonGenerateNIH.TabIndex = 7;
            this.buttonGenerateNIH.Text = "Generuj NIH";
            this.buttonGenerateNIH.UseVisualStyleBackColor = true;
            this.buttonGenerateNIH.Click += new System.EventHandler(this.generateNIH_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(21, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(96, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Hlas pre kandidáta";
            // 
            // buttonSendVote
            // 
            this.buttonSendVote.Location = new System.Drawing.Point(104, 59);
            this.buttonSendVote.Name = "buttonSendVote";
            this.buttonSendVote.Size = new System.Drawing.Size(75, 23);
            this.buttonSendVote.TabIndex = 9;
            this.buttonSendVote.Text = "Odošli hlas";
            this.buttonSendVote.UseVisualStyleBackColor = true;
            this.buttonSendVote.Visible = false;
            this.buttonSendVote.Click += new System.EventHandler(this.buttonSendVote_Click);
            // 
            // richTextBox1
            // 
            this.richTextBox1.Location = new System.Drawing.Point(27, 181);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.ReadOnly = true;
            this.richTextBox1.Size = new System.Drawing.Size(383, 132);
            this.richTextBox1.TabIndex = 10;
            this.richTextBox1.Text = "";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(27, 162);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(48, 13);
            this.label3.TabIndex = 11;
            this.label3.Text = "Záznam:";
            // 
            // openFileDialog2
            // 
            this.openFileDialog2.FileName = "openFileDialog2";
            // 
            // openFileDialog3
            // 
            this.openFileDialog3.FileName = "openFileDialog3";
            // 
            // openFileDialog4
            // 
            this.openFileDialog4.FileName = "openFileDialog4";
            // 
            // buttonResendVote
            // 
            this.buttonResendVote.Location = new System.Drawing.Point(307, 88);
            this.buttonResendVote.Name = "buttonResendVote";
            this.buttonResendVote.Size = new System.Drawing.Size(111, 23);
            this.buttonResendVote.TabIndex = 12;
            this.buttonResendVote.Text = "Resend last vote";
            this.buttonResendVote.UseVisualStyleBackColor = true;
            this.buttonResendVote.Visible = false;
            this.buttonResendVote.Click += new System.EventHandler(this.buttonResendVote_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(345, 86);
            this.Controls.Add(this.buttonResendVote);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.richTextBox1);
            this.Controls.Add(this.buttonSendVote);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonGenerateNIH);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.inputNIH);
            this.Controls.Add(this.buttonCreateVote);
            this.Controls.Add(this.candidateListSelector);
            this.Controls.Add(this.buttonLoadCandidatesList);
            this.Controls.Add(this.buttonShowCandidatesList);
            this.Name = "Form1";
            this.Tag = "";
            this.Text = "Volebná aplikácia";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
