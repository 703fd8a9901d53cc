// Stand-in for an Android device's launcher: starts the app on the console screen (see Android.Device.Screen).
namespace Launcher
{
	public static class Program
	{
		public static int Main()
		{
			return Android.Device.Screen.Main(typeof(brateZa.Resource).Assembly);
		}
	}
}
