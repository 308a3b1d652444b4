/*
 * Exercises PostSalesToSage for each form version against the seeded sequences SEQ101 and SEQ102,
 * reading back what was sent from InvoicePost.txt and TransactionPost.txt in company/. Each test
 * changes settings through TmsFolder's SQL before the form is built. Sales post as invoices when
 * ACCFORSALES is set and as journal transactions when it is not. Fixed totals post as payments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace SageLink.Tests
{
    /// <summary>
    /// Posting the pending end-of-day sequences, as `SageLink.exe VERSION POST` runs it.
    /// </summary>
    public class EndOfDayTests
    {
        /// <summary>
        /// Leaves Cleanup to the caller, which may post again or call more methods on the same form
        /// first.
        /// </summary>
        private static dynamic Post(int nVersion)
        {
            dynamic form = TmsFolder.Form(nVersion);
            form.PostSalesToSage();
            return form;
        }

        private static string Line(Dictionary<string, string> split)
        {
            // Parses NET_AMOUNT with the invariant culture and reprints it with at most two
            // decimals and no trailing zeros, so a value such as 12.50 becomes 12.5 and 35.00
            // becomes 35, giving "1230:15:35".
            return split["NOMINAL_CODE"] + ":" + split["TYPE"] + ":" + double.Parse(split["NET_AMOUNT"], CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static List<string> Transactions(TmsFolder tms, string szSequence)
        {
            // Keeps the postings whose header INV_REF is the sequence name and formats only the
            // first item of each, p[1], in file order.
            return tms.Postings("TransactionPost.txt").Where(p => p[0]["INV_REF"] == szSequence).Select(p => Line(p[1])).ToList();
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void SalesPostAsOneInvoicePerSequenceOnce(int nVersion)
        {
            // Switching POSTFINANCIALS off leaves only invoices, and the braces in department 4's
            // name must reach the log unchanged.
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '0' WHERE key = 'POSTFINANCIALS'", "UPDATE departments SET name = 'Newspapers {local}' WHERE dept = 4"))
            {
                dynamic form = Post(nVersion);

                var invoices = tms.Postings("InvoicePost.txt");
                Assert.Equal(new[] { "SEQ101", "SEQ102" }, invoices.Select(p => p[0]["ORDER_NUMBER"]));
                Assert.Equal("TILLSALE", invoices[0][0]["ACCOUNT_REF"]);
                Assert.Equal("10/12/2026", invoices[0][0]["INVOICE_DATE"]);
                var lines = invoices[0].Skip(1).ToList();
                Assert.Equal(new[] { "Soft drinks", "Food", "Refunds" }, lines.Select(l => l["DESCRIPTION"]));
                // The soft drinks line is taxed at 17.5 percent: 12.5 times 0.175 is 2.1875, shown
                // as 2.19, and the unit price is 12.5 plus 2.19, which is 14.69.
                Assert.Equal(new[] { "1", "17.5", "12.5", "2.19", "14.69", "1", "1" },
                    new[] { "TAX_CODE", "TAX_RATE", "NET_AMOUNT", "TAX_AMOUNT", "UNIT_PRICE", "QTY_ORDER", "DEPT_NUMBER" }.Select(f => lines[0][f]));
                Assert.Equal("0", lines[1]["TAX_CODE"]);
                Assert.Equal(new[] { "5", "5" }, new[] { "TAX_CODE", "TAX_RATE" }.Select(f => invoices[1].Last()[f]));
                Assert.Contains("INVOICE 1, NO STOCKCODE - Newspapers {local}", tms.Log);
                Assert.Contains("INVOICE 1, UNKNOWN STOCKCODE: 'Gift cards'", tms.Log);
                Assert.False(System.IO.File.Exists("company/TransactionPost.txt"));

                // The sequence with errors is stored as such, and a second run finds nothing left.
                Assert.Equal(new object[] { 1L, 0L }, tms.Column("SELECT result FROM sequences ORDER BY seq"));
                // A second run on the same form, after the first run's results were stored, must
                // post no further invoices.
                form.PostSalesToSage();
                form.Cleanup();
                Assert.Equal(2, tms.Postings("InvoicePost.txt").Count);
                Assert.DoesNotContain("CRITICAL DB ERROR", tms.Log);
            }
        }

        // A form not started from the command line, as its Post and Post Account Sales buttons run
        // it, loads the settings on first use.
        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void AFormNotStartedFromTheCommandLinePostsOnFirstUse(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder())
            {
                dynamic form = TmsFolder.Form(nVersion, false);
                form.PostSalesToSage();
                form.Post_CustAccSales(2);
                form.Cleanup();

                // The branch 2 customer invoice, order number 7001, follows the two sequences in
                // the same file.
                Assert.Equal(new[] { "SEQ101", "SEQ102", "7001" }, tms.Postings("InvoicePost.txt").Select(p => p[0]["ORDER_NUMBER"]));
                Assert.Equal(new object[] { 1L, 0L }, tms.Column("SELECT result FROM sequences ORDER BY seq"));
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void DeptNumberAndTodayReplaceTheStockDepartmentAndPollingDate(int nVersion)
        {
            // DEPTNUMBER 7 replaces every line's department, and USEPOLLINGDATE 0 makes both
            // invoices and transactions use today's date.
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '7' WHERE key = 'DEPTNUMBER'", "UPDATE settings SET value = '0' WHERE key = 'USEPOLLINGDATE'"))
            {
                Post(nVersion).Cleanup();

                var invoice = tms.Postings("InvoicePost.txt")[0];
                Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), invoice[0]["INVOICE_DATE"]);
                Assert.All(invoice.Skip(1), line => Assert.Equal("7", line["DEPT_NUMBER"]));
                Assert.All(tms.Postings("TransactionPost.txt"), p => Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), p[1]["DATE"]));
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void WithoutSalesAccountSalesPostAsJournalsWithOneTaxTransaction(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder("DELETE FROM settings WHERE key = 'ACCFORSALES'"))
            {
                Post(nVersion).Cleanup();

                // With no sales account nothing is posted as an invoice, so the file is never
                // created.
                Assert.False(System.IO.File.Exists("company/InvoicePost.txt"));
                // Department lines, the summed tax on 2200, then the fixed totals typed by sign.
                Assert.Equal(new[] { "4000:16:12.5", "4010:16:8", "4090:16:10", "4000:15:2", "2200:16:1.84", "1230:15:35", "8200:16:4.5" }, Transactions(tms, "SEQ101"));
                Assert.Equal(new[] { "4000:16:5", "4001:16:4.5", "4010:16:6", "2200:16:1.97", "1200:15:17.47" }, Transactions(tms, "SEQ102"));
                var journal = tms.Postings("TransactionPost.txt")[0];
                // The journal header carries the detail Till sales, while each department line
                // keeps its own name and tax code.
                Assert.Equal(new[] { "Till sales", "Soft drinks", "1" }, new[] { journal[0]["DETAILS"], journal[1]["DETAILS"], journal[1]["TAX_CODE"] });
                Assert.Contains("INVOICE 0, NO STOCKCODE - Newspapers", tms.Log);
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void FixedTotalsPostAgainstTheSalesAccount(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder())
            {
                Post(nVersion).Cleanup();

                // Cheques (zero) are skipped; Vouchers name a nominal code Sage lacks.
                Assert.Equal(new[] { "1230:4:35", "8200:4:4.5" }, Transactions(tms, "SEQ101"));
                // SEQ102 has a single fixed total, posted to 1200.
                Assert.Equal(new[] { "1200:4:17.47" }, Transactions(tms, "SEQ102"));
                var cash = tms.Postings("TransactionPost.txt")[0];
                // The cash payment uses the same account reference as the sales invoices,
                // TILLSALE, and the total's nominal code 1230 as its bank code.
                Assert.Equal(new[] { "TILLSALE", "1230", "Cash", "10/12/2026" }, new[] { cash[0]["ACCOUNT_REF"], cash[0]["BANK_CODE"], cash[1]["DETAILS"], cash[1]["DATE"] });
                Assert.Contains("FAILED TO CREATE PAYMENT: Vouchers (9999)", tms.Log);
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void PostGroupsSumsTheLinesPerDepartmentGroupAndTax(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '1' WHERE key = 'POSTGROUPS'"))
            {
                Post(nVersion).Cleanup();

                var invoices = tms.Postings("InvoicePost.txt");
                // Lines are summed per group and tax code. In SEQ102, Drinks nets 9.5, the sum of
                // the 5 on 4000 and the 4.5 on 4001 seen in the journal test.
                Assert.Equal(new[] { "Drinks:4000:10.5:1.84", "Food:4010:8:0" }, invoices[0].Skip(1).Select(l => l["DESCRIPTION"] + ":" + l["STOCK_CODE"] + ":" + l["NET_AMOUNT"] + ":" + l["TAX_AMOUNT"]));
                Assert.Equal(new[] { "Drinks:1:9.5", "Food:5:6" }, invoices[1].Skip(1).Select(l => l["DESCRIPTION"] + ":" + l["TAX_CODE"] + ":" + l["NET_AMOUNT"]));
                Assert.Contains("NO STOCKCODE - Sundries", tms.Log);
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void DatabaseFailuresRecordError8(int nVersion)
        {
            // Dropping both tables makes the sequence query and the invoice query fail, one for
            // each posting call.
            using (TmsFolder tms = new TmsFolder("DROP TABLE sequences", "DROP TABLE invoices"))
            {
                dynamic form = TmsFolder.Form(nVersion);
                form.PostSalesToSage();
                form.Post_CustAccSales(1);
                form.Cleanup();

                // Splitting on the message gives one more piece than there are occurrences, so
                // this counts exactly two, one from each posting call.
                Assert.Equal(2, tms.Log.Split(new[] { "ERROR: CRITICAL DB ERROR" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("TMS DATABASE ERROR: ", tms.Log);
            }
        }
    }
}
