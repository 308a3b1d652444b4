/*
 * Collects the outcome of a posting run and reports it. Callers record counts of posted invoices,
 * payments and customer invoices, and record warnings, errors and exceptions through the New_
 * methods. Each warning, error and exception is also appended to sage.log through AddToLog at the
 * moment it is recorded. DisplayResults must be called last: it reads every list once to build the
 * report in the text box, passes that text to EmailResults, and shows the form modally if the
 * shared Config asks for messages.
 */
using System;
using System.Windows.Forms;
using System.Net.Mail;
using System.IO;
using System.Text;

namespace SageLink
{
    public class Results : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shared with the caller. New_Error and New_Exception set its m_bErrors flag, and
        /// EmailResults can write a default port back into it.
        /// </summary>
        public Config m_Config;

        /// <summary>
        /// Warning codes and error codes are separate sets read by different switches, so the value
        /// 1 is used in both.
        /// </summary>
        public const int WARN_InvTotal_Differs = 1;
        public const int ERR_NoStockCode = 1;
        public const int ERR_UnknownStockCode = 2;
        public const int ERR_FailedToCreateInv = 3;
        public const int ERR_UnkownAccountID = 4;
        public const int ERR_FailedToCreatePayment = 5;
        public const int ERR_InitialisationFailure = 6;
        public const int ERR_EmptyAccountID = 7;
        public const int ERR_CriticalDBError = 8;

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox TextBox;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Appears in the report heading. It stays 1 unless SetBranch is called before
        /// DisplayResults.
        /// </summary>
        private int m_nBranch = 1;
        /// <summary>
        /// The warning, error and exception lists hold finished message strings. For the three
        /// posting lists only Count is ever read.
        /// </summary>
        private System.Collections.ArrayList m_Warnings = new System.Collections.ArrayList();
        private System.Collections.ArrayList m_Errors = new System.Collections.ArrayList();
        private System.Collections.ArrayList m_PostedInvoices = new System.Collections.ArrayList();
        private System.Collections.ArrayList m_PostedPayments = new System.Collections.ArrayList();
        private System.Collections.ArrayList m_CustomerInvoices = new System.Collections.ArrayList();
        private System.Collections.ArrayList m_Exceptions = new System.Collections.ArrayList();

        public Results(Config PassedConfig)
        {
            InitializeComponent();
            this.m_Config = PassedConfig;
        }

        /// <summary>
        /// Any nType without a case leaves the string empty, so nothing is stored or logged.
        /// </summary>
        public void New_Warning(int nType, int nCustHeaderID, int nSageInv, object oValue1, object oValue2)
        {
            String szString = "";

            switch (nType)
            {
                case WARN_InvTotal_Differs:
                    // nSageInv is concatenated into the format text, so only oValue1 fills {0}
                    // here. The next line formats oValue2 as its own {0}. Both use the current
                    // culture's currency format.
                    szString = String.Format("INVOICE " + nSageInv + ", TOTAL DIFFERS - SAGE: {0:C}", oValue1);
                    szString += String.Format(" TMS: {0:C}", oValue2);
                    break;
            }

            if (szString != "")
            {
                m_Warnings.Add(szString);
                AddToLog("WARNING: " + szString);
            }
        }

        /// <summary>
        /// Builds one message per known error code and ignores unknown codes. For example,
        /// ERR_UnknownStockCode with header 42, invoice 1001 and value "AB1" gives "HEADER ID: 42
        /// INVOICE 1001, UNKNOWN STOCKCODE: 'AB1'". With header 0 the "HEADER ID" prefix is left
        /// out.
        /// </summary>
        public void New_Error(int nType, int nCustHeaderID, int nSageInv, object oValue1, object oValue2)
        {
            String szString = "";

            switch (nType)
            {
                case ERR_NoStockCode:

                    szString = "" + (nCustHeaderID > 0 ? "HEADER ID: " + nCustHeaderID + " " : "") + "INVOICE " + nSageInv + ", NO STOCKCODE - " + oValue1;
                    break;

                case ERR_UnknownStockCode:

                    szString = "" + (nCustHeaderID > 0 ? "HEADER ID: " + nCustHeaderID + " " : "") + "INVOICE " + nSageInv + ", UNKNOWN STOCKCODE: '" + oValue1 + "'";
                    break;

                case ERR_FailedToCreateInv:

                    szString = String.Format("FAILED TO CREATE INVOICE, HEADER ID: " + nCustHeaderID + " INVOICE: " + nSageInv);
                    break;

                case ERR_UnkownAccountID:

                    szString = "" + (nCustHeaderID > 0 ? "HEADER ID: " + nCustHeaderID + " " : "") + "UNKNOWN ACCOUNT ID: " + oValue1;
                    break;

                case ERR_FailedToCreatePayment:

                    szString = "FAILED TO CREATE PAYMENT: " + oValue1 + " (" + oValue2 + ")";
                    break;

                case ERR_InitialisationFailure:

                    szString = String.Format("INITIALISATION FAILURE");
                    break;

                case ERR_EmptyAccountID:

                    szString = "EMPTY ACCOUNT REF, HEADER ID: " + nCustHeaderID + " CUSTOMER: " + oValue1;
                    break;

                case ERR_CriticalDBError:

                    szString = String.Format("CRITICAL DB ERROR, SEE SAGE.LOG FOR MORE INFO");
                    break;
            }

            if (szString != "")
            {
                m_Errors.Add(szString);
                // Raising the flag on the shared config lets the caller tell that the run had
                // errors.
                m_Config.m_bErrors = true;
                AddToLog("ERROR: " + szString);
            }
        }

        public void New_Invoice(int nInvoice)
        {
            m_PostedInvoices.Add(nInvoice);
        }

        public void New_Payment()
        {
            // The stored value is only a placeholder, because only the count of payments is
            // reported.
            m_PostedPayments.Add(1);
        }

        public void New_CustomerInvoice(int nInvoice)
        {
            m_CustomerInvoices.Add(nInvoice);
        }

        /// <summary>
        /// Exceptions are reported and counted together with errors, and raise the same flag.
        /// </summary>
        public void New_Exception(string szMessage, string szException)
        {
            m_Exceptions.Add(szMessage + " " + szException);
            m_Config.m_bErrors = true;
            AddToLog(szMessage + " " + szException);
        }

        public void DisplayResults()
        {
            TextBox.Text = "Sage posting results for Branch " + m_nBranch + ", " + DateTime.Now + "\r\n\r\n";

            Boolean bWereErrors = false;

            // The plural is used only for counts above 1. Zero invoices reads "0 Invoice posted."
            String szString = "" + m_PostedInvoices.Count + " Invoice" + (m_PostedInvoices.Count > 1 ? "s" : "");

            if (m_PostedPayments.Count > 0)
                szString += " and " + m_PostedPayments.Count + " Payment" + (m_PostedPayments.Count > 1 ? "s" : "");

            szString += " posted.";

            if (m_CustomerInvoices.Count > 0)
                szString += "  " + m_CustomerInvoices.Count + " Customer Invoice" + (m_CustomerInvoices.Count > 1 ? "s were" : " was") + " created.";

            TextBox.Text += szString + "\r\n";

            szString = "";

            if (m_Warnings.Count > 0)
            {
                szString = "There was " + m_Warnings.Count + " warning" + (m_Warnings.Count > 1 ? "s" : "");
                // Warnings also set this flag. As a result, a config that emails only on errors
                // still sends mail when there are warnings alone.
                bWereErrors = true;
            }

            int nErrors = m_Errors.Count + m_Exceptions.Count;

            if (nErrors > 0)
            {
                // For example, 2 warnings and 1 error give "There was 2 warnings and 1 error".
                // With errors only, the sentence starts with "There was".
                if (m_Warnings.Count > 0)
                    szString += " and ";
                else
                    szString += "There was ";

                szString += nErrors + " error" + (nErrors > 1 ? "s" : "");
                bWereErrors = true;
            }

            if (szString.Length > 0)
                TextBox.Text += szString + "\r\n";

            TextBox.Text += "\r\n";

            int nIndex;

            if (m_Warnings.Count > 0)
            {
                TextBox.Text += "WARNINGS:\r\n\r\n";

                for (nIndex = 0; nIndex < m_Warnings.Count; nIndex++)
                    TextBox.Text += m_Warnings[nIndex] + "\r\n";

                TextBox.Text += "\r\n";
            }

            if (nErrors > 0)
            {
                TextBox.Text += "ERRORS:\r\n\r\n";

                // Errors are listed before exceptions, not in the order they occurred.
                for (nIndex = 0; nIndex < m_Errors.Count; nIndex++)
                    TextBox.Text += m_Errors[nIndex] + "\r\n";

                for (nIndex = 0; nIndex < m_Exceptions.Count; nIndex++)
                    TextBox.Text += m_Exceptions[nIndex] + "\r\n";

                TextBox.Text += "\r\n";
            }

            // The mail goes out before the modal dialog opens, and its body is the full report
            // text.
            EmailResults(TextBox.Text, bWereErrors);

            // ShowDialog blocks until the user closes the form. The OK button's DialogResult
            // closes it.
            if (this.m_Config.m_bDisplayMessages)
                ShowDialog();
        }

        /// <summary>
        /// Returns without sending when emailing is switched off, when only errors should be mailed
        /// and there were none, or when no SMTP server is configured.
        /// </summary>
        public void EmailResults(String szBody, Boolean bWereErrors)
        {
            if (this.m_Config.m_bEmailResult == false)
                return;

            if (this.m_Config.m_bEmailOnlyErrors == true && bWereErrors == false)
                return;

            if (this.m_Config.m_szSMTPServer.Length == 0)
                return;

            // Any failure, such as a malformed address, a connection error or a rejected login, is
            // caught and logged rather than passed to the caller.
            try
            {
                MailMessage objMailMsg = new MailMessage();

                // sender email address with display name
                MailAddress MessageFrom = new MailAddress(this.m_Config.m_szFromEmail, this.m_Config.m_szDisplayName);

                objMailMsg.From = MessageFrom;

                char[] charset = { ';' };
                // Recipients are separated by ';', e.g. "a@x;b@y" gives two. Empty entries, such
                // as one left by a trailing ';', are skipped.
                string[] emailTo = this.m_Config.m_szToEmail.Split(charset, StringSplitOptions.RemoveEmptyEntries);

                foreach (string addr in emailTo)
                {
                    // recipient email address
                    objMailMsg.To.Add(addr);
                }

                objMailMsg.Subject = "EvdeVan, Sage posting result";
                objMailMsg.Body = szBody;

                // if SMTPPort = 0 or not set, assume default of 25
                if (this.m_Config.m_nSMTPPort == 0)
                    this.m_Config.m_nSMTPPort = 25;

                // A port of 0 has just been replaced with 25 in the shared config itself, so later
                // calls also see 25.
                SmtpClient smtpClient = new SmtpClient(this.m_Config.m_szSMTPServer, this.m_Config.m_nSMTPPort);
                smtpClient.Credentials = new System.Net.NetworkCredential(this.m_Config.m_szSMTPUser, this.m_Config.m_szSMTPPassword);
                // The user name and password go only over an encrypted connection.
                smtpClient.EnableSsl = this.m_Config.m_szSMTPUser.Length > 0 || this.m_Config.m_szSMTPPassword.Length > 0;
                smtpClient.Send(objMailMsg);
            }
            catch (Exception e)
            {
                Results.AddToLog("FAILED TO SEND EMAIL: " + e.Message);
            }
        }

        public void SetBranch(int nBranch)
        {
            this.m_nBranch = nBranch;
        }

        /// <summary>
        /// Static, so it can be called without a Results instance. It opens sage.log relative to
        /// the current working directory. Append mode creates the file if it is missing. Each call
        /// writes one line, prefixed with the short date and long time in current-culture formats.
        /// GetBytes never includes a byte-order mark, so entries are appended without one.
        /// </summary>
        public static void AddToLog(String szString1)
        {
            using (FileStream fs = new FileStream("sage.log", FileMode.Append))
            {
                String szOutput;
                
                szOutput = System.DateTime.Today.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString() + " ";

                szOutput += szString1 + "\r\n";

                Byte[] info = new UTF8Encoding(true).GetBytes(szOutput);
                fs.Write(info, 0, info.Length);
            }
        }

        /// <summary>
        /// Disposes the designer container along with the form.
        /// </summary>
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Results));
            this.button1 = new System.Windows.Forms.Button();
            this.TextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(594, 445);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "Ok";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // TextBox
            // 
            this.TextBox.Location = new System.Drawing.Point(12, 12);
            this.TextBox.Multiline = true;
            this.TextBox.Name = "TextBox";
            this.TextBox.Size = new System.Drawing.Size(657, 427);
            this.TextBox.TabIndex = 1;
            // 
            // Results
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(681, 478);
            this.Controls.Add(this.TextBox);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Results";
            this.Text = "Results";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
