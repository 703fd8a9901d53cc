// Part of the stand-in for the alarm panel (a device that can't be had here), not the real panel.
// dotnet run --project stubs/Panel [-- CONFIG]; then commands on stdin (see PanelStandIn.Command) until quit or EOF.
using System;
using System.IO;

namespace Panel
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			PanelStandIn standIn;
			try
			{
				standIn = PanelStandIn.Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "panel.json"));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("the panel stand-in could not start: " + e.Message);
				return 1;
			}
			using (standIn)
			{
				string line;
				while ((line = Console.ReadLine()) != null && !line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
				{
					standIn.Command(line);
				}
			}
			return 0;
		}
	}
}
