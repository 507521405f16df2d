/*
 * Starts the Windows Forms app, runs one main form's message loop, and disposes that form once,
 * whether the loop ends normally or throws.
 */
using System;
using System.Windows.Forms;

namespace MET_COFEA_FORM;

internal partial class Module1
{
	[STAThread]
	internal static int main(string[] args)
	{
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);
		MainForm mainForm = new MainForm();
		bool completed = false;
		try
		{
			Application.Run(mainForm);
			completed = true;
		}
		finally
		{
			// Only an exception from the loop reaches here with completed false, since it skips
			// the dispose below.
			if (!completed)
			{
				mainForm.Dispose();
			}
		}
		mainForm.Dispose();
		return 0;
	}
}
