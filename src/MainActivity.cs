/*
 * Runs the app's main screen. It builds one shared event hub, a keypad connection service and a
 * UDP discovery service, then reacts to their events to connect, validate, reconnect and open
 * keypad dialogs. A retry timer drives reconnection: each tick broadcasts over UDP when Wi-Fi or
 * Ethernet is up, and a reply from the active device either stops the timer or starts a
 * connection. The validation flag, the chosen device and the last user id are kept in shared
 * preferences across runs. The services and subscriptions must exist before the view pager adapter
 * is built, because the adapter receives them.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Java.Interop;
using Newtonsoft.Json;
using brateZa.Events;
using brateZa.Services;
using brateZa.Views;
using EventHandler = brateZa.Events.EventHandler;

namespace brateZa
{
    /// <summary>
    /// Implements IEventHandler by forwarding to its own hub, so code holding the activity
    /// subscribes and notifies through the same hub as the services.
    /// </summary>
    [Activity(Label = "dranorex Keypad", MainLauncher = true, Icon = "@drawable/icon_dranorex", Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : FragmentActivity, IEventHandler
    {
        /// <summary>
        /// This is the single hub shared by the services, the view adapter and the dialogs, and
        /// every cross-component message passes through it.
        /// </summary>
        private EventHandler _eventHandler;

        private KeypadService _keypadService;
        private UdpService _udpService;
        /// <summary>
        /// Records whether the connected device accepted this app. Choosing a different device
        /// resets it to false, so the next negative ValidatedEvent shows the validation dialog
        /// instead of returning to setup.
        /// </summary>
        private bool _validated;
        /// <summary>
        /// Holds the device being connected or reconnected to. It becomes null when validation is
        /// revoked or cancelled, and after loading from preferences it may be an object with
        /// default values rather than null.
        /// </summary>
        private DeviceBroadcastEvent _activeDevice;
        private string _userId;
        /// <summary>
        /// The Elapsed handler runs off the UI thread, so any UI work it triggers has to go through
        /// RunOnUiThread.
        /// </summary>
        private Timer _retryTimer;
        /// <summary>
        /// True between OnPause and OnResume, and ScheduleReconnect does nothing while it is set.
        /// </summary>
        private bool _paused;
        /// <summary>
        /// The wake lock is held only while the activity is resumed: it is acquired in OnResume and
        /// released in OnPause.
        /// </summary>
        private PowerManager.WakeLock _wakelock;

        protected override void OnCreate(Bundle bundle)
        {
            var powerManager = (PowerManager)GetSystemService(Context.PowerService);
            _wakelock = powerManager.NewWakeLock(WakeLockFlags.Dim, "dranorex Keypad");

            // These calls come before the adapter below, which is constructed with the hub and
            // both services.
            SetupServices();
            SubscribeToEvents();

            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Main);
            FindViewById<ViewPager>(Resource.Id.viewpager).Adapter = new ViewAdapter(SupportFragmentManager, this, _eventHandler, _keypadService, _udpService);

            // This must run before OnResume, which reads _activeDevice to decide whether to show
            // the zones view and reconnect.
            LoadPersistedState();

            // The first tick comes after 500 ms. The handler then switches the interval to 5000
            // ms, so later ticks repeat every five seconds until the timer is stopped.
            _retryTimer = new Timer() { Interval = 500 };
            _retryTimer.Elapsed += (sender, e) =>
            {
                _retryTimer.Interval = 5000;

                var connectivityManager = (ConnectivityManager)GetSystemService(ConnectivityService);
                if (connectivityManager.ActiveNetworkInfo != null)
                {
                    if (connectivityManager.ActiveNetworkInfo.Type == ConnectivityType.Wifi ||
                        connectivityManager.ActiveNetworkInfo.Type == ConnectivityType.Ethernet)
                    {
                        // The reply arrives as a DeviceBroadcastEvent, and its handler connects
                        // only if the serial number matches the active device.
                        _udpService.Broadcast();
                        return;
                    }
                }
                // This is reached when there is no active network, or when the network is neither
                // Wi-Fi nor Ethernet. The handler shows a toast and re-arms the timer if a device
                // is chosen.
                _eventHandler.Notify(new NoNetworkEvent());
            };
        }

        protected override void OnResume()
        {
            base.OnResume();

            _paused = false;

            // A restored device with an empty IP address counts as no device, so nothing is
            // resumed.
            if (_activeDevice != null && !string.IsNullOrEmpty(_activeDevice.IpAddress))
            {
                SetView(ViewItem.Zones);
                ScheduleReconnect();
            }

            _wakelock.Acquire();
        }

        protected override void OnPause()
        {
            // This release pairs with the Acquire in OnResume, which keeps the wake lock count
            // balanced.
            _wakelock.Release();

            _paused = true;
            _retryTimer.Stop();
            // The connection is dropped on every pause, and OnResume rebuilds it through
            // ScheduleReconnect.
            _keypadService.CloseClient();

            base.OnPause();
        }

        protected override void OnDestroy()
        {
            _keypadService.Dispose();
            _wakelock.Dispose();

            _retryTimer.Dispose();
            _udpService.Stop();

            PersistState();

            base.OnDestroy();
        }

        private void LoadPersistedState()
        {
            var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(this);

            _validated = sharedPreferences.GetBoolean("validated", false);
            // A missing key yields "{}", which deserializes to a DeviceBroadcastEvent with default
            // properties, not null. A stored "null", saved after the device was cleared,
            // deserializes to null.
            _activeDevice = JsonConvert.DeserializeObject<DeviceBroadcastEvent>(sharedPreferences.GetString("active_device", "{}"));
            _userId = sharedPreferences.GetString("user_id", null);
        }

        private void PersistState()
        {
            var editor = PreferenceManager.GetDefaultSharedPreferences(this).Edit();
            editor.PutBoolean("validated", _validated);
            editor.PutString("active_device", JsonConvert.SerializeObject(_activeDevice));
            editor.PutString("user_id", _userId);

            // Commit writes synchronously, so the values are stored before the call returns.
            editor.Commit();
        }

        private void SetView(ViewItem view)
        {
            // ViewItem values double as page indexes of the view pager, and the true argument
            // animates the switch.
            FindViewById<ViewPager>(Resource.Id.viewpager).SetCurrentItem((int)view, true);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            PersistState();
            base.OnSaveInstanceState(outState);
        }

        public Action<IEvent> Subscribe<T>(Action<T> action) where T : class, IEvent
        {
            return _eventHandler.Subscribe(action);
        }

        public void Notify<T>(T ev) where T : IEvent
        {
            _eventHandler.Notify(ev);
        }
        
        public void UnSubscribe<T>(Action<IEvent> subscription)
        {
            _eventHandler.UnSubscribe<T>(subscription);
        }

        public void UnSubscribe(Type t, Action<IEvent> subscription)
        {
            _eventHandler.UnSubscribe(t, subscription);
        }

        private void SetupServices()
        {
            _eventHandler = new EventHandler();

            // The public key is read from the publicKey.json asset as serialized RSAParameters and
            // passed to KeypadService. A missing asset or malformed JSON throws here and stops
            // OnCreate.
            using (var stream = Assets.Open("publicKey.json"))
            {
                using (var textStream = new StreamReader(stream))
                {
                    using (var reader = new JsonTextReader(textStream))
                    {
                        var publicKey = new JsonSerializer().Deserialize<RSAParameters>(reader);
                        _keypadService = new KeypadService(_eventHandler, publicKey);
                    }
                }
            }

            _udpService = new UdpService(_eventHandler);
            _udpService.Start();
        }

        private void SubscribeToEvents()
        {
            // A reply carrying the active device's serial number stops the retry timer if already
            // connected, and otherwise starts a connection. Replies from other devices are ignored
            // here.
            _eventHandler.Subscribe<DeviceBroadcastEvent>(ev =>
                        {
                            if (_activeDevice != null && _activeDevice.SerialNumber == ev.SerialNumber)
                            {
                                if (_keypadService.IsConnected)
                                {
                                    _retryTimer.Stop();
                                }
                                else
                                {
                                    ConnectToDevice(ev);
                                }
                            }
                        });
            _eventHandler.Subscribe<ConnectedEvent>(ev => Connected());
            _eventHandler.Subscribe<ConnectionLostEvent>(ev => ConnectionLost(ev.IpAddress));
            _eventHandler.Subscribe<NoNetworkEvent>(ev =>
            {
                RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, Resource.String.NoNetworkError, ToastLength.Short).Show();
                        if (_activeDevice != null)
                        {
                            ScheduleReconnect();
                        }
                    });
            });

            // Choosing a device other than the active one clears validation, so the new device
            // must validate again; choosing the same device keeps the current flag.
            _eventHandler.Subscribe<DeviceSelectedEvent>(ev =>
                {
                    if (_activeDevice != null && _activeDevice.SerialNumber != ev.Device.SerialNumber)
                    {
                        _validated = false;
                    }
                    Connecting(ev.Device.SerialNumber);
                    ConnectToDevice(ev.Device);
                });

            _eventHandler.Subscribe<BroadcastRequestedEvent>(ev => _udpService.Broadcast());
            // The handler has three outcomes. If the result is validated, nothing else happens. If
            // validation was held and is now lost, the device is forgotten, the connection closed
            // and the setup view shown. If validation is still missing, the validation dialog is
            // shown.
            _eventHandler.Subscribe<ValidatedEvent>(ev =>
                {
                    var wasValidated = _validated;
                    _validated = ev.IsValidated;
                    if (wasValidated && !_validated)
                    {
                        _activeDevice = null;

                        _keypadService.CloseClient();
                        RunOnUiThread(() => SetView(ViewItem.Setup));
                    }
                    else if (!_validated)
                    {
                        // Of the two callbacks, one only closes the connection, and the other also
                        // forgets the device and returns to the setup view.
                        RunOnUiThread(() => ValidateDialog.Show(this, _eventHandler, new Comms.Validate().TemporaryCode, () => _keypadService.CloseClient(),
                            () =>
                            {
                                _activeDevice = null;
                                _keypadService.CloseClient();
                                SetView(ViewItem.Setup);
                            }));
                    }
                });

            _eventHandler.Subscribe<CodeEnteredEvent>(ev =>
                {
                    // The user id is remembered so the next keypad dialog preselects this user,
                    // and so it is persisted.
                    _userId = ev.Code.Who;
                    _keypadService.Send(ev.Code, true);
                });

            _eventHandler.Subscribe<MessageEvent>(ev => RunOnUiThread(() =>
                {
                    var toast = Toast.MakeText(this, ev.Text, ToastLength.Short);
                    toast.SetGravity(GravityFlags.Top, 0, 0);
                    toast.Show();
                }));

            _eventHandler.Subscribe<AlarmUsersEvent>(ev => RunOnUiThread(() =>
                {
                    // The list is refilled on the UI thread, which is also the thread that reads
                    // it when keypad dialogs are created.
                    _users.Clear();
                    _users.AddRange(ev.AlarmUsers.Users);
                }));

            _eventHandler.Subscribe<AreaSelectedEvent>(ev => RunOnUiThread(() =>
                {
                    SetView(ViewItem.Zones);

                    // The dialog sorts its own copy of the user list, so later updates to _users
                    // do not reach an open dialog.
                    var dlg = new KeypadDialog(_eventHandler, ev.Area, ev.Sensors, _users, _userId);
                    dlg.Show(this);
                }));
        }

        private readonly List<Comms.AlarmUsers.AlarmUser> _users = new List<Comms.AlarmUsers.AlarmUser>();
        
        private void ConnectToDevice(DeviceBroadcastEvent device)
        {
            _retryTimer.Stop();
            // The new interval takes effect on the next Start, for example from ScheduleReconnect
            // after a lost connection. The first tick then comes after one second, and the handler
            // resets the interval to five seconds.
            _retryTimer.Interval = 1000;

            _activeDevice = device;
            _keypadService.ConnectToDevice(device.IpAddress);
        }

        private void Connected()
        {
            RunOnUiThread(() =>
                {
                    SetView(ViewItem.Zones);
                    // A Validate message is sent on every new connection, right after the zones
                    // view is shown.
                    _keypadService.Send(new Comms.Validate(), false);
                });
        }

        private void Connecting(string serialNumber)
        {
            RunOnUiThread(() => Toast.MakeText(this, string.Format(GetString(Resource.String.ConnectingMessage), serialNumber), ToastLength.Short).Show());
        }

        private void ConnectionLost(string ipAddress)
        {
            // The IP address is not used, because reconnection finds the device again by
            // broadcast.
            ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            // Returning early while paused keeps a connection loss in the background from
            // restarting the timer that OnPause stopped.
            if (_paused)
                return;

            // Calling Stop then Start restarts the countdown from the current interval, even if
            // the timer was already running.
            _retryTimer.Stop();
            _retryTimer.Start();
        }
    }
}
