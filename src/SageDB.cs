using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SageLink
{
    /// <summary>
    /// The TMS database, tms.db in the current directory: settings, the end-of-day sequences
    /// waiting to be posted and the customer account invoices. A database failure is written to
    /// sage.log and the method returns its failure value.
    /// </summary>
    public class SageDB
    {
        private SqliteConnection m_Connection;
        private int m_nSequence;
        private int m_nInvoice;
        private Queue<object[]> m_Depts;
        private Queue<object[]> m_FixedTotals;
        private Queue<object[]> m_Invoices;
        private Queue<object[]> m_InvoiceItems;

        /// <summary>
        /// Opens the existing tms.db; throws when it is missing.
        /// </summary>
        public void Init()
        {
            SQLitePCL.Batteries_V2.Init();
            m_Connection = new SqliteConnection("Data Source=tms.db;Mode=ReadWrite");
            m_Connection.Open();
        }

        public void Close()
        {
            if (m_Connection != null)
                m_Connection.Close();
        }

        /// <summary>
        /// Runs the SQL with args as @p0, @p1 ... and returns the rows, or null on failure.
        /// </summary>
        private Queue<object[]> Query(string szSql, params object[] args)
        {
            try
            {
                using (SqliteCommand command = m_Connection.CreateCommand())
                {
                    command.CommandText = szSql;
                    for (int i = 0; i < args.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, args[i]);
                    Queue<object[]> rows = new Queue<object[]>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Enqueue(row);
                        }
                    }
                    return rows;
                }
            }
            catch (Exception e)
            {
                Results.AddToLog("TMS DATABASE ERROR: " + e.Message);
                return null;
            }
        }

        private object GetSetting(byte[] key)
        {
            Queue<object[]> rows = Query("SELECT value FROM settings WHERE key = @p0", Encoding.ASCII.GetString(key));
            return (rows == null || rows.Count == 0) ? null : rows.Peek()[0];
        }

        /// <summary>
        /// User names and passwords (bSecret) are stored and returned as they are.
        /// </summary>
        public string GetString(byte[] key, byte[] szDefault, bool bSecret)
        {
            object value = GetSetting(key);
            return value == null ? Encoding.ASCII.GetString(szDefault) : Convert.ToString(value);
        }

        public bool GetBool(byte[] key, bool bDefault)
        {
            object value = GetSetting(key);
            return value == null ? bDefault : Convert.ToInt32(value) != 0;
        }

        public int GetInt(byte[] key, int nDefault)
        {
            object value = GetSetting(key);
            return value == null ? nDefault : Convert.ToInt32(value);
        }

        /// <summary>
        /// The oldest sequence with no posting result; branch 0 when none is left.
        /// </summary>
        public unsafe bool GetNextSequenceNumber(int* nSeqNumber, int* nBranchID)
        {
            Queue<object[]> rows = Query("SELECT seq, branch FROM sequences WHERE result IS NULL ORDER BY seq LIMIT 1");
            if (rows == null)
                return false;
            object[] row = rows.Count == 0 ? new object[] { 0, 0 } : rows.Peek();
            *nSeqNumber = m_nSequence = Convert.ToInt32(row[0]);
            *nBranchID = Convert.ToInt32(row[1]);
            return true;
        }

        /// <summary>
        /// Stores the result on the sequence last returned by GetNextSequenceNumber.
        /// </summary>
        public bool SetPostingResult(bool bErrors, byte[] szMessage)
        {
            return Query("UPDATE sequences SET result = @p0, message = @p1 WHERE seq = @p2", bErrors ? 1 : 0, Encoding.ASCII.GetString(szMessage), m_nSequence) != null;
        }

        /// <summary>
        /// Selects the sequence's department sales (per department group and tax index with
        /// bPostGroups) and fixed totals, and fills the header's date and record counts.
        /// </summary>
        public bool SageSetSequenceNumberFilter(int nSeqNumber, int nBranchID, bool bPostGroups, ref InvoiceStruct PostHeader)
        {
            m_Depts = Query(bPostGroups
                ? "SELECT IFNULL(g.sage_code, ''), g.name, s.tax, SUM(s.qty), SUM(s.value), SUM(s.tax_amt) FROM dept_sales s JOIN departments d ON d.dept = s.dept JOIN dept_groups g ON g.grp = d.grp WHERE s.seq = @p0 GROUP BY g.grp, s.tax ORDER BY g.grp, s.tax"
                : "SELECT IFNULL(d.sage_code, ''), d.name, s.tax, s.qty, s.value, s.tax_amt FROM dept_sales s JOIN departments d ON d.dept = s.dept WHERE s.seq = @p0 ORDER BY s.dept, s.tax", nSeqNumber);
            m_FixedTotals = Query("SELECT IFNULL(sage_code, ''), name, 0, 0, value, 0 FROM fixed_totals WHERE seq = @p0 ORDER BY rowid", nSeqNumber);
            Queue<object[]> rows = Query("SELECT strftime('%d/%m/%Y', date) FROM sequences WHERE seq = @p0 AND branch = @p1", nSeqNumber, nBranchID);
            PostHeader.szDate = (rows == null || rows.Count == 0) ? "" : Convert.ToString(rows.Peek()[0]);
            PostHeader.nDeptRecs = m_Depts == null ? 0 : m_Depts.Count;
            PostHeader.nFixedRecs = m_FixedTotals == null ? 0 : m_FixedTotals.Count;
            return m_Depts != null && m_FixedTotals != null && rows != null;
        }

        /// <summary>
        /// Takes the next row (Sage code, text, tax index, quantity, value, tax amount) into item
        /// and returns it; null after the last.
        /// </summary>
        private static object[] GetNextItem(Queue<object[]> rows, ref InvoiceItemStruct item)
        {
            if (rows == null || rows.Count == 0)
                return null;
            object[] row = rows.Dequeue();
            item.szSageCode = Convert.ToString(row[0]);
            item.szItemText = Convert.ToString(row[1]);
            item.nTax = Convert.ToInt32(row[2]);
            item.lQty = Convert.ToInt32(row[3]);
            item.lValue = Convert.ToInt32(row[4]);
            item.lTaxAmt = Convert.ToInt32(row[5]);
            return row;
        }

        public bool SageGetNextEODDept(ref InvoiceItemStruct item)
        {
            return GetNextItem(m_Depts, ref item) != null;
        }

        public bool SageGetNextEODFixedTotal(ref InvoiceItemStruct item)
        {
            return GetNextItem(m_FixedTotals, ref item) != null;
        }

        /// <summary>
        /// Marks the branch's new customer account invoices as pending and selects them; returns
        /// how many are pending, or -1 on failure.
        /// </summary>
        public int NumberOfPendingInvoices(int nBranchID)
        {
            m_Invoices = Query("UPDATE invoices SET status = @p1 WHERE branch = @p0 AND status = @p2; " +
                "SELECT i.id, IFNULL(c.sage_ref, ''), i.customer, i.sale_id, i.clerk, strftime('%d/%m/%Y', i.date), i.time, i.total FROM invoices i LEFT JOIN customers c ON c.customer = i.customer WHERE i.branch = @p0 AND i.status = @p1 ORDER BY i.id",
                nBranchID, Defines.SAGESTS_PENDING, Defines.SAGESTS_NEW);
            return m_Invoices == null ? -1 : m_Invoices.Count;
        }

        public bool SageGetNextInvoice(ref InvoiceStruct Invoice)
        {
            if (m_Invoices == null || m_Invoices.Count == 0)
                return false;
            object[] row = m_Invoices.Dequeue();
            Invoice.lCustHeaderID = m_nInvoice = Convert.ToInt32(row[0]);
            Invoice.szSageRef = Convert.ToString(row[1]);
            Invoice.nCustomerNumber = Convert.ToInt32(row[2]);
            Invoice.lSaleID = Convert.ToInt32(row[3]);
            Invoice.szClerkName = Convert.ToString(row[4]);
            Invoice.szDate = Convert.ToString(row[5]);
            Invoice.szTime = Convert.ToString(row[6]);
            Invoice.lSaleTotal = Convert.ToInt32(row[7]);
            Invoice.lAccAdj = -Invoice.lSaleTotal;
            m_InvoiceItems = Query("SELECT IFNULL(p.sage_code, ''), IFNULL(p.name, ''), it.tax, it.qty, it.value, it.tax_amt, it.file, it.record, it.file = @p1 AND p.plu IS NULL " +
                "FROM invoice_items it LEFT JOIN plus p ON it.file = @p1 AND p.plu = it.record WHERE it.invoice = @p0 ORDER BY it.rowid", m_nInvoice, (int)icrCloudStar.DBG_FILE.DBG_FILE_PLU);
            return true;
        }

        /// <summary>
        /// The current invoice's next item; Ret_ITEMERROR for a PLU item whose PLU record is
        /// missing, Ret_EOF after the last.
        /// </summary>
        public int SageGetNextInvoiceItem(ref InvoiceItemStruct item)
        {
            object[] row = GetNextItem(m_InvoiceItems, ref item);
            if (row == null)
                return Defines.Ret_EOF;
            item.nFile = Convert.ToInt32(row[6]);
            item.nRecord = Convert.ToInt32(row[7]);
            return Convert.ToInt32(row[8]) != 0 ? Defines.Ret_ITEMERROR : Defines.Ret_OK;
        }

        /// <summary>
        /// Sets the current invoice to posted with its Sage invoice number (or a marker).
        /// </summary>
        public bool FlagInvoiceAsPosted(int nSageInvoice)
        {
            return Query("UPDATE invoices SET status = @p0, sage_invoice = @p1 WHERE id = @p2", Defines.SAGESTS_POSTED, nSageInvoice, m_nInvoice) != null;
        }
    }
}
