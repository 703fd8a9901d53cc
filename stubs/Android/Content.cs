// Stand-in for Android.Content and Android.Content.PM (Mono.Android), which can't be had here. Not real Android.
using System;
using System.IO;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;

namespace Android.Content
{
	public abstract class Context
	{
		public const string PowerService = "power";
		public const string ConnectivityService = "connectivity";

		public Context ApplicationContext => Android.App.Application.Context ?? this;
		public PackageManager PackageManager => new PackageManager();
		public string PackageName => Android.Device.Resources.Manifest("package");
		public AssetManager Assets => new AssetManager();

		public string GetString(int resId)
		{
			return Android.Device.Resources.GetString(resId);
		}

		public object GetSystemService(string name)
		{
			switch (name)
			{
				case PowerService: return new PowerManager();
				case ConnectivityService: return new ConnectivityManager();
				// Any other name gives null here, where Android returns many more system services.
				default: return null;
			}
		}
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which)
		{
			Which = which;
		}

		public int Which { get; private set; }
	}

	public interface ISharedPreferences
	{
		bool GetBoolean(string key, bool defValue);
		string GetString(string key, string defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutString(string key, string value);
		bool Commit();
	}
}

namespace Android.Content.PM
{
	public enum ScreenOrientation
	{
		Portrait = 1
	}

	public class PackageInfo
	{
		public string PackageName;
		public string VersionName;
	}

	public class PackageManager
	{
		/// <summary>The app's package, as its manifest gives it.</summary>
		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			// An unknown package throws ArgumentException here, where Android throws
			// PackageManager.NameNotFoundException; the flags are ignored.
			if (packageName != Android.Device.Resources.Manifest("package"))
			{
				throw new ArgumentException("Package not found: " + packageName);
			}
			return new PackageInfo { PackageName = packageName, VersionName = Android.Device.Resources.Manifest("versionName") };
		}
	}
}

namespace Android.Content.Res
{
	public class AssetManager
	{
		public Stream Open(string fileName)
		{
			return File.OpenRead(Path.Combine(Android.Device.Resources.Folder, "Assets", fileName));
		}
	}
}
