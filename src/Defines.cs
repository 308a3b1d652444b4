/*
 * Holds the shared compile-time constants: setting key strings, sales invoice status strings,
 * export return codes, the log file name and two marker invoice numbers. It also holds enums for
 * product versions, result codes and item file numbers.
 */
using System.Linq;

namespace SageLink
{
    /// <summary>
    /// Global definitions
    /// </summary>
    static class Defines
    {
        /// <summary>
        /// Each value is the text used to look up a setting, so editing a string changes which
        /// setting is read; for example PostFins maps to POSTFINANCIALS.
        /// </summary>
        public const string PostGroups = "POSTGROUPS";
        public const string AccForSales = "ACCFORSALES";
        public const string SageCoPath = "SAGECOPATH";
        public const string PostFins = "POSTFINANCIALS";
        public const string TaxRate = "TAXRATE";
        public const string SageUser = "SAGEUSER";
        public const string SagePassword = "SAGEPASSWORD";
        public const string UsePollingDate = "USEPOLLINGDATE";
        public const string DetailsSales = "DETAILSSALES";
        public const string DetailsPayment = "DETAILSPAYMENT";
        public const string DeptNumber = "DEPTNUMBER";
        public const string EODSales = "POSTEODSALES";
        public const string CustAccs = "POSTCUSTACCS";
        public const string DataPath = "DATAPATH";
        public const string DisplayName = "DISPLAYNAME";
        public const string FromEmail = "FROMEMAIL";
        public const string ToEmail = "TOEMAIL";
        public const string SMTPServer = "SMTPSERVER";
        public const string SMTPPort = "SMTPPORT";
        public const string SMTPUser = "SMTPUSER";
        public const string SMTPPassword = "SMTPPASSWORD";
        public const string EmailResult = "EMAILRESULTS";
        public const string EmailOnlyErrors = "EMAILONLYERRORS";

        // Sales Invoice statuses
        public const string SAGESTS_NEW = "NEW";
        public const string SAGESTS_PENDING = "PENDING";
        public const string SAGESTS_POSTED = "POSTED";

        // Return code from export
        public const int Ret_OK = 0;
        /// <summary>
        /// Success is zero and the other two codes are distinct negatives, so only the exact value
        /// tells end of data from an item error.
        /// </summary>
        public const int Ret_ITEMERROR = -1;
        public const int Ret_EOF = -2;

        // The Log file name
        public const string LogFileName = "sage.log";


        /// <summary>
        /// These two markers differ by one and must stay distinct from each other and from any real
        /// invoice number.
        /// </summary>
        public const int NoSageRefInvoice = 99999999;
        public const int FailedInvoice = 99999998;
    }

    /// <summary>
    /// Sage versions, in the order of fmTest's version combo.
    /// </summary>
    public enum SAGE_VERSION
    {
        /// <summary>
        /// Values are implicit, 0 to 2 in declaration order, so inserting or reordering members
        /// shifts every later number.
        /// </summary>
        VERSION_2009,
        VERSION_2010,
        VERSION_2011
    }

    /// <summary>
    /// Result codes passed to Results.New_Error, and New_Warning for SageInvoiceTotalMismatch.
    /// </summary>
    public enum DBG_CODE
    {
        /// <summary>
        /// ItemSageCodeMissing and SageInvoiceTotalMismatch share 1, and FailedToPostEODSales and
        /// FailedToPostCustomerInvoice share 3, so a stored or compared number cannot tell these
        /// pairs apart.
        /// </summary>
        ItemSageCodeMissing = 1,
        SageInvoiceTotalMismatch = 1,
        StockItemNotFound = 2,
        FailedToPostEODSales = 3,
        FailedToPostCustomerInvoice = 3,
        SageAccountNotFound = 4,
        FailedToPostSalesItem = 5,
        ErrorOccurred = 6,
        CustomerSageCodeMissing = 7,
        TMSConnectionFailed = 8
    }
}

namespace icrCloudStar
{
    /// <summary>
    /// TMS file numbers of invoice items.
    /// </summary>
    public enum DBG_FILE
    {
        DBG_FILE_PLU = 1
    }
}
