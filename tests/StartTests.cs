/*
 * Starts the program through its own entry point with the command lines the TMS uses. It checks
 * that ACCOUNTS posts branch invoices only while POSTCUSTACCS is 1, and that POST posts the
 * sequences even with trailing /X and /Y options.
 */
using Xunit;

namespace SageLink.Tests
{
    /// <summary>
    /// The command line that the TMS starts SageLink with.
    /// </summary>
    public class StartTests
    {
        private static void Main(params string[] args)
        {
            // The entry point takes one string array, so args is wrapped as the single element of
            // the argument list.
            typeof(fmTest).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Theory, InlineData("2009"), InlineData("2010"), InlineData("2011")]
        public void AccountsPostOnlyWithPostCustAccsAndPostPostsTheSequences(string szVersion)
        {
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '0' WHERE key = 'POSTCUSTACCS'"))
            {
                Main(szVersion, "ACCOUNTS", "1");
                Assert.Equal(new object[] { "NEW" }, tms.Column("SELECT DISTINCT status FROM invoices"));

                tms.Sql("UPDATE settings SET value = '1' WHERE key = 'POSTCUSTACCS'");
                Main(szVersion, "ACCOUNTS", "1", "/X=300");
                Assert.Equal(new object[] { "NEW", "POSTED" }, tms.Column("SELECT DISTINCT status FROM invoices ORDER BY status"));

                Main(szVersion, "POST", "/X=300", "/Y=200");
                Assert.Equal(new object[] { 1L, 0L }, tms.Column("SELECT result FROM sequences ORDER BY seq"));
            }
        }
    }
}
