/*
 * Gathers the identity used for the device check: the lower-cased hardware serial, the app's
 * version name and a five-digit temporary code. The code lives in a static field, so it is made
 * once per process and shared by every instance.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using brateZa;
using Android.App;


namespace brateZa.Comms
{
	public class Validate
	{
		public string DeviceId { get; private set; }

		private static string _temporaryCode;
		public string TemporaryCode
		{
			get { return _temporaryCode; }
		}

		public string Version { get; private set; }

		public Validate()
		{
			if(string.IsNullOrEmpty(_temporaryCode))
			{
				byte[] randomBytes = new byte[4];
				using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
				{
					rng.GetBytes(randomBytes);
				}
				// The result falls in 10000..99998; for example, 100000 % 89999 = 10001, which
				// gives 20001.
				_temporaryCode = ((int)(BitConverter.ToUInt32(randomBytes, 0) % 89999) + 10000).ToString();
			}

			DeviceId = Build.Serial.ToLower();
			Version = Application.Context.ApplicationContext.PackageManager.GetPackageInfo(Application.Context.ApplicationContext.PackageName, 0).VersionName;
		}
	}
}
