/*
 * Parses the command line and either opens the test window or runs one posting job against the
 * Sage version named first. Main checks the verb and options, then calls one of three version
 * methods that differ only in the form type they create. Each one writes the message and position
 * options into the form's Config, shows the form, and posts. It then calls HandleResults, Cleanup
 * and Close in that order.
 */
using System;
using System.Windows.Forms;

namespace SageLink
{
    static class Program
    {
        private const string Usage =
            "SageLink.exe\r\n" +
            "    the test window\r\n" +
            "SageLink.exe VERSION POST [/M] [/X=n] [/Y=n]\r\n" +
            "    post every pending end-of-day sequence\r\n" +
            "SageLink.exe VERSION ACCOUNTS BRANCH [/M] [/X=n] [/Y=n]\r\n" +
            "    post the branch's pending customer account invoices\r\n\r\n" +
            "VERSION is 2009, 2010 or 2011. /M shows messages and results, /X and /Y centre the windows on that point.";

        /// <summary>
        /// With no arguments the test window opens; otherwise one posting job runs for the Sage
        /// version named first.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 0)
            {
                Application.Run(new fmTest());
                return;
            }

            int nBranch = 0, nXPos = -1, nYPos = -1;
            bool bMessages = false;
            // ACCOUNTS counts only when a third argument parses as an integer branch. For example,
            // "2010 ACCOUNTS 3 /M" gives nBranch 3, and options are read from index 3. With "2010
            // ACCOUNTS x", bAccounts is false, and bValid fails because the verb is not POST.
            bool bAccounts = args.Length > 2 && args[1].ToUpper() == "ACCOUNTS" && int.TryParse(args[2], out nBranch);
            bool bValid = bAccounts || (args.Length > 1 && args[1].ToUpper() == "POST");
            // The loop stops at the first bad option because bValid is part of its condition. An
            // unknown switch or a non-integer value, as in "/X=abc", makes bValid false.
            for (int i = bAccounts ? 3 : 2; bValid && i < args.Length; i++)
            {
                string szOption = args[i].ToUpper();
                if (szOption == "/M")
                    bMessages = true;
                else if (szOption.StartsWith("/X="))
                    bValid = int.TryParse(szOption.Substring(3), out nXPos);
                else if (szOption.StartsWith("/Y="))
                    bValid = int.TryParse(szOption.Substring(3), out nYPos);
                else
                    bValid = false;
            }

            // Invalid arguments become "" so the default branch shows Usage. The version must
            // match exactly, so "2012" or a missing verb also ends there.
            switch (bValid ? args[0] : "")
            {
                case "2009":
                    Post_v150(bAccounts, nBranch, bMessages, nXPos, nYPos);
                    break;
                case "2010":
                    Post_v160(bAccounts, nBranch, bMessages, nXPos, nYPos);
                    break;
                case "2011":
                    Post_v170(bAccounts, nBranch, bMessages, nXPos, nYPos);
                    break;
                default:
                    MessageBox.Show(Usage, "Sage Link");
                    break;
            }
        }

        private static void Post_v150(bool bAccounts, int nBranch, bool bMessages, int nXPos, int nYPos)
        {
            fmMain150 frmPosting = new fmMain150(true);
            // The command-line options replace whatever values the constructor left in Config, and
            // they are set before Show.
            frmPosting.m_Config.m_bDisplayMessages = bMessages;
            frmPosting.m_Config.m_nStartXPos = nXPos;
            frmPosting.m_Config.m_nStartYPos = nYPos;
            frmPosting.Show();
            // In account mode, posting happens only when Config has m_bPostCustAccs set. Otherwise
            // nothing is posted, but HandleResults, Cleanup and Close still run.
            if (!bAccounts)
                frmPosting.PostSalesToSage();
            else if (frmPosting.m_Config.m_bPostCustAccs)
                frmPosting.Post_CustAccSales(nBranch);
            frmPosting.HandleResults();
            frmPosting.Cleanup();
            frmPosting.Close();
        }

        private static void Post_v160(bool bAccounts, int nBranch, bool bMessages, int nXPos, int nYPos)
        {
            fmMain160 frmPosting = new fmMain160(true);
            frmPosting.m_Config.m_bDisplayMessages = bMessages;
            frmPosting.m_Config.m_nStartXPos = nXPos;
            frmPosting.m_Config.m_nStartYPos = nYPos;
            frmPosting.Show();
            if (!bAccounts)
                frmPosting.PostSalesToSage();
            else if (frmPosting.m_Config.m_bPostCustAccs)
                frmPosting.Post_CustAccSales(nBranch);
            frmPosting.HandleResults();
            frmPosting.Cleanup();
            frmPosting.Close();
        }

        private static void Post_v170(bool bAccounts, int nBranch, bool bMessages, int nXPos, int nYPos)
        {
            fmMain170 frmPosting = new fmMain170(true);
            frmPosting.m_Config.m_bDisplayMessages = bMessages;
            frmPosting.m_Config.m_nStartXPos = nXPos;
            frmPosting.m_Config.m_nStartYPos = nYPos;
            frmPosting.Show();
            if (!bAccounts)
                frmPosting.PostSalesToSage();
            else if (frmPosting.m_Config.m_bPostCustAccs)
                frmPosting.Post_CustAccSales(nBranch);
            frmPosting.HandleResults();
            frmPosting.Cleanup();
            frmPosting.Close();
        }
    }
}
