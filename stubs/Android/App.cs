// Stand-in for Android.App (Mono.Android), which can't be had here: activities and dialogs on the
// stand-in device (Android.Device.Host). Not real Android.
using System;
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.Device;
using Android.OS;
using Android.Views;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
	}

	public class Application
	{
		/// <summary>
		/// Set to each activity as it starts, unlike Android, where this is the application context
		/// and not an activity.
		/// </summary>
		public static Context Context { get; internal set; }
	}

	public class Activity : Context
	{
		internal Host Host;
		internal View Content;

		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed { get; private set; }
		public LayoutInflater LayoutInflater => new LayoutInflater(this);

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }

		internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);
		internal void Resume() => OnResume();
		internal void Pause() => OnPause();
		internal void SaveInstanceState(Bundle outState) => OnSaveInstanceState(outState);

		internal void Destroy()
		{
			OnDestroy();
			IsDestroyed = true;
		}

		public void SetContentView(int layoutResID)
		{
			Content = Android.Device.Resources.Inflate(this, layoutResID);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return Content?.FindViewById<T>(id);
		}

		/// <summary>Runs at once on the UI thread, else is queued to it.</summary>
		public void RunOnUiThread(Action action)
		{
			Host.Post(action);
		}
	}

	public class AlertDialog : IDisposable
	{
		internal class Button
		{
			public string Text;
			public int Which;
			public EventHandler<DialogClickEventArgs> Handler;
		}

		readonly Host _host;
		int _dismissed;
		internal readonly View View;
		internal readonly string Title;
		internal readonly List<Button> Buttons;
		internal bool CanceledOnTouchOutside = true;

		public event EventHandler DismissEvent;

		AlertDialog(Host host, View view, string title, List<Button> buttons)
		{
			_host = host;
			View = view;
			Title = title;
			Buttons = buttons;
		}

		/// <summary>
		/// The flag is only stored: nothing here cancels a dialog on a touch outside it, as Android
		/// does when this is true.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel)
		{
			CanceledOnTouchOutside = cancel;
		}

		public void Show()
		{
			_host.Post(() =>
			{
				_host.Dialogs.Add(this);
				_host.Print("dialog: " + Title);
			});
		}

		/// <summary>Safe from any thread; only the first call closes the dialog.</summary>
		public void Dismiss()
		{
			// The flag is never reset, so a dialog shown again cannot be dismissed again here,
			// unlike Android.
			if (Interlocked.Exchange(ref _dismissed, 1) == 1)
			{
				return;
			}
			_host.Post(() =>
			{
				_host.Dialogs.Remove(this);
				_host.Print("dialog closed: " + Title);
				DismissEvent?.Invoke(this, EventArgs.Empty);
			});
		}

		/// <summary>A button tap runs its handler, then dismisses.</summary>
		internal void Click(Button button)
		{
			button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
			Dismiss();
		}

		public void Dispose()
		{
			DismissEvent = null;
		}

		public class Builder
		{
			readonly Context _context;
			readonly List<Button> _buttons = new List<Button>();
			View _view;
			string _title;

			public Builder(Context context)
			{
				_context = context;
			}

			public Builder SetView(View view)
			{
				_view = view;
				return this;
			}

			public Builder SetTitle(int titleId)
			{
				return SetTitle(_context.GetString(titleId));
			}

			public Builder SetTitle(string title)
			{
				_title = title;
				return this;
			}

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				_buttons.Insert(0, new Button { Text = _context.GetString(textId), Which = -2, Handler = handler });
				return this;
			}

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
			{
				_buttons.Add(new Button { Text = _context.GetString(textId), Which = -1, Handler = handler });
				return this;
			}

			/// <summary>
			/// Throws InvalidCastException unless the context is an Activity, whereas Android's
			/// builder takes any Context.
			/// </summary>
			public AlertDialog Create()
			{
				return new AlertDialog(((Activity)_context).Host, _view, _title, _buttons);
			}
		}
	}
}
