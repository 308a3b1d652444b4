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
            typeof(fmTest).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void AccountsPostOnlyWithPostCustAccsAndPostPostsTheSequences()
        {
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = '0' WHERE key = 'POSTCUSTACCS'"))
            {
                Main("2010", "ACCOUNTS", "1");
                Assert.Equal(new object[] { "NEW" }, tms.Column("SELECT DISTINCT status FROM invoices"));

                tms.Sql("UPDATE settings SET value = '1' WHERE key = 'POSTCUSTACCS'");
                Main("2010", "ACCOUNTS", "1", "/X=300");
                Assert.Equal(new object[] { "NEW", "POSTED" }, tms.Column("SELECT DISTINCT status FROM invoices ORDER BY status"));

                Main("2010", "POST", "/X=300", "/Y=200");
                Assert.Equal(new object[] { 1L, 0L }, tms.Column("SELECT result FROM sequences ORDER BY seq"));
            }
        }
    }
}
