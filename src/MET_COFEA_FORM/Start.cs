using System;

namespace MET_COFEA_FORM;

internal partial class Module1
{
	/// <summary>
	/// Loads the module, as a C++/CLI module is loaded before its main runs, then runs main.
	/// </summary>
	[STAThread]
	internal static unsafe int Main(string[] args)
	{
		CrtImplementationDetails.LanguageSupport languageSupport;
		global::Module1.AttachHandle(&languageSupport);
		try
		{
			global::Module1.TryLoadModule(&languageSupport);
		}
		finally
		{
			global::Module1.ReleaseHandle(&languageSupport);
		}
		return main(args);
	}
}
