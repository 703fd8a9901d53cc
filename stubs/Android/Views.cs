// Stand-in for Android.Views and Android.Views.Animations (Mono.Android), which can't be had here:
// views keep their children, state and listeners; nothing is drawn. Not real Android.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views.Animations;

namespace Android.Views
{
	[Flags]
	public enum GravityFlags
	{
		Left = 3,
		Top = 48,
		Center = 17
	}

	public static class WindowManagerLayoutParams
	{
		public const int WrapContent = -2;
	}

	public class View
	{
		EventHandler _click;

		public View(Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }
		public int Id { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public ViewGroup.LayoutParams LayoutParameters { get; set; }
		internal int MinimumWidth;
		internal Animation Animation;

		/// <summary>Adding a listener makes the view clickable, as on Android.</summary>
		public event EventHandler Click
		{
			add { Clickable = true; _click += value; }
			remove { _click -= value; }
		}

		/// <summary>A tap: the listeners run only on an enabled, clickable view.</summary>
		internal void PerformClick()
		{
			if (Enabled && Clickable)
			{
				_click?.Invoke(this, EventArgs.Empty);
			}
		}

		public void SetMinimumWidth(int minWidth)
		{
			MinimumWidth = minWidth;
		}

		public T FindViewById<T>(int id) where T : View
		{
			if (Id == id && this is T)
			{
				return (T)this;
			}
			var group = this as ViewGroup;
			for (var i = 0; group != null && i < group.ChildCount; i++)
			{
				var found = group.GetChildAt(i).FindViewById<T>(id);
				if (found != null)
				{
					return found;
				}
			}
			return null;
		}

		public void StartAnimation(Animation animation)
		{
			Animation = animation;
		}

		public void ClearAnimation()
		{
			Animation = null;
		}

		protected virtual void OnDetachedFromWindow()
		{
		}

		internal virtual void DispatchDetachedFromWindow()
		{
			OnDetachedFromWindow();
		}
	}

	public class ViewGroup : View
	{
		readonly List<View> _children = new List<View>();

		public ViewGroup(Context context) : base(context)
		{
		}

		public int ChildCount => _children.Count;

		public View GetChildAt(int index)
		{
			return index >= 0 && index < _children.Count ? _children[index] : null;
		}

		public void AddView(View child)
		{
			// Unlike Android, which throws when the child already has a parent, this stub adds any
			// view, even one already in another group, and dispatches no attach.
			_children.Add(child);
		}

		public void RemoveAllViews()
		{
			foreach (var child in _children)
			{
				// Children get the detach call even if they were never attached to a window;
				// Android dispatches it only while the group is attached.
				child.DispatchDetachedFromWindow();
			}
			_children.Clear();
		}

		internal override void DispatchDetachedFromWindow()
		{
			foreach (var child in _children)
			{
				child.DispatchDetachedFromWindow();
			}
			base.DispatchDetachedFromWindow();
		}

		public class LayoutParams
		{
			public const int WrapContent = -2;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height)
			{
			}

			public int BottomMargin { get; set; }
		}
	}

	public class LayoutInflater
	{
		readonly Context _context;

		internal LayoutInflater(Context context)
		{
			_context = context;
		}

		public View Inflate(int resource, ViewGroup root)
		{
			return Inflate(resource, root, root != null);
		}

		/// <summary>Builds the layout's views; attached to root, root is returned.</summary>
		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var view = Android.Device.Resources.Inflate(_context, resource);
			// With a root but attachToRoot false, the root is unused here; Android still uses it
			// to make the view's layout parameters.
			if (root != null && attachToRoot)
			{
				root.AddView(view);
				return root;
			}
			return view;
		}
	}
}

namespace Android.Views.Animations
{
	public enum RepeatMode
	{
		Restart = 1,
		Reverse = 2
	}

	public class Animation
	{
		public const int Infinite = -1;
		public long Duration { get; set; }
		public long StartOffset { get; set; }
		public RepeatMode RepeatMode { get; set; } = RepeatMode.Restart;
		public int RepeatCount { get; set; }
	}

	public class AlphaAnimation : Animation
	{
		public AlphaAnimation(float fromAlpha, float toAlpha)
		{
			FromAlpha = fromAlpha;
			ToAlpha = toAlpha;
		}

		internal float FromAlpha;
		internal float ToAlpha;
	}
}
