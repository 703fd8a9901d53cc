/*
 * Lists devices found by a network broadcast. Tapping the button empties the list and raises
 * BroadcastRequestedEvent through MainActivity. Each DeviceBroadcastEvent received afterwards adds
 * its device unless one with the same serial number is already listed. Tapping a row raises
 * DeviceSelectedEvent for that device. The subscription is taken in OnAttach and released in
 * OnDetach through the stored delegate.
 */
using System;
using Android.OS;
using Android.Content;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using brateZa.Events;

namespace brateZa.Views
{
    public class SetupFragment : Fragment
    {
        ArrayAdapter<DeviceBroadcastEvent> _devices;
        /// <summary>
        /// Holds the delegate returned by Subscribe, which OnDetach needs in order to remove the
        /// same handler.
        /// </summary>
        Action<IEvent> _deviceBroadcastSubscription;

        public SetupFragment()
        {
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.SetupLayout, container, false);
            _devices = new ArrayAdapter<DeviceBroadcastEvent>(Activity, Resource.Layout.DeviceListItem);
            var list = view.FindViewById<ListView>(Resource.Id.keypadList);
            list.Adapter = _devices;
            list.ItemClick += (object sender, AdapterView.ItemClickEventArgs e) =>
            {
                // The row position indexes the adapter directly, because the list shows the items
                // in adapter order.
                var device = _devices.GetItem(e.Position);
                ((MainActivity)Activity).Notify(new DeviceSelectedEvent(device));
            };
            var button = view.FindViewById<Button>(Resource.Id.broadcast);
            button.Click += (object sender, EventArgs e) => {
                // Clearing before the request keeps replies to the new broadcast apart from
                // entries found earlier.
                _devices.Clear();
                _devices.NotifyDataSetChanged();
                ((MainActivity)Activity).Notify(new BroadcastRequestedEvent());
            };
            return view;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            _deviceBroadcastSubscription = ((MainActivity)context).Subscribe((DeviceBroadcastEvent ev) => {
                // Moves onto the UI thread because the adapter and its list view may only be
                // changed there.
                Activity.RunOnUiThread(() =>
                {
                    // A linear scan by serial number, so a device that answers several times shows
                    // once. For example, two replies with the same serial leave one row, holding
                    // the first reply.
                    var exists = false;
                    for (var i = 0; i < _devices.Count; i++)
                    {
                        if (_devices.GetItem(i).SerialNumber == ev.SerialNumber)
                        {
                            exists = true;
                            break;
                        }
                    }
                    if (!exists)
                    {
                        _devices.Add(ev);
                        _devices.NotifyDataSetChanged();
                    }
                });
            });
        }

        public override void OnDetach()
        {
            ((MainActivity)Activity).UnSubscribe<DeviceBroadcastEvent>(_deviceBroadcastSubscription);
            base.OnDetach();
        }
    }
}
