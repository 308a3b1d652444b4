namespace SageLink
{
    /// <summary>
    /// The settings of one run: read from the TMS by InitSettings, and the display and window
    /// position options from the command line.
    /// </summary>
    public class Config
    {
        public string m_szSage_AccForSales = "";
        public string m_szCompany = "";
        public string m_szSage_User = "";
        public string m_szSage_Password = "";
        public string m_szSage_Workspace = "";
        public string m_szDetails_Sales = "";
        public string m_szDetails_Payment = "";
        public string m_szDBPath = "";
        public string m_szDisplayName = "";
        public string m_szFromEmail = "";
        public string m_szToEmail = "";
        public string m_szSMTPServer = "";
        public string m_szSMTPUser = "";
        public string m_szSMTPPassword = "";
        public int m_nSMTPPort = 0;
        public short m_nDeptNumber = 0;
        public short[] SageTaxCodes = new short[11];

        public bool m_bPostGroups = false;
        public bool m_bPostFinancials = false;
        public bool m_bUsePollingDate = false;
        public bool m_bPostEODSales = false;
        public bool m_bPostCustAccs = false;
        public bool m_bEmailResult = false;
        public bool m_bEmailOnlyErrors = false;

        public bool m_bCalledByCommand = false;
        public bool m_bDisplayMessages = false;
        public bool m_bInitRun = false;
        public bool m_bErrors = false;

        // A negative position keeps the default placement of the windows.
        public int m_nStartXPos = -1;
        public int m_nStartYPos = -1;
    }
}
