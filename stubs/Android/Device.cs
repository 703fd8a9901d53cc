// Stand-in for the Android device, which can't be had here: its resource table, its UI thread and
// the activity lifecycle (Host), and its screen and touch as a console (Screen). Not real Android.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;

namespace Android.Device
{
	/// <summary>
	/// The app's Resource class, found by reflection, maps ids to names; the layouts, strings and manifest
	/// are read from the files copied beside the built app.
	/// </summary>
	public static class Resources
	{
		static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
		static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
		static readonly Dictionary<string, string> _strings = new Dictionary<string, string>
		{
			{ "android:string/ok", "OK" }, { "android:string/cancel", "Cancel" }
		};

		internal static string Folder => AppContext.BaseDirectory;

		public static void Load(Assembly app)
		{
			_names[Android.Resource.String.Ok] = "android:string/ok";
			_names[Android.Resource.String.Cancel] = "android:string/cancel";
			var table = app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
			foreach (var kind in table.GetNestedTypes())
			{
				foreach (var field in kind.GetFields().Where(f => f.IsLiteral))
				{
					var name = kind.Name.ToLower() + "/" + field.Name;
					_names[(int)field.GetValue(null)] = name;
					_ids[name] = (int)field.GetValue(null);
				}
			}
			foreach (var file in Directory.GetFiles(Path.Combine(Folder, "Resources", "values"), "*.xml"))
			{
				foreach (var s in XDocument.Load(file).Root.Elements("string"))
				{
					_strings["string/" + (string)s.Attribute("name")] = s.Value;
				}
			}
		}

		public static string Name(int id)
		{
			string name;
			return _names.TryGetValue(id, out name) ? name : null;
		}

		internal static string GetString(int id)
		{
			string text;
			// A missing string throws ArgumentException here, and so does an unknown layout in
			// Inflate, where Android throws Resources.NotFoundException.
			if (Name(id) == null || !_strings.TryGetValue(Name(id), out text))
			{
				throw new ArgumentException(string.Format("No string resource 0x{0:x}", id));
			}
			return text;
		}

		internal static string Manifest(string attribute)
		{
			var root = XDocument.Load(Path.Combine(Folder, "Properties", "AndroidManifest.xml")).Root;
			return (string)(root.Attribute(attribute) ?? root.Attribute(AndroidNs + attribute));
		}

		internal static View Inflate(Context context, int layoutId)
		{
			var name = Name(layoutId);
			if (name == null || !name.StartsWith("layout/"))
			{
				throw new ArgumentException(string.Format("No layout resource 0x{0:x}", layoutId));
			}
			return Build(context, XDocument.Load(Path.Combine(Folder, "Resources", name + ".xml")).Root);
		}

		static View Build(Context context, XElement element)
		{
			View view;
			// Only these six elements and the id, text and enabled attributes are read, and any
			// other element throws NotSupportedException, whereas Android's inflater builds any
			// View class and applies many more attributes.
			switch (element.Name.LocalName)
			{
				case "LinearLayout": view = new LinearLayout(context); break;
				case "TextView": view = new TextView(context); break;
				case "Button": view = new Button(context); break;
				case "ListView": view = new ListView(context); break;
				case "Spinner": view = new Spinner(context); break;
				case "android.support.v4.view.ViewPager": view = new ViewPager(context); break;
				default: throw new NotSupportedException("Layout element " + element.Name.LocalName);
			}
			var id = (string)element.Attribute(AndroidNs + "id");
			if (id != null)
			{
				view.Id = _ids["id/" + id.Substring(id.IndexOf('/') + 1)];
			}
			// Only plain text or an @string/ reference is resolved; any other reference, such as
			// @android:string/ok, is shown as written, unlike Android, which resolves it.
			var text = (string)element.Attribute(AndroidNs + "text");
			if (text != null)
			{
				((TextView)view).Text = text.StartsWith("@string/") ? _strings[text.Substring(1)] : text;
			}
			view.Enabled = (string)element.Attribute(AndroidNs + "enabled") != "false";
			foreach (var child in element.Elements())
			{
				((ViewGroup)view).AddView(Build(context, child));
			}
			return view;
		}
	}

	/// <summary>
	/// The device: one UI thread with its queue, the activity's lifecycle, and the screen as text.
	/// Everything shown (toasts, dialogs, tones, the wake lock) is printed and kept in Output.
	/// </summary>
	public class Host
	{
		public static Host Current { get; private set; }

		readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		readonly List<string> _output = new List<string>();
		readonly Thread _thread;
		readonly Type _activityType;
		Bundle _saved;
		bool _resumed;
		internal readonly List<AlertDialog> Dialogs = new List<AlertDialog>();

		public Activity Activity { get; private set; }

		Host(Type activityType)
		{
			_activityType = activityType;
			_thread = new Thread(() =>
			{
				foreach (var action in _queue.GetConsumingEnumerable())
				{
					try
					{
						action();
					}
					catch (Exception e)
					{
						Print("crash: " + e);
					}
				}
			}) { IsBackground = true, Name = "main" };
		}

		/// <summary>Starts the [Activity(MainLauncher = true)] class of the app like Android does.</summary>
		public static Host Launch(Assembly app)
		{
			Resources.Load(app);
			var type = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			var host = new Host(type);
			Current = host;
			host._thread.Start();
			host.Run(() => host.Start(null));
			return host;
		}

		public List<string> Output
		{
			get { lock (_output) return new List<string>(_output); }
		}

		internal void Print(string line)
		{
			lock (_output)
			{
				_output.Add(line);
				Console.WriteLine(line);
			}
		}

		internal bool IsUiThread => Thread.CurrentThread == _thread;

		internal void Post(Action action)
		{
			if (IsUiThread)
			{
				action();
				return;
			}
			try
			{
				_queue.Add(action);
			}
			catch (InvalidOperationException)
			{
				// The device has been shut down.
			}
		}

		public void Run(Action action)
		{
			Run(() => { action(); return true; });
		}

		public T Run<T>(Func<T> func)
		{
			if (IsUiThread)
			{
				return func();
			}
			var done = new TaskCompletionSource<T>();
			Post(() =>
			{
				try
				{
					done.SetResult(func());
				}
				catch (Exception e)
				{
					done.SetException(e);
				}
			});
			if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
			{
				throw new TimeoutException("The UI thread did not answer");
			}
			return done.Task.GetAwaiter().GetResult();
		}

		/// <summary>Polls the condition on the UI thread until it holds or the time is up.</summary>
		public bool WaitFor(Func<bool> condition, int milliseconds = 15000)
		{
			var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!Run(condition))
			{
				if (DateTime.UtcNow > end)
				{
					return false;
				}
				Thread.Sleep(50);
			}
			return true;
		}

		/// <summary>
		/// Only OnCreate and then OnResume run here; Android also calls OnStart between them, and
		/// OnRestoreInstanceState when there is saved state.
		/// </summary>
		void Start(Bundle saved)
		{
			Activity = (Activity)Activator.CreateInstance(_activityType);
			Activity.Host = this;
			Application.Context = Activity;
			Activity.Create(saved);
			Resume();
		}

		public void Resume()
		{
			Run(() =>
			{
				if (!_resumed)
				{
					_resumed = true;
					Activity.Resume();
				}
			});
		}

		public void Pause()
		{
			// State is saved on every pause here, while Android saves it when the activity is
			// about to stop; no OnStop is ever called.
			Run(() =>
			{
				if (_resumed)
				{
					_resumed = false;
					Activity.Pause();
					_saved = new Bundle();
					Activity.SaveInstanceState(_saved);
				}
			});
		}

		/// <summary>Destroys the activity and makes a new one from its saved Bundle.</summary>
		public void Recreate()
		{
			Pause();
			Run(() =>
			{
				Dialogs.Clear();
				Activity.Destroy();
				Start(_saved);
			});
		}

		public void Quit()
		{
			Run(() =>
			{
				Activity.IsFinishing = true;
				if (_resumed)
				{
					_resumed = false;
					Activity.Pause();
				}
				Activity.Destroy();
			});
			_queue.CompleteAdding();
			_thread.Join();
		}

		public void Page(int page)
		{
			Run(() => Pager.SetCurrentItem(page, true));
		}

		ViewPager Pager => Activity.Content == null ? null : Find<ViewPager>(Activity.Content);

		static T Find<T>(View view) where T : View
		{
			if (view is T found)
			{
				return found;
			}
			var group = view as ViewGroup;
			for (var i = 0; group != null && i < group.ChildCount; i++)
			{
				var child = Find<T>(group.GetChildAt(i));
				if (child != null)
				{
					return child;
				}
			}
			return null;
		}

		/// <summary>The view with that id in the open dialog, else on the screen.</summary>
		public T Find<T>(int id) where T : View
		{
			return Run(() => (Dialogs.Count > 0 ? Dialogs.Last().View?.FindViewById<T>(id) : null) ?? Activity.FindViewById<T>(id));
		}

		class Entry
		{
			public string Line;
			public string Text;
			public Action Tap;
		}

		/// <summary>The page titles, then the open dialog or the current page, as numbered views.</summary>
		public string Look()
		{
			return Run(() =>
			{
				var text = new StringBuilder();
				var pager = Pager;
				if (pager?.Adapter != null)
				{
					text.Append("pages:");
					for (var i = 0; i < pager.Adapter.Count; i++)
					{
						var title = pager.Adapter.GetPageTitleFormatted(i).ToString();
						text.Append(i == pager.CurrentItem ? " [" + title + "]" : " " + title);
					}
					text.AppendLine();
				}
				var entries = Screen();
				for (var i = 0; i < entries.Count; i++)
				{
					text.AppendLine(string.Format("{0,3} {1}", i + 1, entries[i].Line));
				}
				return text.ToString();
			});
		}

		/// <summary>Taps view or item N of Look.</summary>
		public void Tap(int number)
		{
			Run(() => Screen()[number - 1].Tap());
		}

		/// <summary>Taps the first view or item of Look whose text is this.</summary>
		public void Tap(string text)
		{
			Run(() => Screen().First(e => e.Text == text).Tap());
		}

		public void Tap(View view)
		{
			Run(() => view.PerformClick());
		}

		List<Entry> Screen()
		{
			var entries = new List<Entry>();
			if (Dialogs.Count > 0)
			{
				var dialog = Dialogs.Last();
				entries.Add(new Entry { Line = "dialog \"" + dialog.Title + "\"", Tap = () => { } });
				if (dialog.View != null)
				{
					Describe(dialog.View, 1, entries);
				}
				foreach (var button in dialog.Buttons)
				{
					entries.Add(new Entry { Line = "  Button \"" + button.Text + "\"", Text = button.Text, Tap = () => dialog.Click(button) });
				}
			}
			else if (Activity.Content != null)
			{
				var pager = Pager;
				Describe(pager != null && pager.CurrentView != null ? pager.CurrentView : Activity.Content, 0, entries);
			}
			return entries;
		}

		static void Describe(View view, int depth, List<Entry> entries)
		{
			var line = new StringBuilder(new string(' ', depth * 2));
			line.Append(view.GetType().Name);
			if (Resources.Name(view.Id) != null)
			{
				line.Append(" " + Resources.Name(view.Id).Substring(3));
			}
			var textView = view as TextView;
			if (textView != null)
			{
				line.Append(" \"" + textView.Text + "\"");
				if (textView.TextColor.HasValue)
				{
					line.Append(" " + textView.TextColor.Value);
				}
			}
			if (!view.Enabled)
			{
				line.Append(" disabled");
			}
			if (view.Animation != null)
			{
				line.Append(" blinking " + view.Animation.Duration + "ms");
			}
			var toString = view.GetType().GetMethod("ToString", Type.EmptyTypes);
			if (toString.DeclaringType.Assembly != typeof(View).Assembly && toString.DeclaringType != typeof(object))
			{
				line.Append(" : " + view);
			}
			entries.Add(new Entry { Line = line.ToString(), Text = textView?.Text, Tap = () => view.PerformClick() });

			var adapterView = view as AdapterView;
			var spinner = view as Spinner;
			for (var i = 0; adapterView?.Adapter != null && i < adapterView.Adapter.Count; i++)
			{
				var position = i;
				var item = adapterView.Adapter.ItemText(i);
				var selected = spinner != null && spinner.SelectedItemPosition == i ? " (chosen)" : "";
				entries.Add(new Entry
				{
					Line = new string(' ', depth * 2 + 2) + "item \"" + item + "\"" + selected,
					Text = item,
					Tap = () => adapterView.TapItem(position)
				});
			}
			var group = view as ViewGroup;
			for (var i = 0; group != null && !(view is ViewPager) && i < group.ChildCount; i++)
			{
				Describe(group.GetChildAt(i), depth + 1, entries);
			}
		}
	}

	/// <summary>The device's screen and touch, as a console: look, tap N, page N, pause, resume, recreate, quit.</summary>
	public static class Screen
	{
		public static int Main(Assembly app)
		{
			var host = Host.Launch(app);
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
				try
				{
					switch (words.Length > 0 ? words[0] : "")
					{
						case "look": Console.Write(host.Look()); break;
						case "tap": host.Tap(int.Parse(words[1])); break;
						case "page": host.Page(int.Parse(words[1])); break;
						case "pause": host.Pause(); break;
						case "resume": host.Resume(); break;
						case "recreate": host.Recreate(); break;
						case "quit": host.Quit(); return 0;
						case "": break;
						default: Console.WriteLine("commands: look, tap N, page N, pause, resume, recreate, quit"); break;
					}
				}
				catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException)
				{
					Console.WriteLine("no such view or page: " + line);
				}
			}
			host.Quit();
			return 0;
		}
	}
}
