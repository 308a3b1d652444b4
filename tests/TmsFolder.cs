/*
 * Builds a throwaway TMS folder for each test: a temp directory holding a copy of the sample
 * company and a tms.db made from tms.sql plus the test's changes. The folder becomes the process's
 * current directory, so the forms' relative paths land inside it. Helpers build forms by version,
 * run SQL, and read a column, the log and the posting files. Tests run one at a time because the
 * current directory is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SageLink.Tests
{
    /// <summary>
    /// A TMS folder for one test, made the current directory: tms.db from stubs/tms.sql and a copy
    /// of the sample Sage company in company/.
    /// </summary>
    public sealed class TmsFolder : IDisposable
    {
        /// <summary>
        /// A GUID in N form gives every instance its own folder name.
        /// </summary>
        private readonly string m_szFolder = Path.Combine(Path.GetTempPath(), "sagelink-" + Guid.NewGuid().ToString("N"));
        private readonly string m_szPrevious = Directory.GetCurrentDirectory();

        public TmsFolder(params string[] changes)
        {
            string szStubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs");
            Directory.CreateDirectory(Path.Combine(m_szFolder, "company"));
            foreach (string szFile in Directory.GetFiles(Path.Combine(szStubs, "company")))
                File.Copy(szFile, Path.Combine(m_szFolder, "company", Path.GetFileName(szFile)));
            // Must come before Sql, which opens the relative path tms.db and so creates the
            // database in the new folder.
            Directory.SetCurrentDirectory(m_szFolder);
            Sql(File.ReadAllText(Path.Combine(szStubs, "tms.sql")));
            // Changes run after the seed script, in order, so they can update or drop its rows and
            // tables.
            foreach (string szChange in changes)
                Sql(szChange);
        }

        public static dynamic Form(int nVersion, bool bFromCmdLine = true)
        {
            // The cast to dynamic gives the conditional a common type across the three form
            // classes.
            dynamic form = nVersion == 2009 ? new fmMain150(bFromCmdLine) : nVersion == 2010 ? (dynamic)new fmMain160(bFromCmdLine) : new fmMain170(bFromCmdLine);
            Assert.False(form.m_Config.m_bDisplayMessages);
            return form;
        }

        public static Results ResultsOf(object form)
        {
            // Reads the private instance field m_Results by reflection.
            return (Results)form.GetType().GetField("m_Results", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public void Sql(string szSql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=tms.db;Pooling=False"))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(szSql, connection))
                    command.ExecuteNonQuery();
            }
        }

        public List<object> Column(string szSql)
        {
            List<object> values = new List<object>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=tms.db;Pooling=False"))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(szSql, connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(reader.IsDBNull(0) ? null : reader.GetValue(0));
            }
            return values;
        }

        public string Log
        {
            // Returns empty before anything is logged, so DoesNotContain checks still pass.
            get { return File.Exists("sage.log") ? File.ReadAllText("sage.log") : ""; }
        }

        /// <summary>
        /// The postings that the Sage stand-in appended to the company file: each a list of
        /// records, the header first, then its items.
        /// </summary>
        public List<List<Dictionary<string, string>>> Postings(string szFile)
        {
            List<List<Dictionary<string, string>>> postings = new List<List<Dictionary<string, string>>>();
            string szPath = Path.Combine("company", szFile);
            foreach (string szLine in File.Exists(szPath) ? File.ReadAllLines(szPath) : new string[0])
            {
                // Only an InvoicePost header or an exact [TransactionPost] line starts a new
                // posting; every bracketed line, header included, then opens a new record.
                if (szLine.StartsWith("[InvoicePost") || szLine == "[TransactionPost]")
                    postings.Add(new List<Dictionary<string, string>>());
                if (szLine.StartsWith("["))
                    postings.Last().Add(new Dictionary<string, string>());
                else if (szLine.Contains("="))
                    postings.Last().Last()[szLine.Substring(0, szLine.IndexOf('='))] = szLine.Substring(szLine.IndexOf('=') + 1);
            }
            return postings;
        }

        public void Dispose()
        {
            // A pooled connection keeps the file it opened, so the next folder's tms.db needs new ones.
            SqliteConnection.ClearAllPools();
            // The folder is the current directory until this line, so it is left before it is
            // deleted.
            Directory.SetCurrentDirectory(m_szPrevious);
            Directory.Delete(m_szFolder, true);
        }
    }
}
