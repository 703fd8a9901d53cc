/*
 * Shows a modal PIN keypad for one alarm area. Digit buttons build a PIN of up to ten characters,
 * and the arm or disarm button sends it with the selected user and the area id as a
 * CodeEnteredEvent through the shared hub. A row of sensor indicators shows the area's zones and
 * is refreshed by each AlarmStatusEvent while the dialog is open. Arm and disarm are enabled only
 * when a PIN is typed and the current zone states allow that action. The dialog closes on
 * connection loss, code acceptance, another area selection or 20 seconds without a key press, and
 * closing releases its tone generator, timer and subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static brateZa.Comms.AlarmAreas;
using static brateZa.Comms.AlarmState;
using static brateZa.Comms.AlarmUsers;
using brateZa.Events;
using EventHandler = brateZa.Events.EventHandler;

namespace brateZa.Views
{
    public class KeypadDialog
    {
        private readonly EventHandler _eventHandler;
        private readonly Area _area;
        private readonly List<AlarmUser> _users;
        private readonly string _userId;
        /// <summary>
        /// Each AlarmStatusEvent replaces this list, so the arm and disarm rules use the latest
        /// states. It is indexed by zone number, like the area's zone map.
        /// </summary>
        private List<Sensor> _sensors;

        public KeypadDialog(EventHandler eventHandler, Area area, List<Sensor> sensors, List<AlarmUser> users, string userId)
        {
            _eventHandler = eventHandler;
            _area = area;
            _sensors = sensors;
            // This is a copy sorted by name. Spinner positions index into this list, which works
            // because the adapter is filled from it in the same order.
            _users = users.OrderBy(u => u.Name).ToList();
            _userId = userId;
        }

        public void Show(Activity owner)
        {
            // Created per dialog and disposed when it closes.
            var tone = new ToneGenerator(Stream.Music, ToneGenerator.MaxVolume);
            // The idle timer is shared by every button: each press restarts it, and after 20 s
            // without a press the dialog is dismissed.
            var timer = new Timer();

            var view = owner.LayoutInflater.Inflate(Resource.Layout.Keypad, null);

            var builder = new AlertDialog.Builder(owner);
            builder.SetView(view);

            // A null or empty area name falls back to a fixed label.
            if (string.IsNullOrEmpty(_area.Name))
            {
                builder.SetTitle(Resource.String.ZoneNotLabelled);
            }
            else
            {
                builder.SetTitle(_area.Name);
            }

            SetupView(owner, view, tone, timer);

            // Cancel only dismisses the dialog; cleanup runs in the DismissEvent handler, as it
            // does for every other way of closing.
            builder.SetNegativeButton(Android.Resource.String.Cancel, delegate { /* Do nothing */ });

            var dlg = builder.Create();
            dlg.SetCanceledOnTouchOutside(false);

            // Each subscription handle is kept so the DismissEvent handler can remove exactly this
            // dialog's handlers; without that, the hub would keep calling into a closed dialog.
            var subscriptionLostConnection = _eventHandler.Subscribe<ConnectionLostEvent>(ev => dlg.Dismiss());
            var subscriptionCodeAccepted = _eventHandler.Subscribe<CodeAcceptedEvent>(ev => dlg.Dismiss());
            var subscriptionAreaSelected = _eventHandler.Subscribe<AreaSelectedEvent>(ev => dlg.Dismiss());

            // _sensors is replaced on the event's thread, and the view update and button rules
            // then run on the UI thread.
            var subscriptionSensorsChanged = _eventHandler.Subscribe<AlarmStatusEvent>(ev =>
                    {
                        _sensors = ev.State.Sensors;
                        owner.RunOnUiThread(() =>
                            {
                                // The sensors row is looked up as the first child of its
                                // container, where SetupView adds it; if that child is not a
                                // SensorsView, the update is skipped.
                                var sensorsView = view.FindViewById<LinearLayout>(Resource.Id.keypad_zone_sensors).GetChildAt(0) as SensorsView;

                                if (sensorsView != null)
                                {
                                    sensorsView.SetSensors(ev.State.Sensors);

                                    var pinTextView = view.FindViewById<TextView>(Resource.Id.keypad_pin);

                                    // The buttons are re-evaluated because a state change can
                                    // allow or block an action while the PIN stays the same.
                                    EnableButtons(view, pinTextView.Text.Length > 0);
                                }
                            });
                    });

            // This handler runs on every close path, so all cleanup is gathered here.
            dlg.DismissEvent += (sender, e) =>
                {
                    tone.Dispose();
                    timer.Dispose();
                    _eventHandler.UnSubscribe<ConnectionLostEvent>(subscriptionLostConnection);
                    _eventHandler.UnSubscribe<CodeAcceptedEvent>(subscriptionCodeAccepted);
                    _eventHandler.UnSubscribe<AreaSelectedEvent>(subscriptionAreaSelected);
                    _eventHandler.UnSubscribe<AlarmStatusEvent>(subscriptionSensorsChanged);
                    dlg.Dispose();
                };

            dlg.Show();

            timer.Elapsed += (sender, e) =>
                {
                    // Stopping first makes the timeout fire once; with AutoReset on, the timer
                    // would otherwise fire again.
                    timer.Stop();

                    dlg.Dismiss();
                };
            timer.Interval = 20000;
            timer.Start();
        }

        private void SetupView(Activity owner, View view, ToneGenerator tone, Timer timer)
        {
            var list = new ArrayAdapter<AlarmUser>(owner, Android.Resource.Layout.SimpleSpinnerItem);
            list.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            list.AddAll(_users);

            var spinner = view.FindViewById<Spinner>(Resource.Id.keypad_users_list);
            spinner.Adapter = list;

            // FindIndex returns -1 when the remembered user is not in the list or none is
            // remembered, and the spinner then stays on its default item.
            var index = _users.FindIndex(u => u.UserId == _userId);
            if (index >= 0)
            {
                spinner.SetSelection(index);
            }

            SetupButton(view, tone, timer, Resource.Id.keypad_0);
            SetupButton(view, tone, timer, Resource.Id.keypad_1);
            SetupButton(view, tone, timer, Resource.Id.keypad_2);
            SetupButton(view, tone, timer, Resource.Id.keypad_3);
            SetupButton(view, tone, timer, Resource.Id.keypad_4);
            SetupButton(view, tone, timer, Resource.Id.keypad_5);
            SetupButton(view, tone, timer, Resource.Id.keypad_6);
            SetupButton(view, tone, timer, Resource.Id.keypad_7);
            SetupButton(view, tone, timer, Resource.Id.keypad_8);
            SetupButton(view, tone, timer, Resource.Id.keypad_9);
            SetupButton(view, tone, timer, Resource.Id.keypad_arm);
            SetupButton(view, tone, timer, Resource.Id.keypad_disarm);

            var sensors = new SensorsView(owner);
            // The zone map has to be set before the sensors, because SetSensors walks the stored
            // map to place each state.
            sensors.SetZoneMap(_area.ZoneMap);
            sensors.SetSensors(_sensors);
            view.FindViewById<LinearLayout>(Resource.Id.keypad_zone_sensors).AddView(sensors);
        }

        /// <summary>
        /// The enable argument reflects whether a PIN has been typed; each button also needs the
        /// sensor rules to allow its action.
        /// </summary>
        private void EnableButtons(View view, bool enable)
        {
            bool canArm, canDisarm;
            ArmOptionsBasedOnSensors(out canArm, out canDisarm);

            view.FindViewById<Button>(Resource.Id.keypad_arm).Enabled = enable && canArm;
            view.FindViewById<Button>(Resource.Id.keypad_disarm).Enabled = enable && canDisarm;
        }

        /// <summary>
        /// With no sensor data, both actions are allowed. Otherwise only zones whose map entry is 1
        /// are counted, and _sensors must be at least as long as the zone map because it is read by
        /// zone index. For example, two general purpose zones, one Warning and one Disarmed, give
        /// zonesWarning 1 and zonesActive 1, so arming is blocked and disarming is allowed.
        /// </summary>
        private void ArmOptionsBasedOnSensors(out bool canArm, out bool canDisarm)
        {
            canArm = true;
            canDisarm = true;

            if (_sensors == null || _sensors.Count == 0)
                return;

            int zonesInArea = 0;
            int zonesActive = 0;
            int zonesWarning = 0;
            int zonesAlarmed = 0;
            for (int index = 0; index < _area.ZoneMap.Length; index++)
            {
                if (_area.ZoneMap[index] == 1)
                {
                    if (_sensors[index].Type == SensorType.AZT_GeneralPurpose)
                    {
                        zonesInArea++;

                        if (_sensors[index].State == ZoneState.AZS_Warning)
                        {
                            zonesWarning++;
                        }
                        // Counts general purpose zones that are neither disarmed nor unknown, which
                        // here means armed or active in some way.
                        if (_sensors[index].State != ZoneState.AZS_Disarmed && _sensors[index].State != ZoneState.AZS_Unknown)
                        {
                            zonesActive++;
                        }
                    }
                    else
                    {
                        // Zones that are not general purpose only affect disarming, and they count
                        // when alarmed, warning, alarming or unknown.
                        switch (_sensors[index].State)
                        {
                            case ZoneState.AZS_Alarmed:
                            case ZoneState.AZS_Warning:
                            case ZoneState.AZS_Alarming:
                            case ZoneState.AZS_Unknown:
                                zonesAlarmed++;
                                break;
                        }
                    }
                }
            }

            if (zonesWarning > 0)
            {
                canArm = false;
            }
            // Arming is also refused when every general purpose zone in the area is already
            // active. An area with no such zones is not blocked by this rule.
            if (zonesInArea > 0 && zonesInArea == zonesActive)
            {
                canArm = false;
            }

            // Disarming needs something to act on: an active general purpose zone, or another zone
            // in an alarmed, warning, alarming or unknown state.
            if (zonesActive == 0 && zonesAlarmed == 0)
            {
                canDisarm = false;
            }
        }

        private void SetupButton(View view, ToneGenerator tone, Timer timer, int buttonId)
        {
            var button = view.FindViewById<Button>(buttonId);
            var pinView = view.FindViewById<TextView>(Resource.Id.keypad_pin);

            // All twelve button handlers share this body and branch on the clicked button's id.
            button.Click += (sender, e) =>
                {
                    // Any press, even one that changes nothing, restarts the 20 s idle countdown.
                    timer.Stop();
                    timer.Start();

                    // The PIN is rebuilt from the displayed text on each press, so the TextView is
                    // the only place it is stored.
                    var pin = pinView.Text;

                    tone.StartTone(Tone.PropBeep);

                    switch (button.Id)
                    {
                        case Resource.Id.keypad_0:
                            pin += "0";
                            break;
                        case Resource.Id.keypad_1:
                            pin += "1";
                            break;
                        case Resource.Id.keypad_2:
                            pin += "2";
                            break;
                        case Resource.Id.keypad_3:
                            pin += "3";
                            break;
                        case Resource.Id.keypad_4:
                            pin += "4";
                            break;
                        case Resource.Id.keypad_5:
                            pin += "5";
                            break;
                        case Resource.Id.keypad_6:
                            pin += "6";
                            break;
                        case Resource.Id.keypad_7:
                            pin += "7";
                            break;
                        case Resource.Id.keypad_8:
                            pin += "8";
                            break;
                        case Resource.Id.keypad_9:
                            pin += "9";
                            break;
                        case Resource.Id.keypad_arm:
                        case Resource.Id.keypad_disarm:
                            if (pin.Length > 0)
                            {
                                var userPosition = view.FindViewById<Spinner>(Resource.Id.keypad_users_list).SelectedItemPosition;
                                // A position of -1 means no user is selected; the code is then not
                                // sent, but the PIN is still cleared below.
                                if (userPosition >= 0)
                                {
                                    var who = _users[userPosition].UserId;

                                    var code = new Comms.Code { Who = who, Pin = pin, RequestedAction = ActionFromId(button.Id), AreaId = _area.Id };
                                    // MainActivity's handler records the user id and sends the
                                    // code through the keypad service.
                                    _eventHandler.Notify(new CodeEnteredEvent(code));
                                }
                                pin = string.Empty;
                            }
                            break;
                    }
                    // The display is capped at ten characters. An eleventh digit is computed but
                    // not written, so the text stays at ten; for example, "1234567890" plus 5
                    // gives length 11 and is dropped.
                    if (pin.Length <= 10)
                    {
                        pinView.Text = pin;
                    }

                    // The check uses the displayed text, so after a send both buttons disable
                    // because the PIN is empty again.
                    EnableButtons(view, pinView.Text.Length > 0);
                };
        }

        /// <summary>
        /// Maps the arm and disarm buttons to their actions; any other id gives None.
        /// </summary>
        private static Comms.Code.Action ActionFromId(int id)
        {
            Comms.Code.Action action = Comms.Code.Action.None;
            switch (id)
            {
                case Resource.Id.keypad_arm:
                    action = Comms.Code.Action.Arm;
                    break;
                case Resource.Id.keypad_disarm:
                    action = Comms.Code.Action.Disarm;
                    break;
            }
            return action;
        }
    }
}
