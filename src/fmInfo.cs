/*
 * A fixed dialog showing a message line and a progress bar that stays hidden until
 * Progress_SetVisible is called. The caller sets a centre point with Progress_SetPosition before
 * showing the window. The Shown handler then moves the window so its centre sits on that point.
 * SetMessageText repaints and pumps messages so the text appears while long work runs on the UI
 * thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SageLink
{
    /// <summary>
    /// Progress window of a posting run: a message and a progress bar that starts hidden.
    /// </summary>
    public class fmInfo : Form
    {
        private Label MessageLabel;
        private ProgressBar ProgressBar;
        /// <summary>
        /// The -1 default keeps the CenterScreen placement set in the constructor.
        /// </summary>
        private int m_nStartXPos = -1;
        private int m_nStartYPos = -1;

        public fmInfo()
        {
            this.MessageLabel = new Label();
            this.ProgressBar = new ProgressBar();
            this.SuspendLayout();
            this.MessageLabel.Location = new Point(12, 12);
            this.MessageLabel.Size = new Size(276, 20);
            this.MessageLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.ProgressBar.Location = new Point(12, 40);
            this.ProgressBar.Size = new Size(276, 20);
            this.ProgressBar.Step = 1;
            this.ProgressBar.Visible = false;
            this.ClientSize = new Size(300, 72);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.ProgressBar);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ControlBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Sage Link";
            this.Shown += new EventHandler(this.fmInfo_Shown);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The window is centred on this point when shown; a negative coordinate keeps the default.
        /// </summary>
        public void Progress_SetPosition(int nXPos, int nYPos)
        {
            this.m_nStartXPos = nXPos;
            this.m_nStartYPos = nYPos;
        }

        private void fmInfo_Shown(object sender, EventArgs e)
        {
            // Each axis is handled separately. For example, with X 500 and a Width of 316, Left
            // becomes 500 - 158 = 342.
            if (this.m_nStartXPos >= 0)
                this.Left = this.m_nStartXPos - (this.Width / 2);
            if (this.m_nStartYPos >= 0)
                this.Top = this.m_nStartYPos - (this.Height / 2);
        }

        public void SetMessageText(string szMessage)
        {
            this.MessageLabel.Text = szMessage;
            this.Refresh();
            // DoEvents lets the window repaint and handle input while the caller's work blocks the
            // UI thread.
            Application.DoEvents();
        }

        public void Progress_SetMax(int nMax)
        {
            this.ProgressBar.Maximum = nMax;
        }

        public void Progress_SetPos(int nPos)
        {
            // Value must lie between Minimum and Maximum, or ProgressBar throws
            // ArgumentOutOfRangeException. Call Progress_SetMax first.
            this.ProgressBar.Value = nPos;
        }

        public void Progress_SetVisible(bool bVisible = true)
        {
            this.ProgressBar.Visible = bVisible;
            this.Refresh();
        }

        public void Progess_Step()
        {
            // PerformStep advances by Step, which the constructor sets to 1.
            this.ProgressBar.PerformStep();
            this.ProgressBar.Refresh();
        }
    }
}
