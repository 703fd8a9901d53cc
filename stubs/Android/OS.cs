// Stand-in for Android.OS, Android.Net and Android.Preferences (Mono.Android), which can't be had here:
// the device's settings come from ANDROID_SERIAL, ANDROID_NETWORK and ANDROID_DATA. Not real Android.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.Content;
using Android.Device;

namespace Android.OS
{
	public class Bundle
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		public void PutString(string key, string value)
		{
			Values[key] = value;
		}

		public string GetString(string key, string defaultValue)
		{
			object value;
			// A value under the key that is not a string throws InvalidCastException here, where
			// Android logs a warning and gives the default.
			return Values.TryGetValue(key, out value) && value != null ? (string)value : defaultValue;
		}
	}

	public static class Build
	{
		/// <summary>ANDROID_SERIAL, else this machine's name.</summary>
		public static string Serial => Environment.GetEnvironmentVariable("ANDROID_SERIAL") ?? Environment.MachineName;
	}

	[Flags]
	public enum WakeLockFlags
	{
		Dim = 6
	}

	public class PowerManager
	{
		public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
		{
			return new WakeLock(levelAndFlags, tag);
		}

		public class WakeLock : IDisposable
		{
			readonly string _tag;
			readonly WakeLockFlags _flags;
			int _held;

			internal WakeLock(WakeLockFlags flags, string tag)
			{
				_flags = flags;
				_tag = tag;
			}

			public void Acquire()
			{
				_held++;
				Host.Current?.Print(string.Format("wake lock acquired: {0} ({1})", _tag, _flags));
			}

			public void Release()
			{
				if (_held == 0)
				{
					throw new InvalidOperationException("WakeLock under-locked " + _tag);
				}
				_held--;
				Host.Current?.Print("wake lock released: " + _tag);
			}

			public void Dispose()
			{
			}
		}
	}
}

namespace Android.Net
{
	public enum ConnectivityType
	{
		Mobile = 0,
		Wifi = 1,
		Ethernet = 9
	}

	public class NetworkInfo
	{
		public ConnectivityType Type { get; internal set; }
	}

	public class ConnectivityManager
	{
		/// <summary>ANDROID_NETWORK: wifi (the default), ethernet, mobile, or none.</summary>
		public NetworkInfo ActiveNetworkInfo
		{
			get
			{
				switch ((Environment.GetEnvironmentVariable("ANDROID_NETWORK") ?? "wifi").ToLower())
				{
					case "none": return null;
					case "ethernet": return new NetworkInfo { Type = ConnectivityType.Ethernet };
					case "mobile": return new NetworkInfo { Type = ConnectivityType.Mobile };
					default: return new NetworkInfo { Type = ConnectivityType.Wifi };
				}
			}
		}
	}
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context)
		{
			var folder = Environment.GetEnvironmentVariable("ANDROID_DATA") ?? Path.Combine(Path.GetTempPath(), "android-data");
			return new SharedPreferences(Path.Combine(folder, context.PackageName + "_preferences.json"));
		}

		/// <summary>Preferences kept as one JSON file of strings in ANDROID_DATA, across runs.</summary>
		class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
		{
			static readonly object FileLock = new object();
			readonly string _path;
			readonly Dictionary<string, string> _edits = new Dictionary<string, string>();

			public SharedPreferences(string path)
			{
				_path = path;
			}

			Dictionary<string, string> Read()
			{
				lock (FileLock)
				{
					return File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) : new Dictionary<string, string>();
				}
			}

			public bool GetBoolean(string key, bool defValue)
			{
				string value;
				// Every value is kept as a string here, so a key put with PutString reads as a
				// boolean if it parses, where Android throws ClassCastException for the mismatched
				// type.
				return Read().TryGetValue(key, out value) ? bool.Parse(value) : defValue;
			}

			public string GetString(string key, string defValue)
			{
				string value;
				return Read().TryGetValue(key, out value) ? value : defValue;
			}

			public ISharedPreferencesEditor Edit()
			{
				return new SharedPreferences(_path);
			}

			public ISharedPreferencesEditor PutBoolean(string key, bool value)
			{
				_edits[key] = value.ToString();
				return this;
			}

			public ISharedPreferencesEditor PutString(string key, string value)
			{
				_edits[key] = value;
				return this;
			}

			public bool Commit()
			{
				lock (FileLock)
				{
					var values = Read();
					foreach (var edit in _edits)
					{
						if (edit.Value == null)
						{
							values.Remove(edit.Key);
						}
						else
						{
							values[edit.Key] = edit.Value;
						}
					}
					Directory.CreateDirectory(Path.GetDirectoryName(_path));
					File.WriteAllText(_path, JsonSerializer.Serialize(values));
					return true;
				}
			}
		}
	}
}
