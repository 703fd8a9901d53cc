// Stand-in for the Android Support v4 library (Xamarin.Android.Support.v4), which can't be had here:
// fragments and the pager on the stand-in device. Not real Android.
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Views;

namespace Android.Support.V4.App
{
	public class FragmentManager
	{
		internal readonly FragmentActivity Activity;
		internal readonly List<Fragment> Fragments = new List<Fragment>();

		internal FragmentManager(FragmentActivity activity)
		{
			Activity = activity;
		}
	}

	public class FragmentActivity : Android.App.Activity
	{
		Bundle _saved;

		public FragmentActivity()
		{
			SupportFragmentManager = new FragmentManager(this);
		}

		public FragmentManager SupportFragmentManager { get; private set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			_saved = savedInstanceState;
		}

		/// <summary>Each fragment gets back the Bundle it saved in the activity it was part of.</summary>
		internal Bundle SavedState(int index)
		{
			object state = null;
			_saved?.Values.TryGetValue("android:fragment:" + index, out state);
			return (Bundle)state;
		}

		protected override void OnSaveInstanceState(Bundle outState)
		{
			for (var i = 0; i < SupportFragmentManager.Fragments.Count; i++)
			{
				var state = new Bundle();
				SupportFragmentManager.Fragments[i].OnSaveInstanceState(state);
				outState.Values["android:fragment:" + i] = state;
			}
			base.OnSaveInstanceState(outState);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			foreach (var fragment in SupportFragmentManager.Fragments)
			{
				fragment.OnDestroy();
				fragment.OnDetach();
				fragment.Activity = null;
			}
			SupportFragmentManager.Fragments.Clear();
		}
	}

	public class Fragment
	{
		public FragmentActivity Activity { get; internal set; }
		public Context Context => Activity;
		public Android.Views.View View { get; internal set; }

		public virtual void OnAttach(Context context) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
		public virtual void OnViewStateRestored(Bundle savedInstanceState) { }
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
	}

	public abstract class FragmentPagerAdapter
	{
		protected FragmentPagerAdapter(FragmentManager fm)
		{
			Manager = fm;
		}

		internal FragmentManager Manager;

		public abstract int Count { get; }
		public abstract Fragment GetItem(int position);

		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position)
		{
			return null;
		}
	}
}

namespace Android.Support.V4.View
{
	using Android.Support.V4.App;

	public class ViewPager : ViewGroup
	{
		FragmentPagerAdapter _adapter;

		public ViewPager(Context context) : base(context)
		{
		}

		internal int CurrentItem;
		internal Android.Views.View CurrentView => GetChildAt(CurrentItem);

		/// <summary>Creates every page's fragment and attaches it, with the state it saved before a recreation.</summary>
		public FragmentPagerAdapter Adapter
		{
			get { return _adapter; }
			// A real ViewPager instead creates pages lazily around the current one, by default one
			// on either side, and accepts a null adapter, which throws here.
			set
			{
				_adapter = value;
				RemoveAllViews();
				var activity = value.Manager.Activity;
				for (var i = 0; i < value.Count; i++)
				{
					var fragment = value.GetItem(i);
					var saved = activity.SavedState(value.Manager.Fragments.Count);
					value.Manager.Fragments.Add(fragment);
					fragment.Activity = activity;
					fragment.OnAttach(activity);
					fragment.OnCreate(saved);
					fragment.View = fragment.OnCreateView(activity.LayoutInflater, this, saved);
					AddView(fragment.View);
					fragment.OnViewStateRestored(saved);
				}
			}
		}

		public void SetCurrentItem(int item, bool smoothScroll)
		{
			// An item outside the pages leaves the current page as it is here, where ViewPager
			// moves to the nearest valid page; smoothScroll is ignored.
			if (item >= 0 && item < ChildCount)
			{
				CurrentItem = item;
			}
		}
	}
}
