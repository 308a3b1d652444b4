using System.Linq;
using Xunit;

namespace SageLink.Tests
{
    /// <summary>
    /// Posting a branch's customer account invoices, as `SageLink.exe VERSION ACCOUNTS BRANCH` runs it.
    /// </summary>
    public class CustomerInvoiceTests
    {
        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void BranchInvoicesArePostedAndFlagged(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder())
            {
                dynamic form = TmsFolder.Form(nVersion);
                form.Post_CustAccSales(1);
                form.Cleanup();

                // 1 posts; 2 has no Sage reference; 3 has only a missing PLU record and a stock code
                // Sage lacks; 4 posts with a TMS total that differs; branch 2's invoice waits.
                Assert.Equal(new object[] { "POSTED:1", "POSTED:99999999", "POSTED:99999998", "POSTED:3", "NEW:" },
                    tms.Column("SELECT status || ':' || IFNULL(sage_invoice, '') FROM invoices ORDER BY id"));
                var invoices = tms.Postings("InvoicePost.txt");
                Assert.Equal(new[] { "1:SMITH01:5001:Anne:10/12/2026", "3:JONES01:5004:Bob:10/12/2026" },
                    invoices.Select(p => string.Join(":", new[] { "INVOICE_NUMBER", "ACCOUNT_REF", "ORDER_NUMBER", "TAKEN_BY", "INVOICE_DATE" }.Select(f => p[0][f]))));
                Assert.Equal(new[] { "4000:2:1.7:0.3:1", "4010:1:0.25:0.04:1" },
                    invoices[0].Skip(1).Select(l => string.Join(":", new[] { "STOCK_CODE", "QTY_ORDER", "NET_AMOUNT", "TAX_AMOUNT", "TAX_CODE" }.Select(f => l[f]))));
                Assert.Equal("0", invoices[1][1]["TAX_CODE"]);

                Assert.Contains("ERROR: EMPTY ACCOUNT REF, HEADER ID: 2 CUSTOMER: 2", tms.Log);
                Assert.Contains("ERROR: HEADER ID: 3 INVOICE 2, UNKNOWN STOCKCODE: '4090'", tms.Log);
                Assert.Contains("ERROR: FAILED TO CREATE INVOICE, HEADER ID: 3 INVOICE: 2", tms.Log);
                Assert.DoesNotContain("NO STOCKCODE", tms.Log);
                // The 0.29 line of invoice 1 adds 29 hundredths, so only invoice 3 differs.
                Assert.Single(tms.Log.Split('\n'), l => l.Contains("TOTAL DIFFERS"));
                Assert.Contains("WARNING: INVOICE 3, TOTAL DIFFERS", tms.Log);
            }
        }
    }
}
