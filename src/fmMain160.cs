/*
 * Posts end-of-day sales and customer-account invoices from the database wrapped by m_SageDB into
 * Sage, using the Sage Data Objects 16 COM library, from a small Windows form. The constructor
 * opens m_SageDB and, when started from the command line, loads settings into m_Config through
 * InitSettings; PostSalesToSage and Post_CustAccSales load them on first use otherwise. Posting
 * walks m_SageDB cursors (sequences, departments, fixed totals, invoices and their items) and
 * turns each row into a Sage invoice or transaction over one workspace connection cached by
 * Connect_Sage. Outcomes are recorded on m_Results, which shares m_Config, and Cleanup closes
 * everything when the form closes.
 */
using System;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;



namespace SageLink
{
    /// <summary>
    /// All posting runs synchronously on the calling thread. The window itself shows only two
    /// labels, because every button is created hidden.
    /// </summary>
    public class fmMain160 : System.Windows.Forms.Form
    {
        #region Vars

        /// <summary>
        /// Settings shared with m_Results, which receives this object in the constructor.
        /// InitSettings fills it; m_bInitRun marks that settings were loaded, and m_bErrors carries
        /// the outcome of one posted sequence.
        /// </summary>
        public Config m_Config = new Config();

        /// <summary>
        /// Progress window created for each PostSalesToSage run. Every other user checks it for
        /// null, because Post_CustAccSales and TestConnection can run without it ever being
        /// created.
        /// </summary>
        fmInfo m_Info;
        Results m_Results;
        /// <summary>
        /// Replaced by Connect_Sage on each new connection attempt. m_oWS is the workspace that
        /// every CreateObject call uses, so it is only usable after Connect_Sage has returned true.
        /// </summary>
        SageDataObject160.SDOEngine m_oSDO;
        SageDataObject160.WorkSpace m_oWS;
        /// <summary>
        /// Init runs in the constructor and Close runs in Cleanup. Its GetNext cursor methods drive
        /// every posting loop in this class.
        /// </summary>
        private SageDB m_SageDB = new SageDB();
        /// <summary>
        /// ASCII encoder used only to turn setting keys and values into the byte arrays that
        /// m_SageDB takes. Any character outside ASCII is encoded as '?'.
        /// </summary>
        System.Text.ASCIIEncoding ByteArray = new System.Text.ASCIIEncoding();
        /// <summary>
        /// Guard that makes Connect_Sage return at once after a success, and makes Disconnect_Sage
        /// do nothing when no connection is open.
        /// </summary>
        bool m_bSageConnected = false;
        #endregion
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button PostButton;
        private System.Windows.Forms.Button TestButton;
        private System.Windows.Forms.Button PostAccountSalesButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Used by TestConnection to bring this form forward before it shows a message box.
        /// </summary>
        [DllImport("user32")]
        public static extern int SetForegroundWindow(IntPtr hwnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath, uint cchBuffer);

        #region Init
        /// <summary>
        /// Settings are only loaded here when started from the command line. In that mode a
        /// settings failure is recorded as an error, and a message is shown only when messages are
        /// enabled.
        /// </summary>
        public fmMain160(bool bFromCmdLine)
        {
            // Set before Results is built, so the shared m_Config already carries the flag when
            // Results receives it.
            m_Config.m_bCalledByCommand = bFromCmdLine;

            InitializeComponent();
           
            m_Results = new Results(m_Config);

            try
            {
                // The database must be initialised before InitSettings reads any key from it.
                m_SageDB.Init();
                // InitSettings returns true whenever it finishes, so a failed settings read
                // surfaces as an exception handled by the catch below.
                if (m_Config.m_bCalledByCommand && !InitSettings())
                {
                    m_Results.New_Error((int)DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                    if (m_Config.m_bDisplayMessages)
                        MessageBox.Show("Init error", "");
                }
            }
            catch (Exception e2)
            {
                // Any exception from Init or InitSettings is recorded as a general error, and the
                // form still opens.
                m_Results.New_Error((int)DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                if (m_Config.m_bDisplayMessages)
                    MessageBox.Show(e2.Message, "");
            }
        }

        /// <summary>
        /// Called from fmMain_FormClosed. Disconnect_Sage returns at once when no connection is
        /// open, so Cleanup can run even when nothing was posted.
        /// </summary>
        public void Cleanup()
        {
            // Teardown mirrors the constructor, which opened the database.
            m_SageDB.Close();
            Disconnect_Sage();
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on explicit disposal, not on the finalizer
            // path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-generated layout. All three buttons are created with Visible false, and the
        /// Shown and FormClosed handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmMain160));
            this.PostButton = new System.Windows.Forms.Button();
            this.TestButton = new System.Windows.Forms.Button();
            this.PostAccountSalesButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // PostButton
            // 
            this.PostButton.Location = new System.Drawing.Point(2, 2);
            this.PostButton.Name = "PostButton";
            this.PostButton.Size = new System.Drawing.Size(75, 23);
            this.PostButton.TabIndex = 0;
            this.PostButton.Text = "Post";
            this.PostButton.UseVisualStyleBackColor = true;
            this.PostButton.Visible = false;
            this.PostButton.Click += new System.EventHandler(this.PostButton_Click);
            // 
            // TestButton
            // 
            this.TestButton.Location = new System.Drawing.Point(83, 2);
            this.TestButton.Name = "TestButton";
            this.TestButton.Size = new System.Drawing.Size(75, 23);
            this.TestButton.TabIndex = 1;
            this.TestButton.Text = "Test";
            this.TestButton.UseVisualStyleBackColor = true;
            this.TestButton.Visible = false;
            this.TestButton.Click += new System.EventHandler(this.TestButton_Click);
            // 
            // PostAccountSalesButton
            // 
            this.PostAccountSalesButton.Location = new System.Drawing.Point(2, 126);
            this.PostAccountSalesButton.Name = "PostAccountSalesButton";
            this.PostAccountSalesButton.Size = new System.Drawing.Size(92, 45);
            this.PostAccountSalesButton.TabIndex = 2;
            this.PostAccountSalesButton.Text = "Post Account Sales";
            this.PostAccountSalesButton.UseVisualStyleBackColor = true;
            this.PostAccountSalesButton.Visible = false;
            this.PostAccountSalesButton.Click += new System.EventHandler(this.PostAccountSalesButton_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 56F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(50, 38);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(121, 85);
            this.label1.TabIndex = 3;
            this.label1.Text = "\\o/";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(172, 158);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(34, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "v16.0";
            // 
            // fmMain160
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(208, 180);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PostAccountSalesButton);
            this.Controls.Add(this.TestButton);
            this.Controls.Add(this.PostButton);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "fmMain160";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sage Link";
            this.Shown += new System.EventHandler(this.fmMain_Shown);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.fmMain_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void fmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing the form is what releases the database and the Sage workspace.
            Cleanup();
        }

        /// <summary>
        /// Posts all pending end-of-day sequences, then shows the collected results if messages are
        /// enabled.
        /// </summary>
        private void PostButton_Click(object sender, EventArgs e)
        {
            PostSalesToSage();
            HandleResults();
        }

        #region Posting

        /// <summary>
        /// Reads each setting from m_SageDB by its ASCII key, passing the current m_Config value as
        /// the second argument. The third GetString argument is true only for the Sage and SMTP
        /// user and password keys. Integer reads are cast to short where m_Config stores shorts;
        /// because this context is unchecked, a stored value outside the short range is truncated.
        /// The method always ends by setting m_bInitRun and returning true, so any failure shows up
        /// as an exception from m_SageDB.
        /// </summary>
        bool InitSettings()
        {
            m_Config.m_szSage_AccForSales = m_SageDB.GetString(ByteArray.GetBytes("ACCFORSALES"), ByteArray.GetBytes(m_Config.m_szSage_AccForSales), false);
            m_Config.m_szCompany = m_SageDB.GetString(ByteArray.GetBytes("SAGECOPATH"), ByteArray.GetBytes(m_Config.m_szCompany), false);
            m_Config.m_szSage_User = m_SageDB.GetString(ByteArray.GetBytes("SAGEUSER"), ByteArray.GetBytes(m_Config.m_szSage_User), true);
            m_Config.m_szSage_Password = m_SageDB.GetString(ByteArray.GetBytes("SAGEPASSWORD"), ByteArray.GetBytes(m_Config.m_szSage_Password), true);
            m_Config.m_szDetails_Sales = m_SageDB.GetString(ByteArray.GetBytes("DETAILSSALES"), ByteArray.GetBytes(m_Config.m_szDetails_Sales), false);
            m_Config.m_szDetails_Payment = m_SageDB.GetString(ByteArray.GetBytes("DETAILSPAYMENT"), ByteArray.GetBytes(m_Config.m_szDetails_Payment), false);
            m_Config.m_szDBPath = m_SageDB.GetString(ByteArray.GetBytes("DATAPATH"), ByteArray.GetBytes(m_Config.m_szDBPath), false);

            m_Config.m_szDisplayName = m_SageDB.GetString(ByteArray.GetBytes("DISPLAYNAME"), ByteArray.GetBytes(m_Config.m_szDisplayName), false);
            m_Config.m_szFromEmail = m_SageDB.GetString(ByteArray.GetBytes("FROMEMAIL"), ByteArray.GetBytes(m_Config.m_szFromEmail), false);
            m_Config.m_szToEmail = m_SageDB.GetString(ByteArray.GetBytes("TOEMAIL"), ByteArray.GetBytes(m_Config.m_szToEmail), false);
            m_Config.m_szSMTPServer = m_SageDB.GetString(ByteArray.GetBytes("SMTPSERVER"), ByteArray.GetBytes(m_Config.m_szSMTPServer), false);
            m_Config.m_szSMTPUser = m_SageDB.GetString(ByteArray.GetBytes("SMTPUSER"), ByteArray.GetBytes(m_Config.m_szSMTPUser), true);
            m_Config.m_szSMTPPassword = m_SageDB.GetString(ByteArray.GetBytes("SMTPPASSWORD"), ByteArray.GetBytes(m_Config.m_szSMTPPassword), true);
            m_Config.m_szDBPath = m_SageDB.GetString(ByteArray.GetBytes("DATAPATH"), ByteArray.GetBytes(m_Config.m_szDBPath), false);

        
            
            
            m_Config.m_bPostGroups = m_SageDB.GetBool(ByteArray.GetBytes("POSTGROUPS"), m_Config.m_bPostGroups);
            m_Config.m_bPostFinancials = m_SageDB.GetBool(ByteArray.GetBytes("POSTFINANCIALS"), m_Config.m_bPostFinancials);
            m_Config.m_bUsePollingDate = m_SageDB.GetBool(ByteArray.GetBytes("USEPOLLINGDATE"), m_Config.m_bUsePollingDate);
            m_Config.m_bPostEODSales = m_SageDB.GetBool(ByteArray.GetBytes("POSTEODSALES"), m_Config.m_bPostEODSales);
            m_Config.m_bPostCustAccs = m_SageDB.GetBool(ByteArray.GetBytes("POSTCUSTACCS"), m_Config.m_bPostCustAccs);
            m_Config.m_bEmailResult = m_SageDB.GetBool(ByteArray.GetBytes("EMAILRESULTS"), m_Config.m_bEmailResult);
            m_Config.m_bEmailOnlyErrors = m_SageDB.GetBool(ByteArray.GetBytes("EMAILONLYERRORS"), m_Config.m_bEmailOnlyErrors);

            m_Config.m_nDeptNumber = (short)m_SageDB.GetInt(ByteArray.GetBytes("DEPTNUMBER"), m_Config.m_nDeptNumber);
            m_Config.m_nSMTPPort = m_SageDB.GetInt(ByteArray.GetBytes("SMTPPORT"), m_Config.m_nSMTPPort);
            // Loads eleven tax mappings, from TAXRATE0 to TAXRATE10. The posting methods index
            // SageTaxCodes by an item's nTax only when nTax is below 11, which matches this range;
            // for example, nTax 3 uses SageTaxCodes[3], read from key TAXRATE3.
            for (int i = 0; i <= 10; i++)
                m_Config.SageTaxCodes[i] = (short)m_SageDB.GetInt(ByteArray.GetBytes("TAXRATE" + i), m_Config.SageTaxCodes[i]);

            // PostSalesToSage and Post_CustAccSales check this flag to decide whether InitSettings
            // must run first.
            m_Config.m_bInitRun = true;
            return true;
        }

        /// <summary>
        /// Marked unsafe because GetNextSequenceNumber returns the sequence number and branch
        /// through pointers to locals. Each pass of the loop posts one sequence and reports its
        /// outcome to m_SageDB before asking for the next one.
        /// </summary>
        public unsafe void PostSalesToSage()
        {
            // Settings are loaded here when the form was not started from the command line. The
            // second check returns early if they are still not marked as loaded.
            if (!m_Config.m_bInitRun)
            {
                InitSettings();
                if (!m_Config.m_bInitRun)
                    return;
            }

            m_Info = new fmInfo();
            m_Info.Progress_SetPosition(m_Config.m_nStartXPos, m_Config.m_nStartYPos);
            m_Info.Show();
            // DoEvents lets the progress window paint before the blocking posting loop begins.
            Application.DoEvents();
            m_Info.SetMessageText("Connect to EvdeVan TMS");
            bool bResult;
            int nBranchID, nSeqNumber;

            // The loop stops when no sequence is returned, when branch id 0 comes back, or when
            // Sage cannot be connected. Connect_Sage returns at once once it is connected, so one
            // connection serves every sequence.
            while (bResult = m_SageDB.GetNextSequenceNumber(&nSeqNumber, &nBranchID))
            {
                if (nBranchID == 0) break;
                if (!Connect_Sage()) break;
                DoPostEODSalesToSage(nSeqNumber, nBranchID);
                // DoPostEODSalesToSage clears m_bErrors at its start, so the flag passed here
                // starts fresh for each sequence. The second argument is an empty byte array.
                m_SageDB.SetPostingResult(m_Config.m_bErrors, ByteArray.GetBytes(""));

             }

            // The progress window is closed once the loop has ended.
            m_Info.Dispose();

            // bResult is false only when the loop stopped because GetNextSequenceNumber returned
            // false. A break for branch 0 or for a failed connection leaves it true, so this error
            // is recorded only in the first case.
            if (!bResult)
                m_Results.New_Error((int)DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
            
        }

        /// <summary>
        /// Posts one sequence for one branch. SageSetSequenceNumberFilter fills PostHeader before
        /// any department or fixed-total cursor is walked; the posting methods below use its szDate
        /// and nDeptRecs.
        /// </summary>
        public void DoPostEODSalesToSage(int nSeqNumber, int nBranchID)
        {
            Results.AddToLog("POST EOD SALES - SEQ: " + Convert.ToString(nSeqNumber) + " BRANCH: " + Convert.ToString(nBranchID));
            m_Results.SetBranch(nBranchID);
            m_Config.m_bErrors = false;
            if (m_Info != null)
                m_Info.SetMessageText("Connect to EvdeVan TMS");

            InvoiceStruct PostHeader = new InvoiceStruct();
            m_SageDB.SageSetSequenceNumberFilter(nSeqNumber, nBranchID, m_Config.m_bPostGroups, ref PostHeader);

            // Financial totals are posted only inside this branch, so turning off POSTEODSALES
            // also skips them. An empty sales account selects journal adjustments; any other value
            // posts a single invoice against that account.
            if (m_Config.m_bPostEODSales == true)
            {
                if (m_Config.m_szSage_AccForSales == "") PostEODSalesAsJournalAdjustments(nSeqNumber, PostHeader);
                else PostEODSalesAsInvoice(nSeqNumber, PostHeader);
                if (m_Config.m_bPostFinancials) PostEODFinancials(nSeqNumber, PostHeader);

            }
            Results.AddToLog("COMPLETE");
        }

        /// <summary>
        /// Builds one Sage invoice for the whole sequence against m_szSage_AccForSales, with one
        /// line per department row that has a stock code found in Sage. The invoice is posted only
        /// if at least one line was added. Header fields are copied from the Sage customer record.
        /// A bad department row is recorded and the loop continues.
        /// </summary>
        private void PostEODSalesAsInvoice(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (!Connect_Sage()) return;
            try
            {

                SageDataObject160.InvoicePost oINV;
                SageDataObject160.InvoiceItem oINVItem;
                SageDataObject160.SalesRecord oSales = (SageDataObject160.SalesRecord)this.m_oWS.CreateObject("SalesRecord");
                oINV = (SageDataObject160.InvoicePost)this.m_oWS.CreateObject("InvoicePost");
                SageDataObject160.StockRecord oStock = (SageDataObject160.StockRecord)this.m_oWS.CreateObject("StockRecord");
                SageDataObject160.ControlData oC = (SageDataObject160.ControlData)this.m_oWS.CreateObject("ControlData");
                // ControlData record 1 supplies the T<n>_RATE field that is read for each line's
                // tax rate.
                oC.Read(1);
                SageDataObject160.SetupData oS = (SageDataObject160.SetupData)this.m_oWS.CreateObject("SetupData");
                oS.Read(1);

                oINV.Type = (SageDataObject160.InvoiceType)SageDataObject160.LedgerType.sdoLedgerInvoice;
                // The invoice number is taken before the account lookup, so it also appears in the
                // error records written for this invoice's lines.
                int nInvNum = oINV.GetNextNumber();
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_NUMBER", nInvNum);

                SDOHelper160.SDOHelper.Write(oSales, "ACCOUNT_REF", m_Config.m_szSage_AccForSales);
                // An unknown account ends the method before any department row is read.
                if (!oSales.Find(false))
                {
                    m_Results.New_Error((int)DBG_CODE.SageAccountNotFound, 0, 0, m_Config.m_szSage_AccForSales, 0);
                    return;
                }
                SDOHelper160.SDOHelper.Write(oINV.Header, "ACCOUNT_REF", (string)SDOHelper160.SDOHelper.Read(oSales, "ACCOUNT_REF"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "NAME", (string)SDOHelper160.SDOHelper.Read(oSales, "NAME"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_1", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_1"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_2", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_2"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_3", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_3"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_4", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_4"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_5", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_5"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "CUST_TEL_NUMBER", (string)SDOHelper160.SDOHelper.Read(oSales, "TELEPHONE"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "CONTACT_NAME", (string)SDOHelper160.SDOHelper.Read(oSales, "CONTACT_NAME"));
                Int16 nGlobalTaxCode = (Int16)SDOHelper160.SDOHelper.Read(oSales, "DEF_TAX_CODE");
                // A customer whose OVERRIDE_PRODUCT_TAX is 1 has its DEF_TAX_CODE applied to every
                // line instead of the per-item mapping.
                bool bOverrideTaxCodes = (sbyte)SDOHelper160.SDOHelper.Read(oSales, "OVERRIDE_PRODUCT_TAX") == 1;

                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_TAX_CODE", nGlobalTaxCode);
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_DATE", System.DateTime.Today);
                // Today's date is written first. It is replaced by the sequence date only when
                // USEPOLLINGDATE is set and that date is non-empty.
                if (((m_Config.m_bUsePollingDate == true) && (PostHeader.szDate.Length != 0)))
                    SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_DATE", PostHeader.szDate);
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_1", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_2", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_3", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "TAKEN_BY", "");
                // Links the invoice to its sequence; for example, sequence 42 gives the order
                // number SEQ42.
                SDOHelper160.SDOHelper.Write(oINV.Header, "ORDER_NUMBER", "SEQ" + nSequenceNumber);
                SDOHelper160.SDOHelper.Write(oINV.Header, "PAYMENT_REF", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_NOM_CODE", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_DETAILS", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_TYPE_CODE", (byte)0);
                SDOHelper160.SDOHelper.Write(oINV.Header, "PAYMENT_TYPE", (byte)4);

                InvoiceItemStruct oInvoiceItem = new InvoiceItemStruct();
                bool AddedItems = false;
                if (m_Info != null)
                {
                    // The progress maximum is the department count from PostHeader. Each cursor
                    // row advances the bar by one, including rows that end in an error.
                    m_Info.Progress_SetMax(PostHeader.nDeptRecs);
                    m_Info.Progress_SetPos(0);
                    m_Info.Progress_SetVisible();
                }
                while (m_SageDB.SageGetNextEODDept(ref oInvoiceItem))
                {

                    if (m_Info != null)
                        m_Info.Progess_Step();

                    string szCode = oInvoiceItem.szSageCode;
                    // A row with no stock code is recorded as an error and left off the invoice.
                    if (szCode == "")
                    {
                        m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, 0, nInvNum, oInvoiceItem.szItemText, 0);
                    }
                    else
                    {
                        SDOHelper160.SDOHelper.Write(oStock, "STOCK_CODE", szCode);
                        if (!oStock.Find(false))
                        {
                            m_Results.New_Error((int)DBG_CODE.StockItemNotFound, 0, nInvNum, oInvoiceItem.szItemText, szCode);
                        }
                        else
                        {
                            oINVItem = (SageDataObject160.InvoiceItem)SDOHelper160.SDOHelper.Add(oINV.Items);
                            SDOHelper160.SDOHelper.Write(oINVItem, "STOCK_CODE", (string)SDOHelper160.SDOHelper.Read(oStock, "STOCK_CODE"));
                            SDOHelper160.SDOHelper.Write(oINVItem, "DESCRIPTION", oInvoiceItem.szItemText);
                            SDOHelper160.SDOHelper.Write(oINVItem, "NOMINAL_CODE", (string)SDOHelper160.SDOHelper.Read(oStock, "NOMINAL_CODE"));
                            SDOHelper160.SDOHelper.Write(oINVItem, "DEPT_NUMBER", (System.Int16)SDOHelper160.SDOHelper.Read(oStock, "DEPT_NUMBER"));
                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_OF_SALE", (string)SDOHelper160.SDOHelper.Read(oStock, "UNIT_OF_SALE"));
                            // A non-zero configured department replaces the stock item's own
                            // department on the line.
                            if (m_Config.m_nDeptNumber != 0)
                                SDOHelper160.SDOHelper.Write(oINVItem, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                            // Tax code order: the customer override first, then the configured
                            // mapping when nTax is below 11, otherwise 9. For example, nTax 2 with
                            // SageTaxCodes[2] = 1 reads T1_RATE, while nTax 12 reads T9_RATE.
                            int nTaxCode = 9;
                            if (bOverrideTaxCodes == true) nTaxCode = nGlobalTaxCode;
                            else if (oInvoiceItem.nTax < 11) nTaxCode = m_Config.SageTaxCodes[oInvoiceItem.nTax];
                            string szVatRate = "T" + nTaxCode + "_RATE";
                            double nRate = (double)SDOHelper160.SDOHelper.Read(oC, szVatRate);
                            
                            // Each department row is posted as quantity 1, so the unit price is
                            // the row's gross total. Amounts arrive in hundredths: lValue 1000 and
                            // lTaxAmt 250 give net 10.00, tax 2.50 and a unit price of 12.50.
                            int SageQty = 1;

                            double TaxAmt = (double)oInvoiceItem.lTaxAmt;
                            TaxAmt /= 100;

                            double TotalAmt = (double)oInvoiceItem.lValue;
                            TotalAmt /= 100;

                            double SageUnitPrice = TotalAmt + TaxAmt;

                            SDOHelper160.SDOHelper.Write(oINVItem, "QTY_ORDER", SageQty);
                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_PRICE", SageUnitPrice);
                            SDOHelper160.SDOHelper.Write(oINVItem, "NET_AMOUNT", TotalAmt);
                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_AMOUNT", TaxAmt);
                            // The UNIT_OF_SALE copied from the stock record above is cleared here
                            // before posting.
                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_OF_SALE", "");
                            SDOHelper160.SDOHelper.Write(oINVItem, "FULL_NET_AMOUNT", TotalAmt);
                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_CODE", nTaxCode);
                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_RATE", nRate);
                            AddedItems = true;
                        }
                    }
                }
                // With no usable lines, nothing is posted and no invoice is recorded.
                if (AddedItems)
                {
                    if (oINV.Update())
                    {
                        m_Results.New_Invoice(nInvNum);
                    }
                    else
                    {
                        m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, nInvNum, 0, 0);
                        nInvNum = 0;
                    }

                }
            }
            catch (Exception e)
            {
                // A COM or cast failure anywhere above abandons this sequence's invoice. The
                // progress bar is still hidden below.
                m_Results.New_Exception("POST EOD SALES [AS INV] FAILED WITH ERROR:", e.Message);
            }
            if (m_Info != null)
                m_Info.Progress_SetVisible(false);
        }

        /// <summary>
        /// Posts each non-zero fixed total from the sequence as its own transaction with one split
        /// and no tax. With a sales account configured, every posting uses type 4 against that
        /// account. Otherwise a negative lValue gives type 16 and a positive one gives type 15. The
        /// split amount is always positive: lValue -1999 posts 19.99.
        /// </summary>
        private void PostEODFinancials(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (!Connect_Sage())
                return;

            try
            {
                InvoiceItemStruct oInvoiceItem = new InvoiceItemStruct();

                while (m_SageDB.SageGetNextEODFixedTotal(ref oInvoiceItem))
                {
                    if (oInvoiceItem.lValue != 0)
                    {
                        SageDataObject160.TransactionPost oPost = (SageDataObject160.TransactionPost)this.m_oWS.CreateObject("TransactionPost");
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", System.DateTime.Today);
                        if (((this.m_Config.m_bUsePollingDate == true) && (PostHeader.szDate.Length != 0)))
                            SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", PostHeader.szDate);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "POSTED_DATE", System.DateTime.Today);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DETAILS", oInvoiceItem.szItemText);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "INV_REF", "SEQ" + nSequenceNumber);
                        // The item's code serves both as the header BANK_CODE and as the split's
                        // nominal code.
                        SDOHelper160.SDOHelper.Write(oPost.Header, "BANK_CODE", oInvoiceItem.szSageCode);

                        if (m_Config.m_szSage_AccForSales != "")
                        {
                            SDOHelper160.SDOHelper.Write(oPost.Header, "ACCOUNT_REF", m_Config.m_szSage_AccForSales);
                            SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)4);
                        }
                        else
                        {
                            if (oInvoiceItem.lValue < 0)
                                SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)16);
                            else
                                SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)15);
                        }
                        SageDataObject160.SplitData oSplit = (SageDataObject160.SplitData)SDOHelper160.SDOHelper.Add(oPost.Items);
                        double nNetAmount = Math.Abs((double)oInvoiceItem.lValue);
                        nNetAmount /= 100;
                        // The split's type, date and details are read back from the header, so the
                        // split always matches the header.
                        SDOHelper160.SDOHelper.Write(oSplit, "TYPE", SDOHelper160.SDOHelper.Read(oPost.Header, "TYPE"));
                        SDOHelper160.SDOHelper.Write(oSplit, "NOMINAL_CODE", oInvoiceItem.szSageCode);
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_CODE", (short)9);
                        SDOHelper160.SDOHelper.Write(oSplit, "NET_AMOUNT", nNetAmount);
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_AMOUNT", 0.0);
                        SDOHelper160.SDOHelper.Write(oSplit, "DATE", (DateTime)SDOHelper160.SDOHelper.Read(oPost.Header, "DATE"));
                        SDOHelper160.SDOHelper.Write(oSplit, "DETAILS", (string)SDOHelper160.SDOHelper.Read(oPost.Header, "DETAILS"));
                        // A failed Update is recorded for that total, and the loop moves on to the
                        // next total.
                        if (oPost.Update())
                        {
                            m_Results.New_Payment();
                        }
                        else
                        {
                            m_Results.New_Error((int)DBG_CODE.FailedToPostSalesItem, 0, 0, oInvoiceItem.szItemText, oInvoiceItem.szSageCode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_Results.New_Exception("POST FINANCIALS FAILED WITH ERROR:", e.Message);
            }
        }

        /// <summary>
        /// Posts each department row as its own transaction against the row's nominal code, then
        /// one more transaction for the summed tax. A negative row net gives type 15, and a zero or
        /// positive net gives type 16; the amount is then made positive. Row splits carry
        /// TAX_AMOUNT 0, because the tax is collected in TotalVat instead.
        /// </summary>
        private void PostEODSalesAsJournalAdjustments(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (!Connect_Sage()) return;
            try
            {
                InvoiceItemStruct oInvoiceItem = new InvoiceItemStruct();

                bool AddedItems = false;
                double TotalVat = 0;


                SageDataObject160.ControlData oC = (SageDataObject160.ControlData)this.m_oWS.CreateObject("ControlData");
                oC.Read(1);

                while (m_SageDB.SageGetNextEODDept(ref oInvoiceItem))
                {
                    string szCode = oInvoiceItem.szSageCode;
                    if (szCode == "")
                    {
                        // A row with no nominal code is recorded as an error and is not posted.
                        m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, 0, 0, oInvoiceItem.szItemText, 0);
                    }
                    else
                    {
                        
                        // No customer record is read on this path, so only the configured mapping
                        // applies; an nTax of 11 or above falls back to code 9.
                        int nTaxCode = 9;
                        if (oInvoiceItem.nTax < 11) nTaxCode = m_Config.SageTaxCodes[oInvoiceItem.nTax];
                        string szVatRate = "T" + nTaxCode + "_RATE";
                        double nRate = (double)SDOHelper160.SDOHelper.Read(oC, szVatRate);

                        double TaxAmt = (double)oInvoiceItem.lTaxAmt;
                        TaxAmt /= 100;
                        // Tax is summed in currency units across all rows that have a code,
                        // including rows whose Update later fails.
                        TotalVat += TaxAmt;

                        double TotalAmt = (double)oInvoiceItem.lValue;
                        TotalAmt /= 100;




                        SageDataObject160.TransactionPost oPost = (SageDataObject160.TransactionPost)this.m_oWS.CreateObject("TransactionPost");
                        // For example, lValue -500 gives TotalAmt -5.00, which selects type 15 and
                        // posts 5.00.
                        if (TotalAmt < 0)
                            SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)15);
                        else
                            SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)16);
                        TotalAmt = Math.Abs(TotalAmt);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", System.DateTime.Today);
                        if (((this.m_Config.m_bUsePollingDate == true) && (PostHeader.szDate.Length != 0)))
                            SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", PostHeader.szDate);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "POSTED_DATE", System.DateTime.Today);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DETAILS", this.m_Config.m_szDetails_Sales);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "INV_REF", "SEQ" + nSequenceNumber);

                        SageDataObject160.SplitData oSplit = (SageDataObject160.SplitData)SDOHelper160.SDOHelper.Add(oPost.Items);
                        SDOHelper160.SDOHelper.Write(oSplit, "TYPE", SDOHelper160.SDOHelper.Read(oPost.Header, "TYPE"));
                        SDOHelper160.SDOHelper.Write(oSplit, "NOMINAL_CODE", szCode);
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_CODE", (short)nTaxCode);
                        SDOHelper160.SDOHelper.Write(oSplit, "NET_AMOUNT", TotalAmt);
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_AMOUNT", 0.0);
                        SDOHelper160.SDOHelper.Write(oSplit, "DATE", (DateTime)SDOHelper160.SDOHelper.Read(oPost.Header, "DATE"));
                        // The configured department is written even when it is 0, unlike the
                        // invoice paths, which change the department only when it is non-zero.
                        SDOHelper160.SDOHelper.Write(oSplit, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                        SDOHelper160.SDOHelper.Write(oSplit, "DETAILS", oInvoiceItem.szItemText);

                        if (!oPost.Update())
                        {
                            m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                        }
                        // Set whether or not Update succeeded, so the tax posting and
                        // New_Invoice(0) follow whenever any row had a code.
                        AddedItems = true;
                        oPost = null;
                        oSplit = null;
                    }
                }
                if (AddedItems)
                {
                    // For example, rows with lTaxAmt 150 and -50 give TotalVat 1.00, which is
                    // posted as type 16 for 1.00 to nominal 2200 with tax code 1. A tax total of
                    // exactly zero posts nothing.
                    if (TotalVat != 0)
                    {
                        SageDataObject160.TransactionPost oPost = (SageDataObject160.TransactionPost)this.m_oWS.CreateObject("TransactionPost");
                        if (TotalVat < 0)
                            SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)15);
                        else
                            SDOHelper160.SDOHelper.Write(oPost.Header, "TYPE", (byte)16);
                        TotalVat = Math.Abs(TotalVat);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", System.DateTime.Today);
                        if (((this.m_Config.m_bUsePollingDate == true) && (PostHeader.szDate.Length != 0)))
                            SDOHelper160.SDOHelper.Write(oPost.Header, "DATE", PostHeader.szDate);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "POSTED_DATE", System.DateTime.Today);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "DETAILS", this.m_Config.m_szDetails_Sales);
                        SDOHelper160.SDOHelper.Write(oPost.Header, "INV_REF", "SEQ" + nSequenceNumber);

                        SageDataObject160.SplitData oSplit = (SageDataObject160.SplitData)SDOHelper160.SDOHelper.Add(oPost.Items);
                        SDOHelper160.SDOHelper.Write(oSplit, "TYPE", SDOHelper160.SDOHelper.Read(oPost.Header, "TYPE"));
                        SDOHelper160.SDOHelper.Write(oSplit, "NOMINAL_CODE", "2200");
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_CODE", (short)1);
                        SDOHelper160.SDOHelper.Write(oSplit, "NET_AMOUNT", TotalVat);
                        SDOHelper160.SDOHelper.Write(oSplit, "TAX_AMOUNT", 0.0);
                        SDOHelper160.SDOHelper.Write(oSplit, "DATE", (DateTime)SDOHelper160.SDOHelper.Read(oPost.Header, "DATE"));
                        SDOHelper160.SDOHelper.Write(oSplit, "DETAILS", "Tax");

                        if (!oPost.Update())
                        {
                            m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                        }

                    }
                    // Recorded once for the whole sequence, with number 0, because journal
                    // postings produce no Sage invoice number.
                    m_Results.New_Invoice(0);
                }
            }
            catch (Exception e)
            {
                m_Results.New_Exception("POST EOD SALES [AS JA] FAILED WITH ERROR:", e.Message);
            }
        }

        /// <summary>
        /// Posts every pending customer-account invoice for one branch as its own Sage invoice.
        /// Each source invoice is flagged once with the outcome: the new Sage number,
        /// Defines.NoSageRefInvoice or Defines.FailedInvoice. FlagInvoiceAsPosted receives only
        /// that value and never an invoice id, and it is called for the current invoice before the
        /// cursor advances.
        /// </summary>
        public void Post_CustAccSales(int nBranchID)
        {
            if (!m_Config.m_bInitRun)
            {
                InitSettings();
                if (!m_Config.m_bInitRun)
                    return;
            }

            m_Config.m_bErrors = false;
            if (m_Info != null)
                m_Info.SetMessageText("Connect to EvdeVan TMS");

            // -1 signals a database failure and 0 means an empty queue; both return without
            // touching Sage.
            int nInvoices = m_SageDB.NumberOfPendingInvoices(nBranchID);
            if (nInvoices == -1)
            {
                m_Results.New_Error((int)DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
                return;
            }
            else if (nInvoices == 0)
            {
                if (m_Info != null)
                    m_Info.SetMessageText("No Invoices to Process");
                Results.AddToLog("NO CUSTOMER ACCOUNT INVS TO PROCESS");
                // Keeps the "No Invoices" state on screen for two seconds before returning. The
                // pause also happens when there is no progress window.
                System.Threading.Thread.Sleep(2000);
                return;
            }



            if (m_Info != null)
            {
                m_Info.Progress_SetMax(nInvoices);
                m_Info.Progress_SetPos(0);
                m_Info.Progress_SetVisible();
                m_Info.SetMessageText("Processing Invoices");
            }

            InvoiceStruct Invoice = new InvoiceStruct();
            while (m_SageDB.SageGetNextInvoice(ref Invoice))
            {
                // An invoice with no Sage account reference is flagged with a marker value and
                // recorded against its customer number instead of being posted.
                if (Invoice.szSageRef == "")
                {
                    m_SageDB.FlagInvoiceAsPosted(Defines.NoSageRefInvoice);
                    m_Results.New_Error((int)DBG_CODE.CustomerSageCodeMissing, Invoice.lCustHeaderID, 0, Invoice.nCustomerNumber, 0);
                }
                else
                {
                    int nInvoiceNumber = NewCustomerInvoice(Invoice);
                    // A return of 0 from NewCustomerInvoice covers every failure: no connection,
                    // an unknown account, a failed Update or an exception.
                    if (nInvoiceNumber != 0)
                    {
                        m_SageDB.FlagInvoiceAsPosted(nInvoiceNumber);
                    }
                    else
                    {
                        m_SageDB.FlagInvoiceAsPosted(Defines.FailedInvoice);
                    }
                }
                if (m_Info != null)
                    m_Info.Progess_Step();
            }
        }

        /// <summary>
        /// Creates one Sage invoice for Invoice against its own account reference and returns the
        /// new invoice number, or 0 on any failure. Only items from the PLU file become lines;
        /// other files and rows reported as Ret_ITEMERROR are skipped. Unlike the end-of-day
        /// invoice, Update is called even when no line was added.
        /// </summary>
        private int NewCustomerInvoice(InvoiceStruct Invoice)
        {
            if (!Connect_Sage()) return 0;

            int nInvoiceNumber = 0;

            try
            {
                SageDataObject160.InvoicePost oINV;
                SageDataObject160.InvoiceItem oINVItem;

                SageDataObject160.SalesRecord oSales = (SageDataObject160.SalesRecord)this.m_oWS.CreateObject("SalesRecord");
                oINV = (SageDataObject160.InvoicePost)this.m_oWS.CreateObject("InvoicePost");
                SageDataObject160.StockRecord oStock = (SageDataObject160.StockRecord)this.m_oWS.CreateObject("StockRecord");
                SageDataObject160.ControlData oC = (SageDataObject160.ControlData)this.m_oWS.CreateObject("ControlData");
                oC.Read(1);
                SageDataObject160.SetupData oS = (SageDataObject160.SetupData)this.m_oWS.CreateObject("SetupData");
                oS.Read(1);

                oINV.Type = (SageDataObject160.InvoiceType)SageDataObject160.LedgerType.sdoLedgerInvoice;
                 // The number is taken before the account check. Each failure path below either
                 // returns 0 directly or resets this variable, so the caller never receives a
                 // number for an invoice that was not posted.
                 nInvoiceNumber = oINV.GetNextNumber();
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_NUMBER", nInvoiceNumber);

                SDOHelper160.SDOHelper.Write(oSales, "ACCOUNT_REF", Invoice.szSageRef);
                if (!oSales.Find(false))
                {
                    m_Results.New_Error((int)DBG_CODE.SageAccountNotFound, Invoice.lCustHeaderID, 0, Invoice.szSageRef, 0);
                    return 0;
                }
                SDOHelper160.SDOHelper.Write(oINV.Header, "ACCOUNT_REF", (string)SDOHelper160.SDOHelper.Read(oSales, "ACCOUNT_REF"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "NAME", (string)SDOHelper160.SDOHelper.Read(oSales, "NAME"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_1", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_1"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_2", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_2"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_3", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_3"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_4", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_4"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "ADDRESS_5", (string)SDOHelper160.SDOHelper.Read(oSales, "ADDRESS_5"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "CUST_TEL_NUMBER", (string)SDOHelper160.SDOHelper.Read(oSales, "TELEPHONE"));
                SDOHelper160.SDOHelper.Write(oINV.Header, "CONTACT_NAME", (string)SDOHelper160.SDOHelper.Read(oSales, "CONTACT_NAME"));
                Int16 nGlobalTaxCode = (Int16)SDOHelper160.SDOHelper.Read(oSales, "DEF_TAX_CODE");
                bool bOverrideTaxCodes = (sbyte)SDOHelper160.SDOHelper.Read(oSales, "OVERRIDE_PRODUCT_TAX") == 1;
                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_TAX_CODE", nGlobalTaxCode);
                // The invoice date comes straight from the source invoice; there is no
                // polling-date choice on this path.
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_DATE", Invoice.szDate);
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_1", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_2", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "NOTES_3", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "TAKEN_BY", Invoice.szClerkName);
                // ORDER_NUMBER carries the source sale id, and TAKEN_BY carries the clerk name set
                // just above.
                SDOHelper160.SDOHelper.Write(oINV.Header, "ORDER_NUMBER", Invoice.lSaleID);
                SDOHelper160.SDOHelper.Write(oINV.Header, "PAYMENT_REF", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_NOM_CODE", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "GLOBAL_DETAILS", "");
                SDOHelper160.SDOHelper.Write(oINV.Header, "INVOICE_TYPE_CODE", (byte)0);
                SDOHelper160.SDOHelper.Write(oINV.Header, "PAYMENT_TYPE", (byte)4);

                InvoiceItemStruct oInvoiceItem = new InvoiceItemStruct();
                // nAccVal sums each posted line's gross total in hundredths, for the check against
                // lAccAdj after posting.
                int nResult, nAccVal = 0;
                while ((nResult = m_SageDB.SageGetNextInvoiceItem(ref oInvoiceItem)) != Defines.Ret_EOF)		// next item
                {
                    if (nResult != Defines.Ret_ITEMERROR)
                    {
                        switch (oInvoiceItem.nFile)
                        {
                            // Only PLU-file items are posted; any other nFile value matches no
                            // case and is ignored.
                            case (int)icrCloudStar.DBG_FILE.DBG_FILE_PLU:
                                {
                                    string szCode = oInvoiceItem.szSageCode;
                                    if (szCode == "")
                                    {
                                        // The error record carries the item's record number,
                                        // because this source row has no code to show.
                                        m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, Invoice.lCustHeaderID, nInvoiceNumber, oInvoiceItem.nRecord, 0);
                                    }
                                    else
                                    {
                                        SDOHelper160.SDOHelper.Write(oStock, "STOCK_CODE", szCode);
                                        if (!oStock.Find(false))
                                        {
                                            m_Results.New_Error((int)DBG_CODE.StockItemNotFound, Invoice.lCustHeaderID, nInvoiceNumber, szCode, 0);
                                        }
                                        else
                                        {
                                            oINVItem = (SageDataObject160.InvoiceItem)SDOHelper160.SDOHelper.Add(oINV.Items);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "STOCK_CODE", (string)SDOHelper160.SDOHelper.Read(oStock, "STOCK_CODE"));
                                            SDOHelper160.SDOHelper.Write(oINVItem, "DESCRIPTION", oInvoiceItem.szItemText);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "NOMINAL_CODE", (string)SDOHelper160.SDOHelper.Read(oStock, "NOMINAL_CODE"));
                                            SDOHelper160.SDOHelper.Write(oINVItem, "DEPT_NUMBER", (System.Int16)SDOHelper160.SDOHelper.Read(oStock, "DEPT_NUMBER"));
                                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_OF_SALE", (string)SDOHelper160.SDOHelper.Read(oStock, "UNIT_OF_SALE"));
                                            if (m_Config.m_nDeptNumber != 0)
                                                SDOHelper160.SDOHelper.Write(oINVItem, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                                            int nTaxCode = 9;
                                            if (bOverrideTaxCodes == true) nTaxCode = nGlobalTaxCode;
                                            else if (oInvoiceItem.nTax < 11) nTaxCode = m_Config.SageTaxCodes[oInvoiceItem.nTax];
                                            string szVatRate = "T" + nTaxCode + "_RATE";
                                            double nRate = (double)SDOHelper160.SDOHelper.Read(oC, szVatRate);

                                            // The quantity comes from the item. The amounts below
                                            // are line totals in hundredths, converted to currency
                                            // units.
                                            int SageQty = oInvoiceItem.lQty;

                                            double TaxAmt = (double)oInvoiceItem.lTaxAmt;
                                            TaxAmt /= 100;

                                            double TotalAmt = (double)oInvoiceItem.lValue;
                                            TotalAmt /= 100;

                                            double TotalIncTax = TotalAmt + TaxAmt;

                                            SDOHelper160.SDOHelper.Write(oINVItem, "QTY_ORDER", SageQty);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_PRICE", TotalIncTax);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "NET_AMOUNT", TotalAmt);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_AMOUNT", TaxAmt);

                                            SDOHelper160.SDOHelper.Write(oINVItem, "UNIT_OF_SALE", "");
                                            SDOHelper160.SDOHelper.Write(oINVItem, "FULL_NET_AMOUNT", TotalAmt);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_CODE", nTaxCode);
                                            SDOHelper160.SDOHelper.Write(oINVItem, "TAX_RATE", nRate);
                                            // For example, lines of net 1000 with tax 200 and net
                                            // 500 with tax 100 add 1200 and 600, giving nAccVal
                                            // 1800. Rounding stops floating-point error in
                                            // TotalIncTax * 100 from losing a hundredth when it is
                                            // truncated to int.
                                            nAccVal += (int)Math.Round(TotalIncTax * 100);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }



                if (oINV.Update())
                {
                    // The total is compared with the negated lAccAdj, so lAccAdj -1800 agrees with
                    // nAccVal 1800. A mismatch is only a warning: the invoice stays posted and its
                    // number is still returned.
                    if (nAccVal != -Invoice.lAccAdj)
                        m_Results.New_Warning((int)DBG_CODE.SageInvoiceTotalMismatch, Invoice.lCustHeaderID, nInvoiceNumber, nAccVal / 100.0, -Invoice.lAccAdj / 100.0);
                    m_Results.New_CustomerInvoice(nInvoiceNumber);
                }
                else
                {
                    m_Results.New_Error((int)DBG_CODE.FailedToPostCustomerInvoice, Invoice.lCustHeaderID, nInvoiceNumber, 0, 0);
                    nInvoiceNumber = 0;
                }
            }
            catch (Exception e)
            {
                m_Results.New_Exception("NEW CUSTOMER INV FAILED WITH ERROR:", e.Message);
                // An exception after the number was taken still makes the caller flag the invoice
                // as failed.
                nInvoiceNumber = 0;
            }
            return nInvoiceNumber;
        }
        #endregion

        #region Sage interaction

        /// <summary>
        /// Reports whether Sage can be opened with the loaded settings by connecting and then
        /// disconnecting at once. It does not call InitSettings, so it returns false, with a
        /// message, when settings were never loaded. If a connection was already open, Connect_Sage
        /// returns true at once and Disconnect_Sage closes it, so later postings reconnect.
        /// </summary>
        public bool TestConnection()
        {
            if (!m_Config.m_bInitRun)
            {
                if (m_Config.m_bDisplayMessages)
                    MessageBox.Show("Failed to connect to TMS");
                return false;
            }

            bool connOk = Connect_Sage();
            Disconnect_Sage();

            // Asks Windows to bring this form to the foreground before any message box is shown.
            SetForegroundWindow(this.Handle);
          
            // Connect_Sage shows its own message on failure, so only success is announced here.
            if (connOk && m_Config.m_bDisplayMessages)
                MessageBox.Show("Succesfully connected");
         
            return connOk;
        }
        #endregion

        private void TestButton_Click(object sender, EventArgs e)
        {
            TestConnection();

        }



        /// <summary>
        /// Centres the form on the configured start point. A negative coordinate keeps the
        /// designer's CenterScreen placement on that axis. For example, StartXPos 500 with a form
        /// width of 224 gives Left 388.
        /// </summary>
        private void fmMain_Shown(object sender, EventArgs e)
        {
            if (m_Config.m_nStartXPos >= 0)
                this.Left = m_Config.m_nStartXPos - (this.Width / 2);
            if (m_Config.m_nStartYPos >= 0)
                this.Top = m_Config.m_nStartYPos - (this.Height / 2);
        }

        private void PostAccountSalesButton_Click(object sender, EventArgs e)
        {
            // This button always posts for branch 2.
            Post_CustAccSales(2);
                HandleResults();
            }



        #region DisplayResults
        /// <summary>
        /// Nothing is displayed when messages are disabled; the results stay held by m_Results.
        /// </summary>
        public void HandleResults()
        {
            if (m_Config.m_bDisplayMessages)
                m_Results.DisplayResults();
        }

        #endregion

        #region Sage

        /// <summary>
        /// Opens the Sage workspace once and caches success in m_bSageConnected. Each call that
        /// reaches the try block creates a new engine and adds a workspace before selecting the
        /// company. An empty path from SelectCompany, or any exception, returns false and leaves
        /// the flag clear, so the next call tries again from scratch.
        /// </summary>
        private bool Connect_Sage()
        {
            if (m_bSageConnected == true) return true;
            if (m_Info != null)
                m_Info.SetMessageText("Connect to Sage");
            try
            {
                this.m_oSDO = new SageDataObject160.SDOEngineClass();
                this.m_oWS = (SageDataObject160.WorkSpace)this.m_oSDO.Workspaces.Add("TMS");                
                string szPath = this.m_oSDO.SelectCompany(m_Config.m_szCompany);
                // An empty path from SelectCompany is treated as failure, and the engine's
                // LastError text is recorded.
                if (szPath == "")
                {
                    m_Results.New_Exception("Connect to Sage failed with error:", this.m_oSDO.LastError.Text);
                    if (m_Config.m_bDisplayMessages)
                        MessageBox.Show(this.m_oSDO.LastError.Text, "");
                    return false;
                }
                this.m_oWS.Connect(szPath, m_Config.m_szSage_User, m_Config.m_szSage_Password, m_Config.m_szSage_Workspace);              
            }
            catch (Exception e)
            {
                m_Results.New_Exception("Connect to Sage failed with error:", e.Message);

                if (m_Config.m_bDisplayMessages)
                    MessageBox.Show("Connect to Sage failed with the Following Error: \n\n" + e.Message, "Error!");
                // The flag is still false here, because a true flag would have returned at the top
                // of the method.
                return m_bSageConnected;
            }
            if (m_Info != null)
                m_Info.SetMessageText("Connected");
            m_bSageConnected = true;
            return m_bSageConnected;
        }

        /// <summary>
        /// Errors from Disconnect are ignored, and the flag is cleared either way, so the next
        /// Connect_Sage builds a new connection.
        /// </summary>
        private void Disconnect_Sage()
        {
            if (m_bSageConnected == false) return;

            try
            {
                this.m_oWS.Disconnect();
            }
            catch (Exception) { }
            m_bSageConnected = false;
        }
        #endregion
        
    }
}
