/*
 * Shows the alarm's areas, each as an AreaView with a button and its zones, and keeps them current
 * from events published by MainActivity. Area lists come from AlarmAreasEvent, from shared
 * preferences when the view is created, and from saved instance state; sensor lists come from
 * AlarmStatusEvent. Each new sensor list restarts a timer whose ticks pick a tone from the states
 * of the delayed zones. When exactly one area has a delayed zone in warning, the fragment raises
 * AreaSelectedEvent for it.
 */
using System.Collections.Generic;
using System.Timers;
using Android.OS;
using Android.Content;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using brateZa.Events;
using static brateZa.Comms.AlarmState;
using static brateZa.Comms.AlarmAreas;
using Newtonsoft.Json;
using Android.Media;
using System;
using Android.Preferences;
using System.Linq;

namespace brateZa.Views
{
    public class ZonesFragment : Fragment
    {

        /// <summary>
        /// The last sensor list received. It is null before the first status and after a
        /// disconnect, and a null list makes the next timer tick silence the tone.
        /// </summary>
        List<Sensor> _sensors;
        List<Area> _areas = new List<Area>();
        /// <summary>
        /// Keyed by event type so OnDetach can remove each handler under the type it was registered
        /// with.
        /// </summary>
        Dictionary<System.Type, System.Action<IEvent>> _subscriptions = new Dictionary<System.Type, System.Action<IEvent>>();
        Timer _toneTimer;
        ToneGenerator _tone;
        /// <summary>
        /// The area last auto-selected, kept so that the same area is not announced again on every
        /// status update.
        /// </summary>
        Area _lastSingleAreaInWarning;

        public ZonesFragment()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Created once per fragment instance and released in OnDestroy; the code-accepted
            // handler and the timer ticks both play through it.
            _tone = new ToneGenerator(Stream.Music, ToneGenerator.MaxVolume);
        }

        public override void OnDestroy()
        {
            _tone.Release();
            base.OnDestroy();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.ZonesLayout, container, false);
            LoadPersistedState(Context, view);
            return view;
        }

        public override void OnAttach(Context context)
        {
            base.OnAttach(context);
            // SetState moves to the UI thread itself, so the two connection handlers call it
            // directly.
            _subscriptions[typeof(ConnectedEvent)] = ((MainActivity)context).Subscribe((ConnectedEvent ev) => {
                SetState(Resource.String.discovering);
            });
            _subscriptions[typeof(ConnectionLostEvent)] = ((MainActivity)context).Subscribe((ConnectionLostEvent ev) => {
                SetState(Resource.String.disconnected);
            });
            _subscriptions[typeof(AlarmAreasEvent)] = ((MainActivity)context).Subscribe((AlarmAreasEvent ev) => {
                // A new area list replaces every AreaView. When sensors are already known, they
                // are applied again so the fresh views show their states and enable their buttons.
                Activity.RunOnUiThread(() =>
                {
                    SetAlarmAreas(View, ev.AlarmAreas.Areas);
                    if (_sensors != null && _sensors.Count > 0)
                    {
                        SetAlarmState(View, _sensors);
                        SelectAreaIfWarning();
                    }
                });
            });
            _subscriptions[typeof(AlarmStatusEvent)] = ((MainActivity)context).Subscribe((AlarmStatusEvent ev) => {
                Activity.RunOnUiThread(() =>
                {
                    SetAlarmState(View, ev.State.Sensors);
                    SelectAreaIfWarning();
                });
            });
            _subscriptions[typeof(CodeAcceptedEvent)] = ((MainActivity)context).Subscribe((CodeAcceptedEvent ev) => {
                _tone.StartTone(Tone.CdmaAlertNetworkLite);
            });
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, and
            // this one does nothing until SetAlarmState starts it.
            _toneTimer = new Timer();
            _toneTimer.Elapsed += (object sender, ElapsedEventArgs e) => { GenerateStateTone(_sensors); };
        }

        /// <summary>
        /// Collects each area that holds at least one delayed sensor in warning. ZoneMap entries
        /// equal to 1 mark the area's zones, indexed in step with _sensors, and the break counts
        /// each area once.
        /// </summary>
        private void SelectAreaIfWarning()
        {
            var areasInWarning = new List<Area>();

            if (_sensors != null && _sensors.Count > 0)
            {
                foreach (var area in _areas)
                {
                    for (var i = 0; i < area.ZoneMap.Length; i++)
                    {
                        if (area.ZoneMap[i] == 1 && _sensors[i].State == ZoneState.AZS_Warning && _sensors[i].Type == SensorType.AST_Delay)
                        {
                            areasInWarning.Add(area);
                            break;
                        }
                    }
                }
            }
            // Example: successive updates where area A alone is in warning notify once. A later
            // update with A and B both in warning clears the memory, so A alone again notifies
            // again.
            if (areasInWarning.Count == 1)
            {
                var newLastSingle = areasInWarning.First();
                if (_lastSingleAreaInWarning?.Id != newLastSingle?.Id)
                {
                    ((MainActivity)Context).Notify(new AreaSelectedEvent(areasInWarning[0], _sensors));
                }
                _lastSingleAreaInWarning = newLastSingle;
            }
            else 
            {
                _lastSingleAreaInWarning = null;
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            // Same JSON form as the preferences copy. OnViewStateRestored reads it back and
            // replaces the areas loaded in OnCreateView.
            outState.PutString("areas", JsonConvert.SerializeObject(_areas));
            base.OnSaveInstanceState(outState);
        }

        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);
            if (savedInstanceState != null)
            {
                // The "[]" default yields an empty list when the key is missing.
                var areas = JsonConvert.DeserializeObject<List<Area>>(savedInstanceState.GetString("areas", "[]"));
                SetAlarmAreas(View, areas);
            }
        }

        private void SetState(int state)
        {
            Activity.RunOnUiThread(() => {
                // Events can arrive after the activity has started closing, and returning here
                // leaves its views untouched.
                if (Activity.IsFinishing || Activity.IsDestroyed)
                {
                    return;
                }
                if (state == Resource.String.disconnected)
                {
                    // A null list resets every AreaView and clears _sensors, so the next timer
                    // tick stops both the tone and the timer.
                    SetAlarmState(View, null);
                }
                View.FindViewById<TextView>(Resource.Id.stateLabel).SetText(state);
            });
        }

        public override void OnDetach()
        {
            // Saves the current areas so the next OnCreateView can show them before any event
            // arrives.
            PersistState(Context);
            _toneTimer.Dispose();
            // The timer is created again on the next OnAttach.
            _toneTimer = null;
            foreach (var subscription in _subscriptions)
            {
                ((MainActivity)Activity).UnSubscribe(subscription.Key, subscription.Value);
            }
            base.OnDetach();
        }

        private void LoadPersistedState(Context c, View view)
        {
            var areas = JsonConvert.DeserializeObject<List<Area>>(
                PreferenceManager.GetDefaultSharedPreferences(c).GetString("areas", "[]"));
            SetAlarmAreas(view, areas);
        }

        private void PersistState(Context c)
        {
            var editor = PreferenceManager.GetDefaultSharedPreferences(c).Edit();
            editor.PutString("areas", JsonConvert.SerializeObject(_areas));
            editor.Commit();
        }

        /// <summary>
        /// Runs on each timer tick. Only delayed sensors count, with Alarming ranked over Warning
        /// over Arming. For example, delayed sensors in Arming then Warning give Warning, and the
        /// loop stops at the first Alarming. Alarming repeats the guard tone every second and
        /// Arming a beep every two seconds. Warning stops the timer, so its tone plays once per
        /// status update. Any other result is silent.
        /// </summary>
        private void GenerateStateTone(List<Sensor> sensors)
        {
            if (sensors == null)
            {
                _tone.StopTone();
                _toneTimer.Stop();
                return;
            }

            var state = ZoneState.AZS_Unknown;
            foreach (var s in sensors)
            {
                if (s.Type != SensorType.AST_Delay)
                {
                    continue;
                }
                switch (s.State)
                {
                    case ZoneState.AZS_Alarming:
                        state = ZoneState.AZS_Alarming;
                        break;
                    case ZoneState.AZS_Warning:
                        state = ZoneState.AZS_Warning;
                        break;
                    case ZoneState.AZS_Arming:
                        if (state != ZoneState.AZS_Warning)
                        {
                            state = ZoneState.AZS_Arming;
                        }
                        break;
                }
                if (state == ZoneState.AZS_Alarming)
                {
                    break;
                }
            }

            switch (state)
            {
                case ZoneState.AZS_Alarming:
                    _tone.StartTone(Tone.CdmaAlertCallGuard);
                    _toneTimer.Interval = 1000;
                    break;
                case ZoneState.AZS_Warning:
                    _toneTimer.Stop();
                    _tone.StartTone(Tone.Dtmf1);
                    break;
                case ZoneState.AZS_Arming:
                    _tone.StartTone(Tone.PropBeep2);
                    _toneTimer.Interval = 2000;
                    break;
                default:
                    _tone.StopTone();
                    _toneTimer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Replaces both the stored list and the child views. The new AreaViews have no sensors
        /// until SetAlarmState runs, so their buttons start disabled.
        /// </summary>
        private void SetAlarmAreas(View view, List<Area> areas)
        {
            _areas.Clear();
            _areas.AddRange(areas);

            var layout = view.FindViewById<LinearLayout>(Resource.Id.areaContainer);
            layout.RemoveAllViews();
            foreach (var area in areas)
            {
                var areaView = new AreaView(Context);
                areaView.Set(area);
                layout.AddView(areaView);
            }
        }

        private void SetAlarmState(View view, List<Sensor> sensors)
        {
            _sensors = sensors;
            _toneTimer.Stop();
            // Stopping and restarting with a 10 ms interval makes the first tone follow the new
            // state almost at once; GenerateStateTone then sets the repeat interval.
            _toneTimer.Interval = 10;
            _toneTimer.Start();

            var layout = view.FindViewById<LinearLayout>(Resource.Id.areaContainer);
            for (var i = 0; i < layout.ChildCount; i++)
            {
                // Children that are not AreaView instances are skipped.
                var areaView = layout.GetChildAt(i) as AreaView;
                if (areaView != null) {
                    if (sensors != null) {
                        areaView.SetSensors(sensors);
                    }
                    else {
                        areaView.Reset();
                    }
                }
            }
        }
    }

    /// <summary>
    /// A vertical, centered block for one area: a button named after the area above a SensorsView
    /// for its zone map. The button stays disabled until sensors are set, and when tapped it raises
    /// AreaSelectedEvent with the area and the latest sensors.
    /// </summary>
    public class AreaView : LinearLayout
    {
        Area _area;
        List<Sensor> _sensors;
        SensorsView _sensorsView;
        Button _button;

        public AreaView(Context c) : base(c)
        {
            Init();
        }

        public AreaView(Context c, Android.Util.IAttributeSet attrs) : base(c, attrs)
        {
            Init();
        }

        void Init()
        {
            SetGravity(GravityFlags.Center);
            Orientation = Orientation.Vertical;
            var p = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            p.BottomMargin = 30;
            LayoutParameters = p;
        }

        internal void Set(Area area)
        {
            _area = area;

            _button = new Button(Context);
            _button.LayoutParameters = new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            _button.SetMinimumWidth(600);
            _button.Enabled = false;
            // An empty or null area name shows the unknown string resource instead.
            if (string.IsNullOrEmpty(_area.Name))
            {
                _button.SetText(Resource.String.unknown);
            }
            else {
                _button.Text = _area.Name;
            }
            _button.Click += (object sender, EventArgs e) =>
            {
                ((MainActivity)Context).Notify(new AreaSelectedEvent(_area, _sensors));
            };
            AddView(_button);

            _sensorsView = new SensorsView(Context);
            _sensorsView.SetZoneMap(_area.ZoneMap);
            AddView(_sensorsView);
        }

        internal void SetSensors(List<Sensor> sensors)
        {
            // Copies the list so later changes to the caller's list do not alter what the button
            // sends; the Sensor objects themselves are shared.
            _sensors = new List<Sensor>(sensors);
            if (_button != null)
            {
                _button.Enabled = true;
            }
            _sensorsView.SetSensors(sensors);
        }

        protected override void OnDetachedFromWindow()
        {
            // Leaving the window disables the button and resets the zone indicators.
            Reset();
            base.OnDetachedFromWindow();
        }

        internal void Reset()
        {
            if (_button != null)
            {
                _button.Enabled = false;
            }
            if (_sensorsView != null)
            {
                _sensorsView.Reset();
            }
        }
    }
}
