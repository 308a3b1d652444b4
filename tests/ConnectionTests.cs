/*
 * Runs fmTest's connection check on each of the three form versions. On the sample company the
 * check must succeed. With SAGECOPATH pointed at a folder that does not exist, it must fail, log
 * the error and leave the end-of-day sequences untouched.
 */
using Xunit;

namespace SageLink.Tests
{
    /// <summary>
    /// The Sage connection test that fmTest's Test button runs.
    /// </summary>
    public class ConnectionTests
    {
        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void ConnectsToTheCompany(int nVersion)
        {
            using (new TmsFolder())
            {
                dynamic form = TmsFolder.Form(nVersion);
                Assert.True(form.TestConnection());
                form.Cleanup();
            }
        }

        [Theory, InlineData(2009), InlineData(2010), InlineData(2011)]
        public void MissingCompanyFailsTheConnectionAndLeavesSequencesPending(int nVersion)
        {
            using (TmsFolder tms = new TmsFolder("UPDATE settings SET value = 'nowhere' WHERE key = 'SAGECOPATH'"))
            {
                dynamic form = TmsFolder.Form(nVersion);
                Assert.False(form.TestConnection());
                form.PostSalesToSage();
                form.Cleanup();

                Assert.Contains("Connect to Sage failed with error:", tms.Log);
                // Column maps NULL to null, so this shows neither sequences row got a result after
                // the post ran without a connection.
                Assert.Equal(new object[] { null, null }, tms.Column("SELECT result FROM sequences"));
                Assert.DoesNotContain("CRITICAL DB ERROR", tms.Log);
            }
        }
    }
}
