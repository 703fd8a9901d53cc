/*
 * A TextView that shows one alarm zone as a colored square. Set turns the zone's state into a text
 * color and a description resource, and for transitional and alarm states it adds an endless
 * fade-in/fade-out blink. Reset blanks the view and makes it unclickable. Tapping a view that
 * holds a zone shows the stored description as a short toast at the top of the screen, and
 * ToString joins the zone name with that description.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using static brateZa.Comms.AlarmState;

namespace brateZa.Views
{
    public class SensorView : TextView
    {
        Sensor _sensor;
        const string _sensorSymbol = "■";
        /// <summary>
        /// Reset leaves this unchanged, and so does a Set call whose state has no case below, so it
        /// holds the description from the last matched state.
        /// </summary>
        int _stateResId = Resource.String.zoneStateDescription_Disarmed;
        Android.Graphics.Color _disarmedColor = new Android.Graphics.Color(0xa4, 0xc5, 0x33); // Czech met green
        Android.Graphics.Color _armedColor = new Android.Graphics.Color(0xC2, 0x21, 0x38); // Bocca Red
        Android.Graphics.Color _armingColor = new Android.Graphics.Color(0xCE, 0x67, 0x2E); // Rajah
        Android.Graphics.Color _cooldownColor = new Android.Graphics.Color(0xCE, 0x67, 0x2E); // Rajah

        public SensorView(Context c) : base(c)
        {
            Init();
        }

        public SensorView(Context c, Android.Util.IAttributeSet attrs) : base(c, attrs)
        {
            Init();
        }

        public SensorView(Context c, Android.Util.IAttributeSet attrs, int defStyle) : base(c, attrs, defStyle)
        {
            Init();
        }

        /// <summary>
        /// All three constructors route here, so views built in code and views inflated from layout
        /// XML get the same size, bold face and blank starting state.
        /// </summary>
        void Init()
        {
            SetTextSize(Android.Util.ComplexUnitType.Dip, 20);
            SetTypeface(null, Android.Graphics.TypefaceStyle.Bold);
            Reset();
            Click += (object sender, EventArgs e) => {
                // After Reset, _sensor is null, so a tap shows no toast even though the handler
                // stays attached.
                if (_sensor != null) {
                    var toast = Toast.MakeText(Context, _stateResId, ToastLength.Short);
                    toast.SetGravity(GravityFlags.Top, 0, 0);
                    toast.Show();
                }
            };
        }

        protected override void OnDetachedFromWindow()
        {
            // Stops any infinite blink so it does not keep running for a view that has left the
            // window.
            ClearAnimation();
            base.OnDetachedFromWindow();
        }

        public void Reset()
        {
            ClearAnimation();
            Text = string.Empty;
            SetTextColor(Android.Graphics.Color.Gray);
            Clickable = false;
            _sensor = null;
        }

        /// <summary>
        /// Each call replaces the previous zone. Clearing first makes a zone that moves from a
        /// blinking state to a steady one stop blinking.
        /// </summary>
        public void Set(Sensor zone)
        {
            ClearAnimation();

            // Only delayed-type sensors get the visible square; other types get empty text.
            Text = (zone.Type == SensorType.AST_Delay) ? _sensorSymbol : string.Empty;
            _sensor = zone;

            var animDuration = 0;
            // A state with no case keeps gray and the previous description id.
            var color = Android.Graphics.Color.Gray;
            switch (zone.State)
            {
                case ZoneState.AZS_Disarmed: 
                    _stateResId = Resource.String.zoneStateDescription_Disarmed;
                    color = _disarmedColor;
                    break;
                case ZoneState.AZS_Arming: 
                    _stateResId = Resource.String.zoneStateDescription_Arming;
                    color = _armingColor;
                    animDuration = 200;
                    break;
                case ZoneState.AZS_Armed: 
                    _stateResId = Resource.String.zoneStateDescription_Armed;
                    color = _armedColor;
                    break;
                case ZoneState.AZS_Warning: 
                    _stateResId = Resource.String.zoneStateDescription_Warning;
                    color = _armedColor;
                    animDuration = 200;
                    break;
                case ZoneState.AZS_Alarming: 
                    _stateResId = Resource.String.zoneStateDescription_Alarming;
                    color = _armedColor;
                    animDuration = 50;
                    break;
                case ZoneState.AZS_Alarmed: 
                    _stateResId = Resource.String.zoneStateDescription_Alarmed;
                    color = _armedColor;
                    animDuration = 1000;
                    break;
                case ZoneState.AZS_Cooldown: 
                    _stateResId = Resource.String.zoneStateDescription_Cooldown;
                    color = _cooldownColor;
                    animDuration = 1000;
                    break;
            }

            SetTextColor(color);

            // The duration is each half of the blink, since the 0-to-1 alpha animation reverses
            // forever. Alarming at 50 ms gives a 100 ms cycle, about ten flashes a second; Alarmed
            // and Cooldown at 1000 ms pulse once every two seconds.
            if (animDuration > 0)
            {
                var anim = new AlphaAnimation(0, 1);
                anim.Duration = animDuration;
                anim.StartOffset = 20;
                anim.RepeatMode = RepeatMode.Reverse;
                anim.RepeatCount = Animation.Infinite;
                StartAnimation(anim);
            }
            Clickable = true;
        }

        /// <summary>
        /// Returns empty text while no zone is set; otherwise it fills the zoneToString format with
        /// the zone name and the current state description.
        /// </summary>
        public override string ToString()
        {
            if (_sensor != null) {
                var stateDescription = Context.GetString(_stateResId);
                return string.Format(Context.GetString(Resource.String.zoneToString), _sensor.Name, stateDescription);
            }
            return string.Empty;
        }
    }
}
