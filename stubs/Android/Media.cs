// Stand-in for Android.Media (Mono.Android), which can't be had here: tones are printed on the
// stand-in device's console as they start and stop. Not real Android.
using System;
using Android.Device;

namespace Android.Media
{
	public enum Stream
	{
		Music = 3
	}

	public enum Tone
	{
		Dtmf1 = 1,
		PropBeep = 24,
		PropBeep2 = 28,
		CdmaAlertCallGuard = 93,
		CdmaAlertNetworkLite = 95
	}

	public class ToneGenerator : IDisposable
	{
		public const int MaxVolume = 100;
		readonly Stream _stream;
		readonly int _volume;
		bool _playing;

		public ToneGenerator(Stream streamType, int volume)
		{
			_stream = streamType;
			_volume = volume;
		}

		public bool StartTone(Tone toneType)
		{
			_playing = true;
			Host.Current?.Print(string.Format("tone: {0} ({1} {2})", toneType, _stream, _volume));
			return true;
		}

		public void StopTone()
		{
			if (_playing)
			{
				_playing = false;
				Host.Current?.Print("tone stopped");
			}
		}

		public void Release()
		{
			StopTone();
		}

		public void Dispose()
		{
			Release();
		}
	}
}
