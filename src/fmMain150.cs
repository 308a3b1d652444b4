/*
 * Moves sales data from a local store, reached through m_SageDB, into a Sage company through Sage
 * Data Objects, behind a small Windows Forms window. The constructor opens the store and, when
 * launched from the command line, loads settings into the shared Config; both posting entry points
 * also load them on first use through InitSettings. PostSalesToSage walks pending sequence and
 * branch pairs, and for each one DoPostEODSalesToSage posts department rows, either as one product
 * invoice or as separate journal transactions, then optional fixed totals. Post_CustAccSales turns
 * each pending customer-account sale into its own invoice and flags it in the store with the
 * outcome. One Sage workspace is opened lazily by Connect_Sage, reused across postings and
 * released by Cleanup when the form closes, while errors, warnings and counts collect in
 * m_Results.
 */
namespace SageLink
{
    using System.ComponentModel;
    using System;
    using System.Drawing;
    using System.Text;
    using System.Data;
    using System.Windows.Forms;
    using System.Threading;
    using System.Runtime.InteropServices;
    using SDOHelper150;
    using SageDataObject150;

    /// <summary>
    /// The layout built here creates all three buttons hidden, so their click handlers fire only if
    /// something makes the buttons visible. The public members PostSalesToSage, Post_CustAccSales,
    /// TestConnection and HandleResults start the same work directly. All posting runs on the
    /// calling thread, and the progress window is kept painting through Application.DoEvents.
    /// </summary>
    public class fmMain150 : Form
    {
        /// <summary>
        /// Designer container; Dispose releases it only when it is non-null.
        /// </summary>
        private IContainer components;
        private Label label2;
        /// <summary>
        /// ASCII encoder that turns setting keys, their current values and the posting result text
        /// into byte arrays, the form the m_SageDB calls take. ASCIIEncoding replaces any character
        /// outside 7-bit ASCII with '?', so such text does not round-trip through these calls.
        /// </summary>
        private System.Text.ASCIIEncoding ByteArray;
        private Button PostButton;
        private Button TestButton;
        private Button PostAccountSalesButton;
        private Label label1;
        /// <summary>
        /// Settings and run flags. The same instance is handed to m_Results in the constructor.
        /// InitSettings overwrites its fields from the store, m_bInitRun records that this
        /// happened, and m_bErrors is cleared at the start of each posting run.
        /// </summary>
        public Config m_Config;
        /// <summary>
        /// Local data store: Init is called in the constructor and Close in Cleanup. It supplies
        /// settings, pending sequences, department rows, fixed totals, invoices and invoice items
        /// through repeated GetNext-style calls, and records posting outcomes.
        /// </summary>
        private SageDB m_SageDB;
        /// <summary>
        /// Progress window. Only PostSalesToSage creates it, so it stays null on other paths, and
        /// every use checks for null first.
        /// </summary>
        private fmInfo m_Info;
        /// <summary>
        /// Collects errors, warnings, exceptions and posted counts during a run; HandleResults
        /// shows them only when messages are enabled.
        /// </summary>
        private Results m_Results;
        private SDOEngine m_oSDO;
        private WorkSpace m_oWS;
        /// <summary>
        /// Set only after a connect succeeds and cleared by Disconnect_Sage. While it is true,
        /// Connect_Sage returns at once and the existing m_oWS is reused.
        /// </summary>
        private bool m_bSageConnected;

        /// <summary>
        /// Config and store are built before the designer layout, and the launch mode is stored
        /// before Results is built with that config. Init on the store runs for every launch, but
        /// settings load here only for a command-line launch; otherwise they load on the first
        /// post. Any exception inside the try is recorded as an error and, when messages are
        /// enabled, shown in a box instead of leaving the constructor.
        /// </summary>
        public fmMain150(bool bFromCmdLine)
        {
            this.ByteArray = new System.Text.ASCIIEncoding();
            this.m_Config = new Config();
            this.m_SageDB = new SageDB();
            this.InitializeComponent();
            // Set before the try so that the check below sees the launch mode.
            this.m_Config.m_bCalledByCommand = bFromCmdLine;
            this.m_Results = new Results(this.m_Config);
            try
            {
                this.m_SageDB.Init();
                // Short-circuit evaluation: for a launch that is not from the command line,
                // InitSettings is not called here at all.
                if (this.m_Config.m_bCalledByCommand && !this.InitSettings())
                {
                    this.m_Results.New_Error((int) DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                    if (this.m_Config.m_bDisplayMessages)
                    {
                        MessageBox.Show("Init error", "");
                    }
                }
            }
            catch (Exception exception)
            {
                this.m_Results.New_Error((int) DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                if (this.m_Config.m_bDisplayMessages)
                {
                    MessageBox.Show(exception.Message, "");
                }
            }
        }

        /// <summary>
        /// Releases designer components, then lets the base Form release its window handle. The
        /// store and the Sage connection are released earlier, through FormClosed and Cleanup, not
        /// here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a fixed 208 by 180 client area centred on screen, a large banner label
        /// and a version label, with the three buttons created hidden. It also wires Shown to
        /// fmMain_Shown, which may move the window to the configured start point, and FormClosed to
        /// Cleanup.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(fmMain150));
            this.PostButton = new Button();
            this.TestButton = new Button();
            this.PostAccountSalesButton = new Button();
            this.label1 = new Label();
            this.label2 = new Label();
            this.SuspendLayout();
            this.PostButton.Location = new Point(2, 2);
            this.PostButton.Name = "PostButton";
            this.PostButton.Size = new Size(75, 23);
            this.PostButton.TabIndex = 0;
            this.PostButton.Text = "Post";
            this.PostButton.UseVisualStyleBackColor = true;
            this.PostButton.Visible = false;
            this.PostButton.Click += new EventHandler(this.PostButton_Click);
            this.TestButton.Location = new Point(83, 2);
            this.TestButton.Name = "TestButton";
            this.TestButton.Size = new Size(75, 23);
            this.TestButton.TabIndex = 1;
            this.TestButton.Text = "Test";
            this.TestButton.UseVisualStyleBackColor = true;
            this.TestButton.Visible = false;
            this.TestButton.Click += new EventHandler(this.TestButton_Click);
            this.PostAccountSalesButton.Location = new Point(2, 126);
            this.PostAccountSalesButton.Name = "PostAccountSalesButton";
            this.PostAccountSalesButton.Size = new Size(92, 45);
            this.PostAccountSalesButton.TabIndex = 2;
            this.PostAccountSalesButton.Text = "Post Account Sales";
            this.PostAccountSalesButton.UseVisualStyleBackColor = true;
            this.PostAccountSalesButton.Visible = false;
            this.PostAccountSalesButton.Click += new EventHandler(this.PostAccountSalesButton_Click);
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Microsoft Sans Serif", 56f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
            this.label1.Location = new Point(50, 38);
            this.label1.Name = "label1";
            this.label1.Size = new Size(121, 85);
            this.label1.TabIndex = 3;
            this.label1.Text = "\\o/";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(172, 158);
            this.label2.Name = "label2";
            this.label2.Size = new Size(34, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "v15.0";
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(208, 180);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.PostAccountSalesButton);
            this.Controls.Add(this.TestButton);
            this.Controls.Add(this.PostButton);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            this.Name = "fmMain150";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Sage Link";
            this.Shown += new EventHandler(this.fmMain_Shown);
            this.FormClosed += new FormClosedEventHandler(this.fmMain_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Closes the database that the constructor opened and the Sage connection.
        /// </summary>
        public void Cleanup()
        {
            // The store closes first; Disconnect_Sage does nothing when no connection was ever
            // made.
            this.m_SageDB.Close();
            this.Disconnect_Sage();
        }

        private void fmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Releases the store and the Sage connection whenever the form closes, whatever the
            // reason for the close.
            this.Cleanup();
        }

        /// <summary>
        /// Lazy connect that returns true at once when already connected. Otherwise it builds a new
        /// engine and workspace, resolves the company path from m_szCompany through SelectCompany
        /// and connects with the stored user, password and workspace name. On failure it records
        /// the exception, optionally shows it, and returns false with the flag unchanged, so the
        /// next caller starts again from scratch. Every posting method calls this first, so a run
        /// connects once and then reuses the workspace.
        /// </summary>
        private bool Connect_Sage()
        {
            if (!this.m_bSageConnected)
            {
                if (this.m_Info != null)
                {
                    this.m_Info.SetMessageText("Connect to Sage");
                }
                try
                {
                    // A new engine and workspace are created on each attempt, replacing any left
                    // over from an earlier failed one.
                    this.m_oSDO = new SDOEngine();
                    this.m_oWS = (WorkSpace)this.m_oSDO.Workspaces.Add("TMS");
                    string companyPath = this.m_oSDO.SelectCompany(this.m_Config.m_szCompany);
                    this.m_oWS.Connect(companyPath, this.m_Config.m_szSage_User, this.m_Config.m_szSage_Password, this.m_Config.m_szSage_Workspace);
                }
                catch (Exception exception)
                {
                    this.m_Results.New_Exception("Connect to Sage failed with error:", exception.Message);
                    if (this.m_Config.m_bDisplayMessages)
                    {
                        MessageBox.Show("Connect to Sage failed with the Following Error: \n\n" + exception.Message, "Error!");
                    }
                    // m_bSageConnected is still false on this path, so the method returns false.
                    return this.m_bSageConnected;
                }
                if (this.m_Info != null)
                {
                    this.m_Info.SetMessageText("Connected");
                }
                // Reached only when Connect returned without throwing.
                this.m_bSageConnected = true;
            }
            return this.m_bSageConnected;
        }

        /// <summary>
        /// Any exception from Disconnect is swallowed, so the flag is cleared whenever a connection
        /// was marked open, and the next Connect_Sage builds a fresh engine.
        /// </summary>
        private void Disconnect_Sage()
        {
            if (this.m_bSageConnected)
            {
                try
                {
                    this.m_oWS.Disconnect();
                }
                catch (Exception)
                {
                }
                this.m_bSageConnected = false;
            }
        }

        [DllImport("kernel32.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern uint GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath, uint cchBuffer);
        /// <summary>
        /// Final step after a post: results are shown only when messages are enabled; otherwise
        /// they stay in m_Results.
        /// </summary>
        public void HandleResults()
        {
            if (this.m_Config.m_bDisplayMessages)
            {
                this.m_Results.DisplayResults();
            }
        }

        /// <summary>
        /// Reads each setting from the store by its ASCII key, passing the field's current Config
        /// value along with the key, and the value returned replaces the field. The string reads
        /// take a third flag that is true only for the Sage and SMTP user and password keys. At the
        /// end it sets m_bInitRun, which the posting methods check so that settings load only once
        /// per form.
        /// </summary>
        private bool InitSettings()
        {
            this.m_Config.m_szSage_AccForSales = this.m_SageDB.GetString(this.ByteArray.GetBytes("ACCFORSALES"), this.ByteArray.GetBytes(this.m_Config.m_szSage_AccForSales), false);
            this.m_Config.m_szCompany = this.m_SageDB.GetString(this.ByteArray.GetBytes("SAGECOPATH"), this.ByteArray.GetBytes(this.m_Config.m_szCompany), false);
            this.m_Config.m_szSage_User = this.m_SageDB.GetString(this.ByteArray.GetBytes("SAGEUSER"), this.ByteArray.GetBytes(this.m_Config.m_szSage_User), true);
            this.m_Config.m_szSage_Password = this.m_SageDB.GetString(this.ByteArray.GetBytes("SAGEPASSWORD"), this.ByteArray.GetBytes(this.m_Config.m_szSage_Password), true);
            this.m_Config.m_szDetails_Sales = this.m_SageDB.GetString(this.ByteArray.GetBytes("DETAILSSALES"), this.ByteArray.GetBytes(this.m_Config.m_szDetails_Sales), false);
            this.m_Config.m_szDetails_Payment = this.m_SageDB.GetString(this.ByteArray.GetBytes("DETAILSPAYMENT"), this.ByteArray.GetBytes(this.m_Config.m_szDetails_Payment), false);
            this.m_Config.m_szDBPath = this.m_SageDB.GetString(this.ByteArray.GetBytes("DATAPATH"), this.ByteArray.GetBytes(this.m_Config.m_szDBPath), false);
            this.m_Config.m_szDisplayName = this.m_SageDB.GetString(this.ByteArray.GetBytes("DISPLAYNAME"), this.ByteArray.GetBytes(this.m_Config.m_szDisplayName), false);
            this.m_Config.m_szFromEmail = this.m_SageDB.GetString(this.ByteArray.GetBytes("FROMEMAIL"), this.ByteArray.GetBytes(this.m_Config.m_szFromEmail), false);
            this.m_Config.m_szToEmail = this.m_SageDB.GetString(this.ByteArray.GetBytes("TOEMAIL"), this.ByteArray.GetBytes(this.m_Config.m_szToEmail), false);
            this.m_Config.m_szSMTPServer = this.m_SageDB.GetString(this.ByteArray.GetBytes("SMTPSERVER"), this.ByteArray.GetBytes(this.m_Config.m_szSMTPServer), false);
            this.m_Config.m_szSMTPUser = this.m_SageDB.GetString(this.ByteArray.GetBytes("SMTPUSER"), this.ByteArray.GetBytes(this.m_Config.m_szSMTPUser), true);
            this.m_Config.m_szSMTPPassword = this.m_SageDB.GetString(this.ByteArray.GetBytes("SMTPPASSWORD"), this.ByteArray.GetBytes(this.m_Config.m_szSMTPPassword), true);
            this.m_Config.m_szDBPath = this.m_SageDB.GetString(this.ByteArray.GetBytes("DATAPATH"), this.ByteArray.GetBytes(this.m_Config.m_szDBPath), false);
            // These flags choose the posting paths below: POSTEODSALES gates all end-of-day
            // posting, POSTFINANCIALS the fixed totals, USEPOLLINGDATE the date on each post, and
            // POSTGROUPS is passed to the sequence filter.
            this.m_Config.m_bPostGroups = this.m_SageDB.GetBool(this.ByteArray.GetBytes("POSTGROUPS"), this.m_Config.m_bPostGroups);
            this.m_Config.m_bPostFinancials = this.m_SageDB.GetBool(this.ByteArray.GetBytes("POSTFINANCIALS"), this.m_Config.m_bPostFinancials);
            this.m_Config.m_bUsePollingDate = this.m_SageDB.GetBool(this.ByteArray.GetBytes("USEPOLLINGDATE"), this.m_Config.m_bUsePollingDate);
            this.m_Config.m_bPostEODSales = this.m_SageDB.GetBool(this.ByteArray.GetBytes("POSTEODSALES"), this.m_Config.m_bPostEODSales);
            this.m_Config.m_bPostCustAccs = this.m_SageDB.GetBool(this.ByteArray.GetBytes("POSTCUSTACCS"), this.m_Config.m_bPostCustAccs);
            this.m_Config.m_bEmailResult = this.m_SageDB.GetBool(this.ByteArray.GetBytes("EMAILRESULTS"), this.m_Config.m_bEmailResult);
            this.m_Config.m_bEmailOnlyErrors = this.m_SageDB.GetBool(this.ByteArray.GetBytes("EMAILONLYERRORS"), this.m_Config.m_bEmailOnlyErrors);
            // Cast to short with C#'s default unchecked conversion, so a stored value of 40000
            // would become -25536.
            this.m_Config.m_nDeptNumber = (short) this.m_SageDB.GetInt(this.ByteArray.GetBytes("DEPTNUMBER"), this.m_Config.m_nDeptNumber);
            this.m_Config.m_nSMTPPort = this.m_SageDB.GetInt(this.ByteArray.GetBytes("SMTPPORT"), this.m_Config.m_nSMTPPort);
            // The bound is inclusive, so TAXRATE0 to TAXRATE10 fill SageTaxCodes[0] to [10],
            // eleven entries, matching the nTax < 11 checks in the posting methods.
            for (int i = 0; i <= 10; i++)
            {
                this.m_Config.SageTaxCodes[i] = (short) this.m_SageDB.GetInt(this.ByteArray.GetBytes("TAXRATE" + i), this.m_Config.SageTaxCodes[i]);
            }
            // Set on every path that reaches the end of this method.
            this.m_Config.m_bInitRun = true;
            return true;
        }

        /// <summary>
        /// Posts customer-account sales for branch ID 2, then shows the collected results.
        /// </summary>
        private void PostAccountSalesButton_Click(object sender, EventArgs e)
        {
            this.Post_CustAccSales(2);
            this.HandleResults();
        }

        /// <summary>
        /// Win32 call that TestConnection uses to bring this window to the front.
        /// </summary>
        [DllImport("user32", ExactSpelling=false, CharSet=CharSet.Auto)]
        public static extern int SetForegroundWindow(IntPtr hwnd);
        private void PostButton_Click(object sender, EventArgs e)
        {
            this.PostSalesToSage();
            this.HandleResults();
        }

        /// <summary>
        /// Entry point for end-of-day posting. It loads settings if needed, opens the progress
        /// window at the configured start point and pumps pending UI messages so the window paints
        /// before the blocking work. It then asks the store for sequence and branch pairs one at a
        /// time; each pair is posted by DoPostEODSalesToSage and its outcome is written back. The
        /// method is marked unsafe because the store fills the two loop values through pointers.
        /// </summary>
        public unsafe void PostSalesToSage()
        {
            if (!this.m_Config.m_bInitRun)
            {
                this.InitSettings();
                // When the flag is still unset, the method returns without any error being
                // recorded.
                if (!this.m_Config.m_bInitRun)
                {
                    return;
                }
            }
            this.m_Info = new fmInfo();
            this.m_Info.Progress_SetPosition(this.m_Config.m_nStartXPos, this.m_Config.m_nStartYPos);
            this.m_Info.Show();
            // Lets the new progress window paint, since the loop below keeps the UI thread busy.
            Application.DoEvents();
            this.m_Info.SetMessageText("Connect to EvdeVan TMS");

            int nBranchID;
            int nSeqNumber;
            bool bGotNext;
            // GetNextSequenceNumber writes both values through the addresses of these locals, and
            // bGotNext keeps its last result for the check after the loop.
            while (bGotNext = this.m_SageDB.GetNextSequenceNumber(&nSeqNumber, &nBranchID))
            {
                // Connect_Sage is checked for every pair, but after the first success it only
                // returns the open connection.
                if (nBranchID == 0 || !this.Connect_Sage()) break;
                this.DoPostEODSalesToSage(nSeqNumber, nBranchID);
                // Reports the sequence's outcome to the store through m_bErrors, which
                // DoPostEODSalesToSage clears at its start, along with an empty message.
                this.m_SageDB.SetPostingResult(this.m_Config.m_bErrors, this.ByteArray.GetBytes(""));
            }

            this.m_Info.Dispose();
            // Error 8 is recorded only when GetNextSequenceNumber fails. A break on branch 0, when
            // no sequence is left, or on a failed connect does not record it.
            if (!bGotNext)
            {
                this.m_Results.New_Error((int) DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Posts one sequence for one branch. It logs the pair, tags later results with the branch,
        /// clears m_bErrors, then has the store filter its rows to this sequence and fill
        /// PostHeader, whose date and department row count are read later. With end-of-day posting
        /// on, an empty sales account routes the rows to journal transactions and a set one to a
        /// single invoice against that account; fixed totals follow only when both flags are on.
        /// With end-of-day posting off nothing is posted, yet the log still shows COMPLETE.
        /// </summary>
        public void DoPostEODSalesToSage(int nSeqNumber, int nBranchID)
        {
            Results.AddToLog("POST EOD SALES - SEQ: " + Convert.ToString(nSeqNumber) + " BRANCH: " + Convert.ToString(nBranchID));
            this.m_Results.SetBranch(nBranchID);
            this.m_Config.m_bErrors = false;
            if (this.m_Info != null)
            {
                this.m_Info.SetMessageText("Connect to EvdeVan TMS");
            }
            InvoiceStruct PostHeader = new InvoiceStruct();
            // Runs before either posting method, and both of them read the PostHeader filled here.
            this.m_SageDB.SageSetSequenceNumberFilter(nSeqNumber, nBranchID, this.m_Config.m_bPostGroups, ref PostHeader);
            if (this.m_Config.m_bPostEODSales)
            {
                // The empty string is the switch between the two posting paths.
                if (this.m_Config.m_szSage_AccForSales == "")
                {
                    this.PostEODSalesAsJournalAdjustments(nSeqNumber, PostHeader);
                }
                else
                {
                    this.PostEODSalesAsInvoice(nSeqNumber, PostHeader);
                }
                if (this.m_Config.m_bPostFinancials)
                {
                    this.PostEODFinancials(nSeqNumber, PostHeader);
                }
            }
            Results.AddToLog("COMPLETE");
        }

        /// <summary>
        /// Builds one Sage product invoice for the whole sequence against the configured sales
        /// account. It takes the next invoice number, copies name, address and contact details from
        /// that account, reads the account's default tax code and override flag, then adds one item
        /// per department row whose Sage code matches a stock record. Rows without a code or with
        /// an unknown code are recorded as errors and skipped. The invoice is saved only when at
        /// least one item was added, and any exception is recorded rather than thrown.
        /// </summary>
        private void PostEODSalesAsInvoice(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (this.Connect_Sage())
            {
                int nInvoiceNumber;
                try
                {
                    InvoiceItem oInvoiceItem;
                    SalesRecord salesRecord = (SalesRecord) this.m_oWS.CreateObject("SalesRecord");
                    InvoicePost post = (InvoicePost) this.m_oWS.CreateObject("InvoicePost");
                    StockRecord stockRecord = (StockRecord) this.m_oWS.CreateObject("StockRecord");
                    ControlData controlData = (ControlData) this.m_oWS.CreateObject("ControlData");
                    // Record 1 of ControlData holds the T{n}_RATE fields that each item reads
                    // below.
                    controlData.Read(1);
                    SetupData setupData = (SetupData) this.m_oWS.CreateObject("SetupData");
                    setupData.Read(1);
                    post.Type = InvoiceType.sdoProductInvoice;
                    // This number appears in the header and in every error and result recorded for
                    // this invoice.
                    nInvoiceNumber = post.GetNextNumber();
                    SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_NUMBER", nInvoiceNumber);
                    SDOHelper150.SDOHelper.Write(salesRecord, "ACCOUNT_REF", this.m_Config.m_szSage_AccForSales);
                    // Find looks up the record whose ACCOUNT_REF was just written; when it fails,
                    // nothing is posted for this sequence.
                    if (!salesRecord.Find(false))
                    {
                        this.m_Results.New_Error((int) DBG_CODE.SageAccountNotFound, 0, 0, this.m_Config.m_szSage_AccForSales, 0);
                        return;
                    }
                    SDOHelper150.SDOHelper.Write(post.Header, "ACCOUNT_REF", SDOHelper150.SDOHelper.Read(salesRecord, "ACCOUNT_REF"));
                    SDOHelper150.SDOHelper.Write(post.Header, "NAME", SDOHelper150.SDOHelper.Read(salesRecord, "NAME"));
                    SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_1", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_1"));
                    SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_2", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_2"));
                    SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_3", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_3"));
                    SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_4", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_4"));
                    SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_5", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_5"));
                    SDOHelper150.SDOHelper.Write(post.Header, "CUST_TEL_NUMBER", SDOHelper150.SDOHelper.Read(salesRecord, "TELEPHONE"));
                    SDOHelper150.SDOHelper.Write(post.Header, "CONTACT_NAME", SDOHelper150.SDOHelper.Read(salesRecord, "CONTACT_NAME"));
                    // These casts unbox, so the values must be a boxed short and a boxed sbyte;
                    // any other type throws into the catch below and ends the invoice.
                    int defaultTaxCode = (short) SDOHelper150.SDOHelper.Read(salesRecord, "DEF_TAX_CODE");
                    bool overrideProductTax = ((sbyte) SDOHelper150.SDOHelper.Read(salesRecord, "OVERRIDE_PRODUCT_TAX")) == 1;
                    SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_TAX_CODE", (short) defaultTaxCode);
                    // Today's date is written first, then replaced by the polling date from
                    // PostHeader when that option is on and the date is not empty.
                    SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_DATE", System.DateTime.Today);
                    if (this.m_Config.m_bUsePollingDate && (PostHeader.szDate.Length != 0))
                    {
                        SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_DATE", PostHeader.szDate);
                    }
                    SDOHelper150.SDOHelper.Write(post.Header, "NOTES_1", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "NOTES_2", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "NOTES_3", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "TAKEN_BY", "");
                    // Ties the invoice to its sequence: sequence 57 gives SEQ57. The journal and
                    // financial posts use the same text as INV_REF.
                    SDOHelper150.SDOHelper.Write(post.Header, "ORDER_NUMBER", "SEQ" + nSequenceNumber);
                    SDOHelper150.SDOHelper.Write(post.Header, "PAYMENT_REF", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_NOM_CODE", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_DETAILS", "");
                    SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_TYPE_CODE", (byte) 0);
                    SDOHelper150.SDOHelper.Write(post.Header, "PAYMENT_TYPE", (byte) 4);
                    InvoiceItemStruct invoiceItemStruct = new InvoiceItemStruct();
                    bool atLeastOneGoodItem = false;
                    // The bar runs from 0 to the department row count from the filter, one step
                    // per row read, skipped rows included.
                    if (this.m_Info != null)
                    {
                        this.m_Info.Progress_SetMax(PostHeader.nDeptRecs);
                        this.m_Info.Progress_SetPos(0);
                        this.m_Info.Progress_SetVisible();
                    }
                    while (this.m_SageDB.SageGetNextEODDept(ref invoiceItemStruct))
                    {
                        if (this.m_Info != null)
                        {
                            this.m_Info.Progess_Step();
                        }
                        string szSageCode = invoiceItemStruct.szSageCode;
                        if (szSageCode == "")
                        {
                            this.m_Results.New_Error((int) DBG_CODE.ItemSageCodeMissing, 0, nInvoiceNumber, invoiceItemStruct.szItemText, 0);
                        }
                        else
                        {
                            SDOHelper150.SDOHelper.Write(stockRecord, "STOCK_CODE", szSageCode);
                            if (!stockRecord.Find(false))
                            {
                                this.m_Results.New_Error((int) DBG_CODE.StockItemNotFound, 0, nInvoiceNumber, invoiceItemStruct.szItemText, szSageCode);
                            }
                            else
                            {
                                oInvoiceItem = (InvoiceItem) SDOHelper150.SDOHelper.Add(post.Items);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "STOCK_CODE", SDOHelper150.SDOHelper.Read(stockRecord, "STOCK_CODE"));
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "DESCRIPTION", invoiceItemStruct.szItemText);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "NOMINAL_CODE", SDOHelper150.SDOHelper.Read(stockRecord, "NOMINAL_CODE"));
                                // The stock record's department is written first, then replaced by
                                // the configured number when that number is non-zero.
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "DEPT_NUMBER", (short) SDOHelper150.SDOHelper.Read(stockRecord, "DEPT_NUMBER"));
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_OF_SALE", (string) SDOHelper150.SDOHelper.Read(stockRecord, "UNIT_OF_SALE"));
                                if (this.m_Config.m_nDeptNumber != 0)
                                {
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "DEPT_NUMBER", this.m_Config.m_nDeptNumber);
                                }
                                // Tax code selection: the account's default code when it overrides
                                // product tax, else SageTaxCodes[nTax] for nTax below 11, else 9.
                                // For example, nTax 2 with SageTaxCodes[2] holding 1 gives code 1.
                                int nTaxCode = 9;
                                if (overrideProductTax)
                                {
                                    nTaxCode = defaultTaxCode;
                                }
                                else if (invoiceItemStruct.nTax < 11)
                                {
                                    nTaxCode = this.m_Config.SageTaxCodes[invoiceItemStruct.nTax];
                                }
                                // The field name is built from the code, so code 1 reads T1_RATE,
                                // and that rate is copied onto the item unchanged.
                                string taxRateField = "T" + nTaxCode + "_RATE";
                                double taxRate = (double) SDOHelper150.SDOHelper.Read(controlData, taxRateField);
                                // Each department row becomes a single unit with amounts converted
                                // from hundredths. lValue 1250 with lTaxAmt 250 gives NET_AMOUNT
                                // 12.50, TAX_AMOUNT 2.50 and UNIT_PRICE 15.00, the gross amount.
                                int quantity = 1;
                                double taxAmount = invoiceItemStruct.lTaxAmt / 100.0;
                                double netAmount = invoiceItemStruct.lValue / 100.0;
                                double unitPrice = netAmount + taxAmount;
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "QTY_ORDER", quantity);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_PRICE", unitPrice);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "NET_AMOUNT", netAmount);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_AMOUNT", taxAmount);
                                // The UNIT_OF_SALE copied from the stock record above is
                                // overwritten here, so the item ends with an empty value.
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_OF_SALE", "");
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "FULL_NET_AMOUNT", netAmount);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_CODE", nTaxCode);
                                SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_RATE", taxRate);
                                atLeastOneGoodItem = true;
                            }
                        }
                    }
                    // With no usable rows, neither an invoice nor a sequence-level error is
                    // recorded; only the per-row errors remain.
                    if (atLeastOneGoodItem)
                    {
                        if (post.Update())
                        {
                            this.m_Results.New_Invoice(nInvoiceNumber);
                        }
                        else
                        {
                            this.m_Results.New_Error((int) DBG_CODE.FailedToPostEODSales, 0, nInvoiceNumber, 0, 0);
                            nInvoiceNumber = 0;
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.m_Results.New_Exception("POST EOD SALES [AS INV] FAILED WITH ERROR:", exception.Message);
                }
                // Reached after a completed post or a caught exception, and hides the bar in both
                // cases.
                if (this.m_Info != null)
                {
                    this.m_Info.Progress_SetVisible(false);
                }
            }
        }

        /// <summary>
        /// Posts each non-zero fixed total of the sequence as its own single-line Sage transaction.
        /// The header carries the chosen date, the row text as DETAILS, SEQ plus the sequence
        /// number as INV_REF and the row's Sage code as BANK_CODE. The one split uses the same code
        /// as its nominal, tax code 9, no tax, and the absolute value divided by 100. A failed
        /// Update records an error naming the row and the loop continues, while a thrown exception
        /// stops all remaining totals.
        /// </summary>
        private void PostEODFinancials(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (this.Connect_Sage())
            {
                try
                {
                    InvoiceItemStruct invoiceItemStruct = new InvoiceItemStruct();
                    while (this.m_SageDB.SageGetNextEODFixedTotal(ref invoiceItemStruct))
                    {
                        // Zero totals are skipped without any record.
                        if (invoiceItemStruct.lValue != 0)
                        {
                            // A new TransactionPost for each total, so each one commits or fails
                            // on its own.
                            TransactionPost post = (TransactionPost) this.m_oWS.CreateObject("TransactionPost");
                            SDOHelper150.SDOHelper.Write(post.Header, "DATE", System.DateTime.Today);
                            if (this.m_Config.m_bUsePollingDate && (PostHeader.szDate.Length != 0))
                            {
                                SDOHelper150.SDOHelper.Write(post.Header, "DATE", PostHeader.szDate);
                            }
                            SDOHelper150.SDOHelper.Write(post.Header, "POSTED_DATE", System.DateTime.Today);
                            SDOHelper150.SDOHelper.Write(post.Header, "DETAILS", invoiceItemStruct.szItemText);
                            SDOHelper150.SDOHelper.Write(post.Header, "INV_REF", "SEQ" + nSequenceNumber);
                            SDOHelper150.SDOHelper.Write(post.Header, "BANK_CODE", invoiceItemStruct.szSageCode);
                            // With a sales account set, every total posts as type 4 against that
                            // account. Otherwise the sign picks the type: 16 for negative
                            // values, 15 for positive ones.
                            if (this.m_Config.m_szSage_AccForSales != "")
                            {
                                SDOHelper150.SDOHelper.Write(post.Header, "ACCOUNT_REF", this.m_Config.m_szSage_AccForSales);
                                SDOHelper150.SDOHelper.Write(post.Header, "TYPE", (byte) 4);
                            }
                            else if (invoiceItemStruct.lValue < 0)
                            {
                                SDOHelper150.SDOHelper.Write(post.Header, "TYPE", (byte) 16);
                            }
                            else
                            {
                                SDOHelper150.SDOHelper.Write(post.Header, "TYPE", (byte) 15);
                            }
                            SplitData split = (SplitData) SDOHelper150.SDOHelper.Add(post.Items);
                            // lValue -2500 gives 25.00 here; the sign has already chosen TYPE
                            // above.
                            double netAmount = Math.Abs(invoiceItemStruct.lValue) / 100.0;
                            // TYPE, DATE and DETAILS are read back from the header, so the split
                            // matches what was written there, including the polling-date
                            // replacement.
                            SDOHelper150.SDOHelper.Write(split, "TYPE", SDOHelper150.SDOHelper.Read(post.Header, "TYPE"));
                            SDOHelper150.SDOHelper.Write(split, "NOMINAL_CODE", invoiceItemStruct.szSageCode);
                            SDOHelper150.SDOHelper.Write(split, "TAX_CODE", (short) 9);
                            SDOHelper150.SDOHelper.Write(split, "NET_AMOUNT", netAmount);
                            SDOHelper150.SDOHelper.Write(split, "TAX_AMOUNT", 0.0);
                            SDOHelper150.SDOHelper.Write(split, "DATE", (System.DateTime) SDOHelper150.SDOHelper.Read(post.Header, "DATE"));
                            SDOHelper150.SDOHelper.Write(split, "DETAILS", (string) SDOHelper150.SDOHelper.Read(post.Header, "DETAILS"));
                            if (post.Update())
                            {
                                this.m_Results.New_Payment();
                            }
                            else
                            {
                                this.m_Results.New_Error((int) DBG_CODE.FailedToPostSalesItem, 0, 0, invoiceItemStruct.szItemText, invoiceItemStruct.szSageCode);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    this.m_Results.New_Exception("POST FINANCIALS FAILED WITH ERROR:", exception.Message);
                }
            }
        }

        /// <summary>
        /// Used when no sales account is set. Each department row with a Sage code becomes its own
        /// single-line transaction, posted net of tax to that code, with the configured sales
        /// details on the header and the row text on the line. Row taxes are summed over the loop
        /// and posted afterwards as one adjustment. Results get one New_Invoice(0) for the sequence
        /// once any row reaches its posting call. Unlike the invoice path, this path shows no
        /// progress bar and ignores the account's override tax flag.
        /// </summary>
        private void PostEODSalesAsJournalAdjustments(int nSequenceNumber, InvoiceStruct PostHeader)
        {
            if (this.Connect_Sage())
            {
                try
                {
                    InvoiceItemStruct invoiceItemStruct = new InvoiceItemStruct();
                    bool atLeastOneGoodItem = false;
                    int nTaxCode;
                    string taxRateField;
                    double taxRate;
                    double totalTaxAmount = 0.0;
                    // Record 1 of ControlData, read once before the loop and used for the rate
                    // lookups on every row.
                    ControlData controlData = (ControlData) this.m_oWS.CreateObject("ControlData");
                    controlData.Read(1);

                    while (this.m_SageDB.SageGetNextEODDept(ref invoiceItemStruct))
                    {
                        if (invoiceItemStruct.szSageCode == "")
                        {
                            this.m_Results.New_Error((int) DBG_CODE.ItemSageCodeMissing, 0, 0, invoiceItemStruct.szItemText, 0);
                            continue;
                        }

                        nTaxCode = 9;
                        // Same 0 to 10 table lookup as the invoice path, with 9 when nTax is 11 or
                        // more.
                        if (invoiceItemStruct.nTax < 11)
                        {
                            nTaxCode = this.m_Config.SageTaxCodes[invoiceItemStruct.nTax];
                        }

                        taxRateField = $"T{nTaxCode}_RATE";
                        taxRate = (double)SDOHelper150.SDOHelper.Read(controlData, taxRateField);

                        // Values are in hundredths, so lValue -1999 gives -19.99 and is posted as
                        // 19.99 with type 15.
                        var value = invoiceItemStruct.lValue / 100d;
                        var tax = invoiceItemStruct.lTaxAmt / 100d;
                        // Tax is summed with its sign, so refunds net against sales before the
                        // single tax post.
                        totalTaxAmount += tax;

                        TransactionPost salesTransaction = (TransactionPost) this.m_oWS.CreateObject("TransactionPost");
                        
                        // Negative values post as type 15 and positive ones as 16. The amount
                        // is written positive after this.
                        if (value < 0)
                        {
                            SDOHelper150.SDOHelper.Write(salesTransaction.Header, "TYPE", (byte) 15);
                        }
                        else
                        {
                            SDOHelper150.SDOHelper.Write(salesTransaction.Header, "TYPE", (byte) 16);
                        }
                        value = Math.Abs(value);

                        SDOHelper150.SDOHelper.Write(salesTransaction.Header, "DATE", System.DateTime.Today);
                        if (this.m_Config.m_bUsePollingDate && PostHeader.szDate.Length != 0)
                        {
                            SDOHelper150.SDOHelper.Write(salesTransaction.Header, "DATE", PostHeader.szDate);
                        }
                        SDOHelper150.SDOHelper.Write(salesTransaction.Header, "POSTED_DATE", System.DateTime.Today);
                        // Header details come from the configured sales text, while the line below
                        // carries the row's own text.
                        SDOHelper150.SDOHelper.Write(salesTransaction.Header, "DETAILS", this.m_Config.m_szDetails_Sales);
                        SDOHelper150.SDOHelper.Write(salesTransaction.Header, "INV_REF", "SEQ" + nSequenceNumber);
                        SplitData NewLine = (SplitData) SDOHelper150.SDOHelper.Add(salesTransaction.Items);
                        SDOHelper150.SDOHelper.Write(NewLine, "TYPE", SDOHelper150.SDOHelper.Read(salesTransaction.Header, "TYPE"));
                        SDOHelper150.SDOHelper.Write(NewLine, "NOMINAL_CODE", invoiceItemStruct.szSageCode);
                        SDOHelper150.SDOHelper.Write(NewLine, "TAX_CODE", Convert.ToInt16(nTaxCode));
                        SDOHelper150.SDOHelper.Write(NewLine, "NET_AMOUNT", value);
                        // Line tax stays at 0 because the summed tax is posted separately below.
                        SDOHelper150.SDOHelper.Write(NewLine, "TAX_AMOUNT", 0.0);
                        SDOHelper150.SDOHelper.Write(NewLine, "DATE", Convert.ToDateTime(SDOHelper150.SDOHelper.Read(salesTransaction.Header, "DATE")));
                        // Unlike the invoice paths, the configured department number is written
                        // here even when it is 0.
                        SDOHelper150.SDOHelper.Write(NewLine, "DEPT_NUMBER", this.m_Config.m_nDeptNumber);
                        SDOHelper150.SDOHelper.Write(NewLine, "DETAILS", invoiceItemStruct.szItemText);
                        
                        // A failed Update records an error, and the loop still moves on to the
                        // next row.
                        if (!salesTransaction.Update())
                        {
                            this.m_Results.New_Error((int) DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                        }
                        atLeastOneGoodItem = true;
                    }
                    if (atLeastOneGoodItem)
                    {
                        // Net tax across all lines is posted once to nominal 2200 with tax code 1.
                        // Line taxes of 2.50 and -0.50 give 2.00 with type 16. A zero total
                        // posts nothing.
                        if (totalTaxAmount != 0.0)
                        {
                            TransactionPost taxAdjustment = (TransactionPost) this.m_oWS.CreateObject("TransactionPost");
                            if (totalTaxAmount < 0.0)
                            {
                                SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "TYPE", (byte) 15);
                            }
                            else
                            {
                                SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "TYPE", (byte) 16);
                            }
                            totalTaxAmount = Math.Abs(totalTaxAmount);

                            SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "DATE", System.DateTime.Today);
                            if (this.m_Config.m_bUsePollingDate && (PostHeader.szDate.Length != 0))
                            {
                                SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "DATE", PostHeader.szDate);
                            }
                            SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "POSTED_DATE", System.DateTime.Today);
                            SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "DETAILS", this.m_Config.m_szDetails_Sales);
                            SDOHelper150.SDOHelper.Write(taxAdjustment.Header, "INV_REF", "SEQ" + nSequenceNumber);
                            SplitData split = (SplitData) SDOHelper150.SDOHelper.Add(taxAdjustment.Items);
                            SDOHelper150.SDOHelper.Write(split, "TYPE", SDOHelper150.SDOHelper.Read(taxAdjustment.Header, "TYPE"));
                            SDOHelper150.SDOHelper.Write(split, "NOMINAL_CODE", "2200");
                            SDOHelper150.SDOHelper.Write(split, "TAX_CODE", (short) 1);
                            SDOHelper150.SDOHelper.Write(split, "NET_AMOUNT", totalTaxAmount);
                            SDOHelper150.SDOHelper.Write(split, "TAX_AMOUNT", 0.0);
                            SDOHelper150.SDOHelper.Write(split, "DATE", (DateTime) SDOHelper150.SDOHelper.Read(taxAdjustment.Header, "DATE"));
                            SDOHelper150.SDOHelper.Write(split, "DETAILS", "Tax");
                            if (!taxAdjustment.Update())
                            {
                                this.m_Results.New_Error((int) DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                            }
                        }
                        // One count for the whole sequence; no invoice number exists on this path,
                        // so 0 is passed.
                        this.m_Results.New_Invoice(0);
                    }
                }
                catch (Exception exception)
                {
                    this.m_Results.New_Exception("POST EOD SALES [AS JA] FAILED WITH ERROR:", exception.Message);
                }
            }
        }

        /// <summary>
        /// Posts pending customer-account sales for one branch. After loading settings if needed,
        /// it asks the store how many invoices are pending: -1 records a connection error, 0 logs
        /// and pauses two seconds with the message shown, and any other count sets up the progress
        /// bar and the invoice loop. Each invoice is flagged in the store with its new Sage number,
        /// or with a marker constant when it has no Sage reference or its posting failed.
        /// </summary>
        public void Post_CustAccSales(int nBranchID)
        {
            if (!this.m_Config.m_bInitRun)
            {
                this.InitSettings();
                if (!this.m_Config.m_bInitRun)
                {
                    return;
                }
            }
            this.m_Config.m_bErrors = false;
            if (this.m_Info != null)
            {
                this.m_Info.SetMessageText("Connect to EvdeVan TMS");
            }
            int nInvoices = this.m_SageDB.NumberOfPendingInvoices(nBranchID);
            if (nInvoices == -1)
            {
                this.m_Results.New_Error((int) DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
            }
            else if (nInvoices == 0)
            {
                if (this.m_Info != null)
                {
                    this.m_Info.SetMessageText("No Invoices to Process");
                }
                Results.AddToLog("NO CUSTOMER ACCOUNT INVS TO PROCESS");
                // Blocks the UI thread for two seconds while the message stays on screen.
                Thread.Sleep(2000);
            }
            else
            {
                if (this.m_Info != null)
                {
                    this.m_Info.Progress_SetMax(nInvoices);
                    this.m_Info.Progress_SetPos(0);
                    this.m_Info.Progress_SetVisible();
                    this.m_Info.SetMessageText("Processing Invoices");
                }
                InvoiceStruct invoice = new InvoiceStruct();
                while (this.m_SageDB.SageGetNextInvoice(ref invoice))
                {
                    if (invoice.szSageRef == "")
                    {
                        // Flagged with the NoSageRefInvoice marker instead of a number, and no
                        // Sage call is made for this invoice.
                        this.m_SageDB.FlagInvoiceAsPosted(Defines.NoSageRefInvoice);
                        this.m_Results.New_Error((int) DBG_CODE.CustomerSageCodeMissing, invoice.lCustHeaderID, 0, invoice.nCustomerNumber, 0);
                    }
                    else
                    {
                        // NewCustomerInvoice returns 0 on every failure path, which maps to the
                        // FailedInvoice marker below.
                        int nInvoiceNumber = this.NewCustomerInvoice(invoice);
                        if (nInvoiceNumber != 0)
                        {
                            this.m_SageDB.FlagInvoiceAsPosted(nInvoiceNumber);
                        }
                        else
                        {
                            this.m_SageDB.FlagInvoiceAsPosted(Defines.FailedInvoice);
                        }
                    }
                    if (this.m_Info != null)
                    {
                        this.m_Info.Progess_Step();
                    }
                }
            }
        }

        /// <summary>
        /// Creates one Sage product invoice for one customer sale and returns its number, or 0 when
        /// Sage cannot be reached, the account is missing, Update fails or anything throws. Header
        /// fields come from the customer's Sage account plus the sale's date, clerk name and sale
        /// ID. Items come from the store's item rows, and only rows whose nFile equals DBG_FILE_PLU
        /// and whose code matches a stock record are added. After a completed post, the summed
        /// gross of the added items is checked against the negated account adjustment.
        /// </summary>
        private int NewCustomerInvoice(InvoiceStruct Invoice)
        {
            if (!this.Connect_Sage())
            {
                return 0;
            }
            int invoiceNumber = 0;
            try
            {
                InvoiceItem oInvoiceItem;
                StockRecord stockRecord = (StockRecord) this.m_oWS.CreateObject("StockRecord");
                SalesRecord salesRecord = (SalesRecord) this.m_oWS.CreateObject("SalesRecord");
                InvoicePost post = (InvoicePost) this.m_oWS.CreateObject("InvoicePost");
                ControlData controlData = (ControlData) this.m_oWS.CreateObject("ControlData");
                controlData.Read(1);
                SetupData setupData = (SetupData) this.m_oWS.CreateObject("SetupData");
                setupData.Read(1);
                post.Type = InvoiceType.sdoProductInvoice;
                invoiceNumber = post.GetNextNumber();
                SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_NUMBER", invoiceNumber);
                SDOHelper150.SDOHelper.Write(salesRecord, "ACCOUNT_REF", Invoice.szSageRef);
                if (!salesRecord.Find(false))
                {
                    this.m_Results.New_Error((int) DBG_CODE.SageAccountNotFound, Invoice.lCustHeaderID, 0, Invoice.szSageRef, 0);
                    return 0;
                }
                SDOHelper150.SDOHelper.Write(post.Header, "ACCOUNT_REF", SDOHelper150.SDOHelper.Read(salesRecord, "ACCOUNT_REF"));
                SDOHelper150.SDOHelper.Write(post.Header, "NAME", SDOHelper150.SDOHelper.Read(salesRecord, "NAME"));
                SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_1", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_1"));
                SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_2", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_2"));
                SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_3", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_3"));
                SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_4", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_4"));
                SDOHelper150.SDOHelper.Write(post.Header, "ADDRESS_5", SDOHelper150.SDOHelper.Read(salesRecord, "ADDRESS_5"));
                SDOHelper150.SDOHelper.Write(post.Header, "CUST_TEL_NUMBER", SDOHelper150.SDOHelper.Read(salesRecord, "TELEPHONE"));
                SDOHelper150.SDOHelper.Write(post.Header, "CONTACT_NAME", SDOHelper150.SDOHelper.Read(salesRecord, "CONTACT_NAME"));
                int defaultTaxCode = (short) SDOHelper150.SDOHelper.Read(salesRecord, "DEF_TAX_CODE");
                bool overrideProductTax = ((sbyte) SDOHelper150.SDOHelper.Read(salesRecord, "OVERRIDE_PRODUCT_TAX")) == 1;
                SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_TAX_CODE", (short) defaultTaxCode);
                // Unlike the sequence invoice, the sale's own date is always written, with no
                // fallback to today.
                SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_DATE", Invoice.szDate);
                SDOHelper150.SDOHelper.Write(post.Header, "NOTES_1", "");
                SDOHelper150.SDOHelper.Write(post.Header, "NOTES_2", "");
                SDOHelper150.SDOHelper.Write(post.Header, "NOTES_3", "");
                SDOHelper150.SDOHelper.Write(post.Header, "TAKEN_BY", Invoice.szClerkName);
                // ORDER_NUMBER takes the sale ID directly rather than a SEQ-prefixed string.
                SDOHelper150.SDOHelper.Write(post.Header, "ORDER_NUMBER", Invoice.lSaleID);
                SDOHelper150.SDOHelper.Write(post.Header, "PAYMENT_REF", "");
                SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_NOM_CODE", "");
                SDOHelper150.SDOHelper.Write(post.Header, "GLOBAL_DETAILS", "");
                SDOHelper150.SDOHelper.Write(post.Header, "INVOICE_TYPE_CODE", (byte) 0);
                SDOHelper150.SDOHelper.Write(post.Header, "PAYMENT_TYPE", (byte) 4);
                InvoiceItemStruct invoiceItemStruct = new InvoiceItemStruct();
                int totalHundredths = 0;
                int nItemResult;
                // Ret_EOF ends the loop. Ret_ITEMERROR rows and rows from any other file are
                // skipped without any error being recorded.
                while ((nItemResult = this.m_SageDB.SageGetNextInvoiceItem(ref invoiceItemStruct)) != Defines.Ret_EOF)
                {
                    if (nItemResult != Defines.Ret_ITEMERROR)
                    {
                        string szSageCode;
                        if (invoiceItemStruct.nFile == (int) icrCloudStar.DBG_FILE.DBG_FILE_PLU)
                        {
                            szSageCode = invoiceItemStruct.szSageCode;
                            if (szSageCode == "")
                            {
                                // A missing code is reported with the row's record number, since
                                // there is no stock code to name.
                                this.m_Results.New_Error((int) DBG_CODE.ItemSageCodeMissing, Invoice.lCustHeaderID, invoiceNumber, invoiceItemStruct.nRecord, 0);
                            }
                            else
                            {
                                SDOHelper150.SDOHelper.Write(stockRecord, "STOCK_CODE", szSageCode);
                                if (!stockRecord.Find(false))
                                {
                                    this.m_Results.New_Error((int) DBG_CODE.StockItemNotFound, Invoice.lCustHeaderID, invoiceNumber, szSageCode, 0);
                                }
                                else
                                {
                                    oInvoiceItem = (InvoiceItem) SDOHelper150.SDOHelper.Add(post.Items);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "STOCK_CODE", SDOHelper150.SDOHelper.Read(stockRecord, "STOCK_CODE"));
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "DESCRIPTION", invoiceItemStruct.szItemText);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "NOMINAL_CODE", SDOHelper150.SDOHelper.Read(stockRecord, "NOMINAL_CODE"));
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "DEPT_NUMBER", (short) SDOHelper150.SDOHelper.Read(stockRecord, "DEPT_NUMBER"));
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_OF_SALE", (string) SDOHelper150.SDOHelper.Read(stockRecord, "UNIT_OF_SALE"));
                                    if (this.m_Config.m_nDeptNumber != 0)
                                    {
                                        SDOHelper150.SDOHelper.Write(oInvoiceItem, "DEPT_NUMBER", this.m_Config.m_nDeptNumber);
                                    }
                                    int nTaxCode = 9;
                                    if (overrideProductTax)
                                    {
                                        nTaxCode = defaultTaxCode;
                                    }
                                    else if (invoiceItemStruct.nTax < 11)
                                    {
                                        nTaxCode = this.m_Config.SageTaxCodes[invoiceItemStruct.nTax];
                                    }
                                    string taxRateField = "T" + nTaxCode + "_RATE";
                                    double taxRate = (double) SDOHelper150.SDOHelper.Read(controlData, taxRateField);
                                    // Quantity comes from the row here, whereas the sequence
                                    // invoice always uses 1; UNIT_PRICE is still the gross line
                                    // total.
                                    int quantity = invoiceItemStruct.lQty;
                                    // For lQty 3, lValue 1500 and lTaxAmt 300 it writes QTY_ORDER
                                    // 3, NET_AMOUNT 15.00, TAX_AMOUNT 3.00 and UNIT_PRICE 18.00.
                                    double taxAmount = invoiceItemStruct.lTaxAmt / 100.0;
                                    double netAmount = invoiceItemStruct.lValue / 100.0;
                                    double unitPrice = netAmount + taxAmount;
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "QTY_ORDER", quantity);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_PRICE", unitPrice);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "NET_AMOUNT", netAmount);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_AMOUNT", taxAmount);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "UNIT_OF_SALE", "");
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "FULL_NET_AMOUNT", netAmount);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_CODE", nTaxCode);
                                    SDOHelper150.SDOHelper.Write(oInvoiceItem, "TAX_RATE", taxRate);
                                    // Running gross total in hundredths, rounded so that a line
                                    // of 0.29 adds 29. The example above adds 1800.
                                    totalHundredths += (int) Math.Round((netAmount + taxAmount) * 100.0);
                                }
                            }
                        }
                    }
                }
                if (post.Update())
                {
                    // The adjustment is compared negated, so lAccAdj -1800 matches a total of
                    // 1800. A mismatch is recorded as a warning with both values divided by 100,
                    // and the invoice still counts as posted.
                    if (totalHundredths != -Invoice.lAccAdj)
                    {
                        this.m_Results.New_Warning((int) DBG_CODE.SageInvoiceTotalMismatch, Invoice.lCustHeaderID, invoiceNumber, totalHundredths / 100.0, -Invoice.lAccAdj / 100.0);
                    }
                    this.m_Results.New_CustomerInvoice(invoiceNumber);
                }
                else
                {
                    this.m_Results.New_Error((int) DBG_CODE.FailedToPostCustomerInvoice, Invoice.lCustHeaderID, invoiceNumber, 0, 0);
                    invoiceNumber = 0;
                }
            }
            catch (Exception exception)
            {
                this.m_Results.New_Exception("NEW CUSTOMER INV FAILED WITH ERROR:", exception.Message);
                // Zero tells Post_CustAccSales to flag this invoice as failed.
                invoiceNumber = 0;
            }
            return invoiceNumber;
        }

        /// <summary>
        /// Checks that Sage can be reached with the loaded settings. It does not load settings
        /// itself: without a completed InitSettings it reports failure at once, with no connect
        /// attempt. Otherwise it connects, disconnects straight away and brings the form to the
        /// front before any message box. Only success shows a message here, because a failed
        /// connect has already shown one inside Connect_Sage when messages are on.
        /// </summary>
        public bool TestConnection() 
        {
            if (!this.m_Config.m_bInitRun)
            {
                if (this.m_Config.m_bDisplayMessages)
                {
                    MessageBox.Show("Failed to connect to TMS");
                }
                return false;
            }
            bool worked = this.Connect_Sage();
            // Disconnects even after a success, including when a connection was already open, so
            // the next post connects again from scratch.
            this.Disconnect_Sage();

            SetForegroundWindow(this.Handle); 

            if (worked && this.m_Config.m_bDisplayMessages)
            {
                MessageBox.Show("Succesfully connected");
            }

            return worked;
        }

        private void TestButton_Click(object sender, EventArgs e)
        {
            this.TestConnection();
        }

        /// <summary>
        /// Centres the window on the configured start point, and a negative coordinate leaves that
        /// axis where CenterScreen put it. For example, a start X of 500 with a window width of 224
        /// gives Left 388.
        /// </summary>
        private void fmMain_Shown(object sender, EventArgs e) 
        {
            if (this.m_Config.m_nStartXPos >= 0)
            {
                base.Left = this.m_Config.m_nStartXPos - (base.Width / 2);
            }
            if (this.m_Config.m_nStartYPos >= 0)
            {
                base.Top = this.m_Config.m_nStartYPos - (base.Height / 2);
            }
        }
    }
}
