/*
 * Moves sales data from a local database, read through SageDB, into Sage accounts through the Sage
 * Data Objects library, and backs a small form with Post, Test and account-sales buttons.
 * PostSalesToSage walks the pending sequence numbers; for each one, DoPostEODSalesToSage posts the
 * end-of-day sales either as an invoice or as journal adjustments, optionally adds financial
 * postings, and then writes the outcome back. Post_CustAccSales instead turns each pending
 * customer invoice into a Sage invoice and flags it in the source database. Settings are loaded
 * once by InitSettings and guarded by m_bInitRun. A single Sage connection is opened lazily by
 * Connect_Sage and shared by every posting method. m_Results collects the errors, warnings and
 * counts that HandleResults shows.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SageDataObject170;
using SDOHelper170;

namespace SageLink {
    public partial class fmMain170 : Form {
        /// <summary>
        /// Progress window created by PostSalesToSage and disposed when its loop ends. Every other
        /// method checks it for null before use, so posting also runs when no window was created.
        /// </summary>
        private fmInfo m_Info;
        /// <summary>
        /// Collects errors, warnings and posting counts for the whole run. It is built with the
        /// same Config object the form uses.
        /// </summary>
        private Results m_Results;

        /// <summary>
        /// Used by TestConnection to bring this form to the front before its message box appears.
        /// </summary>
        [DllImport("user32", EntryPoint = "SetForegroundWindow")]
        public static extern int SetForegroundWindow(IntPtr hwnd);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        // short path converter
        static extern uint GetShortPathName([MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// Settings shared by every method here. InitSettings fills it, and m_bInitRun records that
        /// this has been done.
        /// </summary>
        public Config m_Config = new Config();
        /// <summary>
        /// Converts key names and values to ASCII byte arrays, the form in which the m_SageDB
        /// settings calls take them.
        /// </summary>
        private System.Text.ASCIIEncoding ByteArray = new System.Text.ASCIIEncoding();
        /// <summary>
        /// Source database. It supplies sequence numbers, department lines, fixed totals and
        /// customer invoices, and it receives the posting results.
        /// </summary>
        private SageDB m_SageDB = new SageDB();
        /// <summary>
        /// Sage engine and workspace, both set by Connect_Sage. They are only meaningful while
        /// m_bSageConnected is true.
        /// </summary>
        private SDOEngine    m_oSDO;
        private WorkSpace    m_oWS;
        /// <summary>
        /// Lets Connect_Sage return at once when a connection is already open, so the posting
        /// methods can each call it freely. Disconnect_Sage clears it.
        /// </summary>
        private bool         m_bSageConnected = false;

        /// <summary>
        /// Settings are loaded here only for command-line runs; otherwise the posting methods load
        /// them on first use.
        /// </summary>
        public fmMain170(bool bFromCmdLine) {
            // Controls must exist before anything below can show a message over the form.
            InitializeComponent();

            // The command-line flag is stored before m_Results is created, so the Results object
            // gets a Config that already carries it.
            m_Config.m_bCalledByCommand = bFromCmdLine;
            // m_Results exists before the try block, so a failure in Init or InitSettings can
            // still be recorded as ErrorOccurred.
            m_Results = new Results(m_Config);
            try {
                // Any exception from opening the source database lands in the catch below. There
                // it is recorded, and its message is shown only when m_bDisplayMessages is set.
                this.m_SageDB.Init();
                if (m_Config.m_bCalledByCommand && !this.InitSettings()) {
                    m_Results.New_Error((int)DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                    if (m_Config.m_bDisplayMessages) { MessageBox.Show("Init error", ""); }
                }
            }
            catch (Exception ex) {
                m_Results.New_Error((int)DBG_CODE.ErrorOccurred, 0, 0, 0, 0);
                if (m_Config.m_bDisplayMessages) { MessageBox.Show(ex.Message, ""); }
            }
        }

        /// <summary>
        /// Closes the source database first, then the Sage workspace. FormClosed calls this, and
        /// code that never closes the form can call it directly.
        /// </summary>
        public void Cleanup() {
            m_SageDB.Close();
            this.Disconnect_Sage();
        }

        private void fmMain_FormClosed(object sender, FormClosedEventArgs e) {
            this.Cleanup();
        }

        /// <summary>
        /// Runs the posting, then shows the collected results if messages are enabled.
        /// </summary>
        private void PostButton_Click(object sender, EventArgs e) {
            PostSalesToSage();
            HandleResults();
        }

        /// <summary>
        /// Reads each setting from m_SageDB by key name. Every GetString call passes the key and
        /// the current Config value as ASCII bytes, and stores what comes back in the same field.
        /// The third argument is true only for the Sage and SMTP user and password entries. Boolean
        /// and integer settings follow the same pattern. The method sets m_bInitRun and always
        /// returns true.
        /// </summary>
        private bool InitSettings() {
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
            // Fills 11 entries, TAXRATE0 to TAXRATE10, into indices 0 to 10. This is the range the
            // posting methods accept with their nTax < 11 checks.
            for (int nCount = 0; nCount <= 10; nCount++) {
                m_Config.SageTaxCodes[nCount] = (short)m_SageDB.GetInt(ByteArray.GetBytes("TAXRATE" + nCount), m_Config.SageTaxCodes[nCount]);
            }
            m_Config.m_bInitRun = true;
            return true;
        }

        /// <summary>
        /// Marked unsafe because GetNextSequenceNumber writes its results through pointers to the
        /// two locals.
        /// </summary>
        public unsafe void PostSalesToSage() {
            int nSequenceNumber;
            int nBranchID;
            bool bGet;

            // Loads settings on first use. If m_bInitRun is still false afterwards, nothing is
            // posted.
            if (!m_Config.m_bInitRun) {
                this.InitSettings();
                if (!m_Config.m_bInitRun) {
                    return;
                }
            }
            // The progress window is shown before the loop, and Application.DoEvents lets it paint
            // before the blocking Sage calls start.
            m_Info = new fmInfo();
            m_Info.Progress_SetPosition(m_Config.m_nStartXPos, m_Config.m_nStartYPos);
            m_Info.Show();
            Application.DoEvents();
            m_Info.SetMessageText("Connect to EvdeVan TMS");

            // Handles one pending sequence number per pass. A branch ID of 0 or a failed Sage
            // connection leaves through break with bGet still true. If the call itself returns
            // false, bGet is false after the loop and a TMSConnectionFailed error is recorded.
            while ((bGet = m_SageDB.GetNextSequenceNumber(&nSequenceNumber, &nBranchID))) {
                if (nBranchID == 0) {
                    break;
                }
                if (!this.Connect_Sage()) {
                    break;
                }

                this.DoPostEODSalesToSage(nSequenceNumber, nBranchID);

                // Writes this sequence's m_bErrors value back to the source database.
                // DoPostEODSalesToSage reset that value to false at its start.
                m_SageDB.SetPostingResult(m_Config.m_bErrors, ByteArray.GetBytes(""));
            }
            m_Info.Dispose();
            if (!bGet) {
                m_Results.New_Error((int)DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Posts one sequence for one branch. The outcome is carried in m_Config.m_bErrors, which
        /// PostSalesToSage writes back afterwards.
        /// </summary>
        public void DoPostEODSalesToSage(int nSeqNumber, int nBranchID) {
            Results.AddToLog("POST EOD SALES - SEQ: " + Convert.ToString(nSeqNumber) + " BRANCH: " + Convert.ToString(nBranchID));
            m_Results.SetBranch(nBranchID);
            // Cleared per sequence, so the result written back reflects only this sequence.
            m_Config.m_bErrors = false;

            if (m_Info != null) {
                m_Info.SetMessageText("Connect to EvdeVan TMS");
            }

            InvoiceStruct PostHeader = new InvoiceStruct { };

            // Fills PostHeader (date and department record count) for this sequence and branch. It
            // must run before the posting methods below, which read their rows through m_SageDB
            // and take their date from PostHeader.
            m_SageDB.SageSetSequenceNumberFilter(nSeqNumber, nBranchID, m_Config.m_bPostGroups, ref PostHeader);
            if (m_Config.m_bPostEODSales) {
                // An empty sales account means there is no customer account to invoice, so the
                // sales are posted as journal adjustments instead.
                if (m_Config.m_szSage_AccForSales == "") {
                    this.PostEODSalesAsJournalAdjustments(nSeqNumber, PostHeader);
                }
                else {
                    this.PostEODSalesAsInvoice(nSeqNumber, PostHeader);
                }
                // Financial totals are posted only when EOD sales posting is enabled as well.
                if (m_Config.m_bPostFinancials) {
                    this.PostEODFinancials(nSeqNumber, PostHeader);
                }
            }
            Results.AddToLog("COMPLETE");
        }

        /// <summary>
        /// Builds one Sage invoice against the configured sales account, with one line per
        /// department row of the current sequence. Nothing is posted, and no result is recorded,
        /// when no row produced a line.
        /// </summary>
        private void PostEODSalesAsInvoice(int nSequenceNumber, InvoiceStruct PostHeader) {
            if (!this.Connect_Sage()) { return; }
            try {
                #region POST AS INVOICE
                var Sales = (SageDataObject170.SalesRecord)m_oWS.CreateObject("SalesRecord");
                var Post = (SageDataObject170.InvoicePost)m_oWS.CreateObject("InvoicePost");
                var Stock = (SageDataObject170.StockRecord)m_oWS.CreateObject("StockRecord");
                var Control = (SageDataObject170.ControlData)m_oWS.CreateObject("ControlData");
                Control.Read(1);
                var Setup = (SageDataObject170.SetupData)m_oWS.CreateObject("SetupData");
                Setup.Read(1);
                Post.Type = SageDataObject170.InvoiceType.sdoIV;
                // The invoice number is taken before the account lookup, so it is reserved even if
                // the lookup fails and the method returns.
                int nInvNum = Post.GetNextNumber();
                SDOHelper.Write(Post.Header, "INVOICE_NUMBER", nInvNum);
                SDOHelper.Write(Sales, "ACCOUNT_REF", m_Config.m_szSage_AccForSales);
                // The account must exist in Sage. Its name, address and contact details are then
                // copied onto the invoice header.
                if (!Sales.Find(false)) {
                    m_Results.New_Error((int)DBG_CODE.SageAccountNotFound, 0, 0, m_Config.m_szSage_AccForSales, 0);
                    return;
                }
                SDOHelper.Write(Post.Header, "ACCOUNT_REF", (string)SDOHelper.Read(Sales, "ACCOUNT_REF"));
                SDOHelper.Write(Post.Header, "NAME", (string)SDOHelper.Read(Sales, "NAME"));
                SDOHelper.Write(Post.Header, "ADDRESS_1", (string)SDOHelper.Read(Sales, "ADDRESS_1"));
                SDOHelper.Write(Post.Header, "ADDRESS_2", (string)SDOHelper.Read(Sales, "ADDRESS_2"));
                SDOHelper.Write(Post.Header, "ADDRESS_3", (string)SDOHelper.Read(Sales, "ADDRESS_3"));
                SDOHelper.Write(Post.Header, "ADDRESS_4", (string)SDOHelper.Read(Sales, "ADDRESS_4"));
                SDOHelper.Write(Post.Header, "ADDRESS_5", (string)SDOHelper.Read(Sales, "ADDRESS_5"));
                SDOHelper.Write(Post.Header, "CUST_TEL_NUMBER", (string)SDOHelper.Read(Sales, "TELEPHONE"));
                SDOHelper.Write(Post.Header, "CONTACT_NAME", (string)SDOHelper.Read(Sales, "CONTACT_NAME"));
                // The account's default tax code goes on the header. When OVERRIDE_PRODUCT_TAX is
                // 1, it replaces every line's own tax code below.
                Int32 nHeaderTaxCode = (Int16)SDOHelper.Read(Sales, "DEF_TAX_CODE");
                Boolean bOverrideTaxCodes = ((sbyte)SDOHelper.Read(Sales, "OVERRIDE_PRODUCT_TAX") == 1);
                SDOHelper.Write(Post.Header, "GLOBAL_TAX_CODE", (Int16)nHeaderTaxCode);
                // Today's date is written first. It is replaced by the sequence date only when
                // polling dates are enabled and a date was returned.
                SDOHelper.Write(Post.Header, "INVOICE_DATE", DateTime.Today);

                if (m_Config.m_bUsePollingDate) {
                    if (PostHeader.szDate.Length != 0) { // Only possible to assign a date if we have one!
                        SDOHelper.Write(Post.Header, "INVOICE_DATE", PostHeader.szDate);
                    }
                }
                SDOHelper.Write(Post.Header, "NOTES_1", "");
                SDOHelper.Write(Post.Header, "NOTES_2", "");
                SDOHelper.Write(Post.Header, "NOTES_3", "");
                SDOHelper.Write(Post.Header, "TAKEN_BY", "");
                // Tags the invoice with its sequence number; sequence 42 gives "SEQ42".
                SDOHelper.Write(Post.Header, "ORDER_NUMBER", "SEQ" + nSequenceNumber);
                SDOHelper.Write(Post.Header, "PAYMENT_REF", "");
                SDOHelper.Write(Post.Header, "GLOBAL_NOM_CODE", "");
                SDOHelper.Write(Post.Header, "GLOBAL_DETAILS", "");
                SDOHelper.Write(Post.Header, "INVOICE_TYPE_CODE", (byte)0);
                SDOHelper.Write(Post.Header, "PAYMENT_TYPE", (byte)4);

                SageDataObject170.InvoiceItem StockItem;
                var ProdItem = new InvoiceItemStruct { };
                bool bRecordsProcessed = false;
                if (m_Info != null) {
                    // The progress bar runs from 0 to the department record count that
                    // SageSetSequenceNumberFilter returned.
                    m_Info.Progress_SetMax(PostHeader.nDeptRecs);
                    m_Info.Progress_SetPos(0);
                    m_Info.Progress_SetVisible();
                }
                while (m_SageDB.SageGetNextEODDept(ref ProdItem)) {
                    if (m_Info != null) {
                        m_Info.Progess_Step();
                    }
                    String szSageCode = ProdItem.szSageCode;
                    // Rows with no Sage stock code, or whose code is not found in Sage, are
                    // recorded as errors and skipped. The invoice is still posted with the
                    // remaining lines.
                    if (szSageCode == "") {
                        m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, 0, nInvNum, ProdItem.szItemText, 0);
                        continue;
                    }
                    SDOHelper.Write(Stock, "STOCK_CODE", szSageCode);
                    if (!Stock.Find(false)) {
                        m_Results.New_Error((int)DBG_CODE.StockItemNotFound, 0, nInvNum, ProdItem.szItemText, szSageCode);
                        continue;
                    }
                    StockItem = (SageDataObject170.InvoiceItem)SDOHelper.Add(Post.Items);
                    SDOHelper.Write(StockItem, "STOCK_CODE", (string)SDOHelper.Read(Stock, "STOCK_CODE"));
                    SDOHelper.Write(StockItem, "DESCRIPTION", ProdItem.szItemText);
                    SDOHelper.Write(StockItem, "NOMINAL_CODE", (string)SDOHelper.Read(Stock, "NOMINAL_CODE"));
                    SDOHelper.Write(StockItem, "DEPT_NUMBER", (Int16)SDOHelper.Read(Stock, "DEPT_NUMBER"));
                    SDOHelper.Write(StockItem, "UNIT_OF_SALE", (string)SDOHelper.Read(Stock, "UNIT_OF_SALE"));
                    // A nonzero configured department replaces the stock record's department on
                    // every line.
                    if (m_Config.m_nDeptNumber != 0) {
                        SDOHelper.Write(StockItem, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                    }
                    // Tax code selection: with override on, the account default is used. Otherwise
                    // nTax indexes SageTaxCodes, so nTax 3 uses SageTaxCodes[3]. An nTax of 11 or
                    // more falls back to code 9.
                    Int32 nTaxCode = 9;
                    if (bOverrideTaxCodes) { nTaxCode = nHeaderTaxCode; } 
                    else { if (ProdItem.nTax < 11) nTaxCode = m_Config.SageTaxCodes[ProdItem.nTax]; }
                    // Get Tax Rate from Sage
                    var szVatRate = "T" + nTaxCode + "_RATE";
                    // Reads the rate for the chosen code from Sage's control data; tax code 1, for
                    // example, reads "T1_RATE".
                    var dTaxRate = (double)SDOHelper.Read(Control, szVatRate);
                    // Quantity = 1, so unit price = total Price inc tax. 
                    Int32 nQty = 1;
                    // Source amounts are whole cents. lValue 1000 and lTaxAmt 200 give a net of
                    // 10.00, tax of 2.00 and a unit price of 12.00.
                    var dTaxAmt = ProdItem.lTaxAmt / 100.0;
                    var dNetAmount = ProdItem.lValue / 100.0;
                    var dPrice = dNetAmount + dTaxAmt;
                    SDOHelper.Write(StockItem, "QTY_ORDER", nQty);
                    SDOHelper.Write(StockItem, "UNIT_PRICE", dPrice);
                    SDOHelper.Write(StockItem, "NET_AMOUNT", dNetAmount);
                    SDOHelper.Write(StockItem, "TAX_AMOUNT", dTaxAmt);
                    SDOHelper.Write(StockItem, "UNIT_OF_SALE", "");
                    SDOHelper.Write(StockItem, "FULL_NET_AMOUNT", dNetAmount);
                    SDOHelper.Write(StockItem, "TAX_CODE", nTaxCode);
                    SDOHelper.Write(StockItem, "TAX_RATE", dTaxRate);
                    bRecordsProcessed = true;
                }
                // Update is called only when at least one line was added. On failure a
                // FailedToPostEODSales error is recorded against the reserved number.
                if (bRecordsProcessed) {
                    if (Post.Update()) {
                        m_Results.New_Invoice(nInvNum);
                    }
                    else {
                        m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, nInvNum, 0, 0);
                        nInvNum = 0;
                    }
                }
                #endregion
            }
            catch (System.Exception e) {
                // Any Sage or cast exception abandons this invoice and is recorded with its
                // message. The progress bar is still hidden afterwards.
                m_Results.New_Exception("POST EOD SALES [AS INV] FAILED WITH ERROR:", e.Message);
            }
            if (m_Info != null) {
                m_Info.Progress_SetVisible(false);
            }
        }
                
        /// <summary>
        /// Posts one Sage transaction for each fixed total of the sequence whose value is nonzero.
        /// Each transaction has a single split, carries no tax, and records a payment or an error
        /// per total.
        /// </summary>
        private void PostEODFinancials(int nSequenceNumber, InvoiceStruct PostHeader) {
            if (!this.Connect_Sage()) { return; }
            try {
                #region POST EOD FINANCIALS
                var FixedTotal = new InvoiceItemStruct { };
                while (m_SageDB.SageGetNextEODFixedTotal(ref FixedTotal)) {
                    // Zero totals are skipped, so they produce neither a transaction nor an error.
                    if (FixedTotal.lValue != 0) {
                        var Post = (SageDataObject170.TransactionPost)m_oWS.CreateObject("TransactionPost");
                        SDOHelper.Write(Post.Header, "DATE", DateTime.Today);
                        if (m_Config.m_bUsePollingDate) {
                            if (PostHeader.szDate.Length != 0) { // Only possible to assign a date if we have one!
                                SDOHelper.Write(Post.Header, "DATE", PostHeader.szDate);
                            }
                        }
                        SDOHelper.Write(Post.Header, "POSTED_DATE", DateTime.Today);
                        SDOHelper.Write(Post.Header, "DETAILS", FixedTotal.szItemText);
                        SDOHelper.Write(Post.Header, "INV_REF", "SEQ" + nSequenceNumber);
                        // The same Sage code serves as the header bank code and as the split's
                        // nominal code.
                        SDOHelper.Write(Post.Header, "BANK_CODE", FixedTotal.szSageCode);
                        // With a sales account configured, the total is posted against that
                        // account as type 4. Without one, the sign of the value picks between
                        // types 16 and 15.
                        if (m_Config.m_szSage_AccForSales != "") {
                            SDOHelper.Write(Post.Header, "ACCOUNT_REF", m_Config.m_szSage_AccForSales);
                            SDOHelper.Write(Post.Header, "TYPE", (byte)4);
                        }
                        else {
                            if (FixedTotal.lValue < 0) {
                                SDOHelper.Write(Post.Header, "TYPE", (byte)16); // Bank Pymnt
                            }
                            else {
                                SDOHelper.Write(Post.Header, "TYPE", (byte)15); // Bank Rec
                            }
                        }
                        // Payment / Receipt from Sales Ledger is Tax Excl. Net=Total, Tax=0
                        var Split = (SageDataObject170.SplitData)SDOHelper.Add(Post.Items);
                        // The amount is always positive, and the direction comes from TYPE; lValue
                        // -1550 gives 15.50.
                        double dNetAmount = Math.Abs(FixedTotal.lValue) / 100.0;
                        // Type, date and details are copied from the header, so the split always
                        // matches the header, including a polling date that replaced today.
                        SDOHelper.Write(Split, "TYPE", SDOHelper.Read(Post.Header, "TYPE"));
                        SDOHelper.Write(Split, "NOMINAL_CODE", FixedTotal.szSageCode);
                        SDOHelper.Write(Split, "TAX_CODE", (short)9);
                        SDOHelper.Write(Split, "NET_AMOUNT", dNetAmount);
                        SDOHelper.Write(Split, "TAX_AMOUNT", (double)0);
                        SDOHelper.Write(Split, "DATE", (DateTime)SDOHelper.Read(Post.Header, "DATE"));
                        SDOHelper.Write(Split, "DETAILS", (string)SDOHelper.Read(Post.Header, "DETAILS"));
                        // A failed Update records an error and the loop continues with the next
                        // total.
                        if (Post.Update()) {
                            m_Results.New_Payment();
                        }
                        else {
                            m_Results.New_Error((int)DBG_CODE.FailedToPostSalesItem, 0, 0, FixedTotal.szItemText, FixedTotal.szSageCode);
                        }
                    }
                }
                #endregion
            }
            catch (System.Exception e) {
                m_Results.New_Exception("POST FINANCIALS FAILED WITH ERROR:", e.Message);
            }
        }
        
        /// <summary>
        /// Posts each department row of the sequence as its own nominal transaction, with zero tax
        /// on the split. The row taxes are summed and posted afterwards as one extra transaction.
        /// </summary>
        private void PostEODSalesAsJournalAdjustments(int nSequenceNumber, InvoiceStruct PostHeader) {
            if (!this.Connect_Sage()) { return; }
            try {
            #region POST AS JOURNAL ADJUSTMENT
            var Prod = new InvoiceItemStruct { };
            Boolean bRecordsProcessed = false;
            SageDataObject170.SplitData Split;
            Int32 nTaxCode;
            String szVatRate;
            Double dNetAmount, dTaxTot = 0;
            SageDataObject170.TransactionPost Post;
            SageDataObject170.ControlData Control;

            // Control data is read once, before the loop, and each row reads its tax rate from it.
            Control = (SageDataObject170.ControlData)m_oWS.CreateObject("ControlData");
            Control.Read(1);

            while (m_SageDB.SageGetNextEODDept(ref Prod)) {
                String szSageCode = Prod.szSageCode;
                // Rows without a Sage code are skipped before their tax is added, so their tax
                // never reaches dTaxTot.
                if (szSageCode == "") {
                    m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, 0, 0, Prod.szItemText, 0);
                    continue;
                }
                nTaxCode = 9;
                // The code chosen here is written on the split. An nTax of 11 or more falls back
                // to code 9, as in the invoice path.
                if (Prod.nTax < 11) { nTaxCode = m_Config.SageTaxCodes[Prod.nTax]; }
                // Get Tax Rate from Sage
                szVatRate = "T" + nTaxCode + "_RATE";
                var dTaxRate = (double)SDOHelper.Read(Control, szVatRate);
                Double dTaxAmt = Prod.lTaxAmt / 100.0;
                // Accumulates the tax across rows, for example 200 and -50 cents give 1.50.
                dTaxTot += dTaxAmt;
                dNetAmount = Prod.lValue / 100.0;
                Post = (SageDataObject170.TransactionPost)m_oWS.CreateObject("TransactionPost");
                // A negative net value is posted as type 15 and any other value as type 16, always
                // with the absolute amount.
                if (dNetAmount < 0) {
                    SDOHelper.Write(Post.Header, "TYPE", (byte)15);
                }
                else {
                    SDOHelper.Write(Post.Header, "TYPE", (byte)16);
                }
                dNetAmount = Math.Abs(dNetAmount);
                SDOHelper.Write(Post.Header, "DATE", DateTime.Today);
                if (m_Config.m_bUsePollingDate) {
                    if (PostHeader.szDate.Length != 0) { // Only possible to assign a date if we have one!
                        SDOHelper.Write(Post.Header, "DATE", PostHeader.szDate);
                    }
                }
                SDOHelper.Write(Post.Header, "POSTED_DATE", DateTime.Today);
                SDOHelper.Write(Post.Header, "DETAILS", m_Config.m_szDetails_Sales);
                SDOHelper.Write(Post.Header, "INV_REF", "SEQ" + nSequenceNumber);
                Split = (SageDataObject170.SplitData)SDOHelper.Add(Post.Items);
                SDOHelper.Write(Split, "TYPE", SDOHelper.Read(Post.Header, "TYPE"));
                SDOHelper.Write(Split, "NOMINAL_CODE", szSageCode);
                SDOHelper.Write(Split, "TAX_CODE", (short)nTaxCode);
                SDOHelper.Write(Split, "NET_AMOUNT", dNetAmount);
                SDOHelper.Write(Split, "TAX_AMOUNT", (double)0);
                SDOHelper.Write(Split, "DATE", (DateTime)SDOHelper.Read(Post.Header, "DATE"));
                SDOHelper.Write(Split, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                SDOHelper.Write(Split, "DETAILS", Prod.szItemText);
                // A failed Update records an error, but the row still counts as processed. The
                // loop moves on to the next row.
                if (!Post.Update()) {
                    m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                }
                bRecordsProcessed = true;
                Post = null;
                Split = null;
            }
            if (bRecordsProcessed) {
                // Add Tax as Nom Adj.
                if (dTaxTot != 0) {
                    Post = (SageDataObject170.TransactionPost)m_oWS.CreateObject("TransactionPost");
                    if (dTaxTot < 0) {
                        SDOHelper.Write(Post.Header, "TYPE", (byte)15);
                    }
                    else {
                        SDOHelper.Write(Post.Header, "TYPE", (byte)16);
                    }
                    dTaxTot = Math.Abs(dTaxTot);
                    SDOHelper.Write(Post.Header, "DATE", DateTime.Today);
                    if (m_Config.m_bUsePollingDate) {
                        if (PostHeader.szDate.Length != 0) { // Only possible to assign a date if we have one!
                            SDOHelper.Write(Post.Header, "DATE", PostHeader.szDate);
                        }
                    }
                    SDOHelper.Write(Post.Header, "POSTED_DATE", DateTime.Today);
                    SDOHelper.Write(Post.Header, "DETAILS", m_Config.m_szDetails_Sales);
                    SDOHelper.Write(Post.Header, "INV_REF", "SEQ" + nSequenceNumber);

                    Split = (SageDataObject170.SplitData)SDOHelper.Add(Post.Items);

                    SDOHelper.Write(Split, "TYPE", SDOHelper.Read(Post.Header, "TYPE"));
                    SDOHelper.Write(Split, "NOMINAL_CODE", "2200");
                    SDOHelper.Write(Split, "TAX_CODE", (short)1);
                    SDOHelper.Write(Split, "NET_AMOUNT", dTaxTot);
                    SDOHelper.Write(Split, "TAX_AMOUNT", (double)0);
                    SDOHelper.Write(Split, "DATE", (DateTime)SDOHelper.Read(Post.Header, "DATE"));
                    SDOHelper.Write(Split, "DETAILS", "Tax");
                    if (!Post.Update()) {
                        m_Results.New_Error((int)DBG_CODE.FailedToPostEODSales, 0, 0, 0, 0);
                    }
                }

                // Recorded once per sequence that had at least one row with a Sage code, with 0 as
                // the invoice number.
                m_Results.New_Invoice(0);
            }
            #endregion
            }
            catch (System.Exception e) {
                // An exception stops the remaining rows and the tax posting. Any transactions
                // already updated stay posted.
                m_Results.New_Exception("POST EOD SALES [AS JA] FAILED WITH ERROR:", e.Message);
            }
        }
        
        /// <summary>
        /// Posts the pending customer-account invoices of one branch. Each invoice read is flagged
        /// in the source database with either its new Sage invoice number or a marker value,
        /// whatever the outcome.
        /// </summary>
        public void Post_CustAccSales(int nBranchID) {
            if (!m_Config.m_bInitRun) {
                this.InitSettings();
                if (!m_Config.m_bInitRun) {
                    return;
                }
            }
            // Unlike DoPostEODSalesToSage, this path does not write m_bErrors back to the source
            // database.
            m_Config.m_bErrors = false;
            if (m_Info != null) {
                m_Info.SetMessageText("Connect to EvdeVan TMS");
            }

            int nCustInvoices = m_SageDB.NumberOfPendingInvoices(nBranchID);
            // -1 from the count means the source database could not be read, and nothing is
            // posted.
            if (nCustInvoices == -1) { // Result is error code
                m_Results.New_Error((int)DBG_CODE.TMSConnectionFailed, 0, 0, 0, 0);
                return;
            }
            if (nCustInvoices == 0) { // Result is nothing to post
                if (m_Info != null) {
                    m_Info.SetMessageText("No Invoices to Process");
                }
                Results.AddToLog("NO CUSTOMER ACCOUNT INVS TO PROCESS");
                // Pauses two seconds so the "No Invoices to Process" message stays readable when a
                // progress window is showing.
                System.Threading.Thread.Sleep(2000);
                return;
            }
            if (m_Info != null) {
                m_Info.Progress_SetMax(nCustInvoices);
                m_Info.Progress_SetPos(0);
                m_Info.Progress_SetVisible();
                m_Info.SetMessageText("Processing Invoices");
            }
            var CustInvoice = new InvoiceStruct { };
            while (m_SageDB.SageGetNextInvoice(ref CustInvoice)) {
                // An invoice whose customer has no Sage reference is flagged with NoSageRefInvoice
                // and recorded as an error, without going to Sage.
                if (CustInvoice.szSageRef == "") { // No Sage Ref for Account
                    m_SageDB.FlagInvoiceAsPosted(Defines.NoSageRefInvoice);
                    m_Results.New_Error((int)DBG_CODE.CustomerSageCodeMissing, CustInvoice.lCustHeaderID, 0, CustInvoice.nCustomerNumber, 0);
                }
                else {
                    // NewCustomerInvoice returns the Sage invoice number, or 0 on any failure. A
                    // failure is flagged as FailedInvoice so the invoice is still marked.
                    int NewInvoiceResult = NewCustomerInvoice(CustInvoice);
                    if (NewInvoiceResult != 0) {
                        m_SageDB.FlagInvoiceAsPosted(NewInvoiceResult);
                    }
                    else {
                        m_SageDB.FlagInvoiceAsPosted(Defines.FailedInvoice);
                    }
                }
                if (m_Info != null) {
                    m_Info.Progess_Step();
                }
            }
        }
        
        /// <summary>
        /// Creates one Sage invoice for a customer invoice and returns its number. It returns 0
        /// when Sage cannot be reached, the account is missing, Update fails or an exception
        /// occurs.
        /// </summary>
        private int NewCustomerInvoice(InvoiceStruct Invoice) {
            if (!this.Connect_Sage()) { return 0; }
            int nInvNum = 0;
            try {
                #region NEW CUSTOMER INVOICE
                var Sales = (SageDataObject170.SalesRecord)m_oWS.CreateObject("SalesRecord");
                var Post = (SageDataObject170.InvoicePost)m_oWS.CreateObject("InvoicePost");
                var Stock = (SageDataObject170.StockRecord)m_oWS.CreateObject("StockRecord");
                var Control = (SageDataObject170.ControlData)m_oWS.CreateObject("ControlData");
                Control.Read(1);
                var Setup = (SageDataObject170.SetupData)m_oWS.CreateObject("SetupData");
                Setup.Read(1);


                Post.Type = SageDataObject170.InvoiceType.sdoIV;
                // The number is reserved before the account lookup, so a missing account still
                // uses up a number.
                nInvNum = Post.GetNextNumber();
                SDOHelper.Write(Post.Header, "INVOICE_NUMBER", nInvNum);
                SDOHelper.Write(Sales, "ACCOUNT_REF", Invoice.szSageRef);
                if (!Sales.Find(false)) {
                    m_Results.New_Error((int)DBG_CODE.SageAccountNotFound, Invoice.lCustHeaderID, 0, Invoice.szSageRef, 0);
                    return 0;
                }

                SDOHelper.Write(Post.Header, "ACCOUNT_REF", (string)SDOHelper.Read(Sales, "ACCOUNT_REF"));
                SDOHelper.Write(Post.Header, "NAME", (string)SDOHelper.Read(Sales, "NAME"));
                SDOHelper.Write(Post.Header, "ADDRESS_1", (string)SDOHelper.Read(Sales, "ADDRESS_1"));
                SDOHelper.Write(Post.Header, "ADDRESS_2", (string)SDOHelper.Read(Sales, "ADDRESS_2"));
                SDOHelper.Write(Post.Header, "ADDRESS_3", (string)SDOHelper.Read(Sales, "ADDRESS_3"));
                SDOHelper.Write(Post.Header, "ADDRESS_4", (string)SDOHelper.Read(Sales, "ADDRESS_4"));
                SDOHelper.Write(Post.Header, "ADDRESS_5", (string)SDOHelper.Read(Sales, "ADDRESS_5"));
                SDOHelper.Write(Post.Header, "CUST_TEL_NUMBER", (string)SDOHelper.Read(Sales, "TELEPHONE"));
                SDOHelper.Write(Post.Header, "CONTACT_NAME", (string)SDOHelper.Read(Sales, "CONTACT_NAME"));

                Int32 nHeaderTaxCode = (Int16)SDOHelper.Read(Sales, "DEF_TAX_CODE");
                Boolean bOverrideTaxCodes = ((sbyte)SDOHelper.Read(Sales, "OVERRIDE_PRODUCT_TAX") == 1);

                SDOHelper.Write(Post.Header, "GLOBAL_TAX_CODE", (Int16)nHeaderTaxCode);
                // Date, clerk name and sale ID come straight from the source invoice, and the date
                // is used without checking it.
                SDOHelper.Write(Post.Header, "INVOICE_DATE", Invoice.szDate);
                SDOHelper.Write(Post.Header, "NOTES_1", "");
                SDOHelper.Write(Post.Header, "NOTES_2", "");
                SDOHelper.Write(Post.Header, "NOTES_3", "");
                SDOHelper.Write(Post.Header, "TAKEN_BY", Invoice.szClerkName);
                SDOHelper.Write(Post.Header, "ORDER_NUMBER", Invoice.lSaleID);
                SDOHelper.Write(Post.Header, "PAYMENT_REF", "");
                SDOHelper.Write(Post.Header, "GLOBAL_NOM_CODE", "");
                SDOHelper.Write(Post.Header, "GLOBAL_DETAILS", "");
                SDOHelper.Write(Post.Header, "INVOICE_TYPE_CODE", (byte)0);
                SDOHelper.Write(Post.Header, "PAYMENT_TYPE", (byte)4);
                
                SageDataObject170.InvoiceItem StockItem;
                int nRecordReturn, nTotalCents = 0;
                var ProdItem = new InvoiceItemStruct { };

                // Loops until Ret_EOF. Rows returned as Ret_ITEMERROR are skipped without
                // recording anything.
                while ((nRecordReturn = m_SageDB.SageGetNextInvoiceItem(ref ProdItem)) != Defines.Ret_EOF) { // -2 means end of list
                    if (nRecordReturn == Defines.Ret_ITEMERROR) { // Error
                        continue;
                    }
                    // Only rows from the PLU file become invoice lines; rows from any other file
                    // are passed over.
                    if (ProdItem.nFile == (int)icrCloudStar.DBG_FILE.DBG_FILE_PLU) {      // Item from STOCK
                        String szSageCode = ProdItem.szSageCode;
                        if (szSageCode == "") {
                            m_Results.New_Error((int)DBG_CODE.ItemSageCodeMissing, Invoice.lCustHeaderID, nInvNum, ProdItem.nRecord, 0);
                            continue;
                        }
                        SDOHelper.Write(Stock, "STOCK_CODE", szSageCode);
                        if (!Stock.Find(false)) {
                            m_Results.New_Error((int)DBG_CODE.StockItemNotFound, Invoice.lCustHeaderID, nInvNum, szSageCode, 0);
                            continue;
                        }
                        
                        StockItem = (SageDataObject170.InvoiceItem)SDOHelper.Add(Post.Items);
                        SDOHelper.Write(StockItem, "STOCK_CODE", (string)SDOHelper.Read(Stock, "STOCK_CODE"));
                        SDOHelper.Write(StockItem, "DESCRIPTION", ProdItem.szItemText);
                        SDOHelper.Write(StockItem, "NOMINAL_CODE", (string)SDOHelper.Read(Stock, "NOMINAL_CODE"));
                        SDOHelper.Write(StockItem, "DEPT_NUMBER", (Int16)SDOHelper.Read(Stock, "DEPT_NUMBER"));
                        SDOHelper.Write(StockItem, "UNIT_OF_SALE", (string)SDOHelper.Read(Stock, "UNIT_OF_SALE"));
                        if (m_Config.m_nDeptNumber != 0) {
                            SDOHelper.Write(StockItem, "DEPT_NUMBER", m_Config.m_nDeptNumber);
                        }

                        // Tax code selection matches the EOD invoice path: account override first,
                        // then SageTaxCodes[nTax] for nTax below 11, else code 9.
                        Int32 nTaxCode = 9;
                        if (bOverrideTaxCodes) {
                            nTaxCode = nHeaderTaxCode;
                        }
                        else {
                            if (ProdItem.nTax < 11) {
                                nTaxCode = m_Config.SageTaxCodes[ProdItem.nTax];
                            }
                        }
                        // Get Tax Rate from Sage
                        var szVatRate = "T" + nTaxCode + "_RATE";
                        var dTaxRate = (double)SDOHelper.Read(Control, szVatRate);
                        // Here the quantity comes from the row. The unit price is still net plus
                        // tax of the row, in the same way as in the EOD path.
                        Int32 nQty = ProdItem.lQty;
                        Double dTaxAmt = ProdItem.lTaxAmt / 100.0;
                        Double dNetAmount = ProdItem.lValue / 100.0;
                        Double dPrice = dNetAmount + dTaxAmt;
                        
                        SDOHelper.Write(StockItem, "QTY_ORDER", nQty);
                        SDOHelper.Write(StockItem, "UNIT_PRICE", dPrice);
                        SDOHelper.Write(StockItem, "NET_AMOUNT", dNetAmount);
                        SDOHelper.Write(StockItem, "TAX_AMOUNT", dTaxAmt);
                        SDOHelper.Write(StockItem, "UNIT_OF_SALE", "");
                        SDOHelper.Write(StockItem, "FULL_NET_AMOUNT", dNetAmount);
                        SDOHelper.Write(StockItem, "TAX_CODE", nTaxCode);
                        SDOHelper.Write(StockItem, "TAX_RATE", dTaxRate);
                        // Keeps the invoice total in whole cents for the check after posting; net
                        // 10.00 plus tax 2.00 adds 1200.
                        nTotalCents += (Int32)Math.Round((dNetAmount + dTaxAmt) * 100);
                    }
                }
                // Update runs even when no line was added. A line-less invoice therefore depends
                // on Sage's own handling.
                if (Post.Update()) {
                    // The posted total is compared with the negated lAccAdj. With 1200 cents
                    // posted and lAccAdj -1200, they match and no warning is raised. A mismatch
                    // only warns; the invoice stays posted.
                    if (nTotalCents != -Invoice.lAccAdj) {
                        m_Results.New_Warning((int)DBG_CODE.SageInvoiceTotalMismatch, Invoice.lCustHeaderID, nInvNum, nTotalCents/100.0, -Invoice.lAccAdj/100.0);
                    }
                    m_Results.New_CustomerInvoice(nInvNum);
                }
                else {
                    m_Results.New_Error((int)DBG_CODE.FailedToPostCustomerInvoice, Invoice.lCustHeaderID, nInvNum, 0, 0);
                    nInvNum = 0;
                }
                #endregion
            }
            catch (System.Exception e) {
                m_Results.New_Exception("NEW CUSTOMER INV FAILED WITH ERROR:", e.Message);
                nInvNum = 0;
            }
            return nInvNum;
        }

        /// <summary>
        /// Opens and closes a Sage connection to check the settings. It returns false without
        /// trying Sage unless settings were already loaded.
        /// </summary>
        public Boolean TestConnection() {
            if (!m_Config.m_bInitRun) {
                if (m_Config.m_bDisplayMessages) {
                    MessageBox.Show("Failed to connect to TMS");
                }
                return false;
            }
            Boolean bSuccess = this.Connect_Sage();
            // Disconnects straight away, so a later posting call opens a new connection.
            this.Disconnect_Sage();
            SetForegroundWindow(this.Handle);
            if (bSuccess && m_Config.m_bDisplayMessages) {
                MessageBox.Show("Succesfully connected");
            }
            return bSuccess;
        }

        /// <summary>
        /// Centres the form on the configured start point when the coordinate is not negative; X
        /// 500 with a form width of 220 gives Left 390.
        /// </summary>
        private void fmMain_Shown(object sender, EventArgs e) {
            if (m_Config.m_nStartXPos >= 0) {
                this.Left = m_Config.m_nStartXPos - this.Width / 2;
            }
            if (m_Config.m_nStartYPos >= 0) {
                this.Top = m_Config.m_nStartYPos - this.Height / 2;
            }
        }

        private void TestButton_Click(object sender, EventArgs e) {
            TestConnection();
        }

        /// <summary>
        /// Posts customer-account sales for branch ID 2, then shows the results if messages are
        /// enabled.
        /// </summary>
        private void PostAccountSalesButton_Click(object sender, EventArgs e) {
            Post_CustAccSales(2);
            HandleResults();
        }

        /// <summary>
        /// Results are shown only when messages are enabled, so command-line runs can stay silent.
        /// </summary>
        public void HandleResults() {
            if (m_Config.m_bDisplayMessages){
                m_Results.DisplayResults();
            }
        }

        #region Sage Connection
        /// <summary>
        /// Creates the engine, adds a workspace, selects the configured company and connects with
        /// the stored user, password and workspace name. Only full success sets m_bSageConnected.
        /// Failures are recorded and return false, leaving the flag unset so the next call tries
        /// again.
        /// </summary>
        private bool Connect_Sage() {
            if (m_bSageConnected) { 
                return true;
            }

            if (m_Info != null) {
                m_Info.SetMessageText("Connect to Sage");
            }

            try {
                m_oSDO = new SDOEngineClass();
                m_oWS = (WorkSpace)((IWorkspaces)m_oSDO.Workspaces).Add("TMS");
                var szDBPath = m_oSDO.SelectCompany(m_Config.m_szCompany);
                // An empty path means SelectCompany failed. The Sage error is recorded, shown when
                // messages are on, and the connected flag stays false.
                if (szDBPath == "") {
                    m_Results.New_Exception("Connect to Sage failed with error:", ((ISDOError)m_oSDO.LastError).Text);
                    if (m_Config.m_bDisplayMessages) {
                        MessageBox.Show(((ISDOError)m_oSDO.LastError).Text, "");
                    }
                    return false;
                }
                // Connects to the data path that SelectCompany returned, rather than to
                // m_szCompany directly.
                m_oWS.Connect(szDBPath, m_Config.m_szSage_User, m_Config.m_szSage_Password, m_Config.m_szSage_Workspace);
            }
            catch (System.Exception err) {
                m_Results.New_Exception("Connect to Sage failed with error:", err.Message);
                if (m_Config.m_bDisplayMessages) {
                    MessageBox.Show("Connect to Sage failed with the Following Error: \n\n" + err.Message, "Error!");
                }
                return false;
            }

            // The progress window shows "Connected" only after Connect succeeded without throwing.
            if (m_Info != null) {
                m_Info.SetMessageText("Connected");
            }
            m_bSageConnected = true;

            return true;
        }

        /// <summary>
        /// Does nothing when no connection is open. Errors from Disconnect are ignored, so the flag
        /// is always cleared and Cleanup can finish.
        /// </summary>
        private void Disconnect_Sage() {
            if (!m_bSageConnected) { 
                return; 
            }
            try {
                m_oWS.Disconnect();
            }
            catch (System.Exception) {
            }
            m_bSageConnected = false;
        }
        #endregion
    }
}
