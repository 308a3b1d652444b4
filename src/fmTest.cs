/*
 * Test form that lets the user pick one of three versions and check that it can connect. The
 * constructor moves the working directory up one level and preselects the last version. Clicking
 * Test builds the matching posting form in a version-specific way, turns on message display, runs
 * its connection test, then cleans up and disposes it.
 */
using System;
using System.IO;
using System.Windows.Forms;

#region using Sage

using SDOLib150;
using SDOLib160;
using SDOLib170;

#endregion using Sage

namespace SageLink
{
	public partial class fmTest : System.Windows.Forms.Form
	{
		public fmTest()
		{
			InitializeComponent();

			// initialise dir to parent dir so that SAGE.log and other path specified files work as expected

			System.IO.Directory.SetCurrentDirectory(@"..\");

            // set combo to default to v2011 as there are now more locations with v2011
            SageVersion.SelectedIndex = (int)SageLink.SAGE_VERSION.VERSION_2011;

        }

		private void TestButton_Click(object sender, System.EventArgs e)
		{
			// An index with no matching case, such as -1 when nothing is selected, does nothing.
			switch (SageVersion.SelectedIndex)
			{
				case (int) SageLink.SAGE_VERSION.VERSION_2009:
					Test_v150();
					break;

				case (int) SageLink.SAGE_VERSION.VERSION_2010:
					Test_v160();
					break;

				case (int) SageLink.SAGE_VERSION.VERSION_2011:
					Test_v170();
					break;

			}
		}

		private void Test_v150()
		{
			// Any exception from construction, the test or cleanup is shown in a message box with
			// an empty caption.
			try
			{
				fmMain150 frmPosting = new fmMain150(true);
				frmPosting.m_Config.m_bDisplayMessages = true;

				frmPosting.TestConnection();

				frmPosting.Cleanup();
				frmPosting.Dispose();
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "");
			}
		}

		private void Test_v160()
		{
			try
			{
                fmMain160 frmPosting = new fmMain160(true);
				frmPosting.m_Config.m_bDisplayMessages = true;

				frmPosting.TestConnection();

				frmPosting.Cleanup();
				frmPosting.Dispose();
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "");
			}
		}

		private void Test_v170()
		{
			try
			{
                fmMain170 frmPosting = new fmMain170(true);
				frmPosting.m_Config.m_bDisplayMessages = true;

				frmPosting.TestConnection();

				frmPosting.Cleanup();
				frmPosting.Dispose();
			}
			catch (Exception e)
			{
				System.Windows.Forms.MessageBox.Show(e.Message, "");
			}
		}
	}
}
