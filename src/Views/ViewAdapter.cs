/*
 * A pager adapter that maps each tab position to a ViewItem value. The Setup tab gets a
 * SetupFragment and the Zones tab a ZonesFragment, and each tab's title comes from a string
 * resource.
 */
using System;
using Android.Content;
using Android.Support.V4.App;
using brateZa.Services;
using brateZa.Events;

namespace brateZa.Views
{
    internal class ViewAdapter : FragmentPagerAdapter
    {
        Context _context;
        brateZa.Events.EventHandler _eventHandler;
        KeypadService _keypadService;
        UdpService _udpService;

        public ViewAdapter(FragmentManager fm, Context c, brateZa.Events.EventHandler eventHandler, KeypadService keypadService, UdpService udpService) : base(fm)
        {
            _context = c;
            _eventHandler = eventHandler;
            _keypadService = keypadService;
            _udpService = udpService;
        }

        /// <summary>
        /// The page count comes from the ViewItem.Count member, so positions run from zero to one
        /// less than that value.
        /// </summary>
        public override int Count { get { return (int)ViewItem.Count; } }

        public override Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            var resId = 0;
            switch ((ViewItem)position)
            {
                case ViewItem.Setup: resId = Resource.String.setup; break;
                case ViewItem.Zones: resId = Resource.String.zones; break;
            }
            return new Java.Lang.String(_context.GetString(resId));
        }

        /// <summary>
        /// Builds a fresh fragment each call; FragmentPagerAdapter asks only when it holds no
        /// fragment for that position yet. Positions other than Setup and Zones get null.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            switch ((ViewItem)position)
            {
                case ViewItem.Setup: return new SetupFragment();
                case ViewItem.Zones: return new ZonesFragment();
                default: return null;
            }
        }
    }
}
