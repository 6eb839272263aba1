/*
 * Picks a mode from the first command-line argument. One value runs the ST self-tests and another
 * (or its alternate) runs the MC self-tests against an in-process device server. A third runs both
 * and turns their summed failure counts into the exit code. Any other value, or no argument, opens
 * MainForm.
 */
using System;
using System.Text;
using System.Windows.Forms;
using zenrelin.McCore;

namespace zenrelin.McSimulator
{
	internal static partial class Program
	{
		private const string StTestArg = "<st-test-arg>";
		private const string McTestArg = "<mc-test-arg>";
		private const string McTestArgAlt = "<mc-test-arg-alt>";
		private const string AllTestArg = "<all-test-arg>";
		private const string StTag = "<st-tag>";
		private const string McTag = "<mc-tag>";
		private const string McHost = "<mc-host>";

		[STAThread]
		private static void Main(string[] args)
		{
			// Any exception from setting the console encoding is swallowed, so it never blocks
			// startup.
			try
			{
				Console.OutputEncoding = Encoding.UTF8;
			}
			catch
			{
			}
			// Both calls must come before any window is created; SetCompatibleTextRenderingDefault
			// throws once a window exists.
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Only the first argument is looked at; with none, arg is empty and no test branch
			// matches.
			string arg = args.Length != 0 ? args[0] : "";
			if (arg == StTestArg)
			{
				RunAndReport(StTag, StSelfTest.RunAll());
				return;
			}
			if (arg == McTestArg || arg == McTestArgAlt)
			{
				McDeviceServer server = new McDeviceServer();
				server.Verbose = false;
				try
				{
					// The tests use server.Port, read after Start(0), so they connect wherever the
					// server actually bound.
					server.Start(0);
					RunAndReport(McTag, McSelfTest.RunAll(Host, server.Port));
				}
				finally
				{
					// Stopping in finally shuts the server down even if the tests throw.
					server.Stop();
				}
				return;
			}
			if (arg == AllTestArg)
			{
				int failures = RunAndReport(StTag, StSelfTest.RunAll());
				McDeviceServer server = new McDeviceServer();
				server.Verbose = false;
				try
				{
					server.Start(0);
					failures += RunAndReport(McTag, McSelfTest.RunAll(Host, server.Port));
				}
				finally
				{
					server.Stop();
				}
				// Only this branch sets ExitCode here; for example, 0 ST plus 2 MC failures sum to
				// 2, giving exit code 1.
				Environment.ExitCode = failures != 0 ? 1 : 0;
				return;
			}
			Application.Run(new MainForm());
		}
	}
}
