// Stand-in for Android.Widget (Mono.Android), which can't be had here: widgets keep their text,
// colour, items and listeners, and toasts are printed on the stand-in device's console. Not real Android.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Device;
using Android.Graphics;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum Orientation
	{
		Horizontal = 0,
		Vertical = 1
	}

	public enum ToastLength
	{
		Short = 0
	}

	public class TextView : View
	{
		public TextView(Context context) : base(context)
		{
		}

		/// <summary>
		/// The attribute set and style are ignored, so no view attributes take effect; Android
		/// applies them when the view is built.
		/// </summary>
		public TextView(Context context, IAttributeSet attrs) : base(context)
		{
		}

		public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context)
		{
		}

		public string Text { get; set; } = string.Empty;
		public IMovementMethod MovementMethod { get; set; }
		internal Color? TextColor;
		internal float TextSize;
		internal TypefaceStyle TypefaceStyle;

		public Java.Lang.ICharSequence TextFormatted
		{
			get { return new Java.Lang.String(Text); }
			set { Text = value?.ToString() ?? string.Empty; }
		}

		public void SetText(int resid)
		{
			Text = Context.GetString(resid);
		}

		public void SetTextSize(ComplexUnitType unit, float size)
		{
			// The unit is ignored: 14 sp and 14 px both store 14, where Android converts the size
			// by its unit.
			TextSize = size;
		}

		public void SetTypeface(Typeface tf, TypefaceStyle style)
		{
			// The typeface argument is dropped and only the style is kept; Android draws with the
			// given typeface.
			TypefaceStyle = style;
		}

		public void SetTextColor(Color color)
		{
			TextColor = color;
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context)
		{
		}
	}

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context)
		{
		}

		public Orientation Orientation { get; set; }
		internal GravityFlags Gravity;

		public void SetGravity(GravityFlags gravity)
		{
			Gravity = gravity;
		}

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height)
			{
			}
		}
	}

	/// <summary>The list behind a ListView or Spinner.</summary>
	public abstract class BaseAdapter
	{
		public abstract int Count { get; }
		internal abstract string ItemText(int position);
	}

	/// <summary>Items show as their ToString().</summary>
	public class ArrayAdapter<T> : BaseAdapter
	{
		readonly List<T> _items = new List<T>();
		internal int ItemLayout;
		internal int DropDownLayout;

		public ArrayAdapter(Context context, int textViewResourceId)
		{
			ItemLayout = textViewResourceId;
		}

		public override int Count => _items.Count;

		internal override string ItemText(int position)
		{
			return _items[position]?.ToString();
		}

		public void Add(T item)
		{
			_items.Add(item);
		}

		public void AddAll(ICollection<T> collection)
		{
			_items.AddRange(collection);
		}

		public void Clear()
		{
			_items.Clear();
		}

		public T GetItem(int position)
		{
			return _items[position];
		}

		/// <summary>The screen reads the items each time it is looked at, so there is nothing to redraw.</summary>
		public void NotifyDataSetChanged()
		{
		}

		public void SetDropDownViewResource(int resource)
		{
			DropDownLayout = resource;
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context)
		{
		}

		public BaseAdapter Adapter { get; set; }

		internal abstract void TapItem(int position);

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(int position)
			{
				Position = position;
			}

			public int Position { get; private set; }
		}
	}

	public class ListView : AdapterView
	{
		public ListView(Context context) : base(context)
		{
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		internal override void TapItem(int position)
		{
			if (Enabled)
			{
				ItemClick?.Invoke(this, new ItemClickEventArgs(position));
			}
		}
	}

	public class Spinner : AdapterView
	{
		int _selection;

		public Spinner(Context context) : base(context)
		{
		}

		/// <summary>-1 when there is nothing to choose.</summary>
		public int SelectedItemPosition => Adapter == null || Adapter.Count == 0 ? -1 : Math.Min(_selection, Adapter.Count - 1);

		public void SetSelection(int position)
		{
			_selection = position;
		}

		internal override void TapItem(int position)
		{
			if (Enabled)
			{
				SetSelection(position);
			}
		}
	}

	public class Toast
	{
		readonly string _text;
		GravityFlags _gravity;

		Toast(string text)
		{
			_text = text;
		}

		/// <summary>
		/// The duration is ignored in both overloads; Android keeps the toast on screen for a time
		/// set by it.
		/// </summary>
		public static Toast MakeText(Context context, int resId, ToastLength duration)
		{
			return new Toast(context.GetString(resId));
		}

		public static Toast MakeText(Context context, string text, ToastLength duration)
		{
			return new Toast(text);
		}

		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset)
		{
			_gravity = gravity;
		}

		public void Show()
		{
			Host.Current?.Print((_gravity.HasFlag(GravityFlags.Top) ? "toast (top): " : "toast: ") + _text);
		}
	}
}
