/*
 * Shows a horizontal row of SensorView indicators, one for each zone map entry equal to 1. It
 * takes a full per-zone sensor list and hands each mapped zone's sensor to the next child in
 * order. SetZoneMap must run before SetSensors, which relies on the stored map.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using static brateZa.Comms.AlarmState;

namespace brateZa.Views
{
    public class SensorsView : LinearLayout
    {
        private byte[] _zoneMap;

        public SensorsView(Context c)
            : base(c)
        {
            Init();
        }

        public SensorsView(Context c, IAttributeSet attrs)
            : base(c, attrs)
        {
            Init();
        }

        private void Init()
        {
            SetGravity(GravityFlags.Left);
            Orientation = Orientation.Horizontal;
            LayoutParameters = new LinearLayout.LayoutParams(WindowManagerLayoutParams.WrapContent, WindowManagerLayoutParams.WrapContent);
        }

        /// <summary>
        /// Each call adds another child for every entry equal to 1.
        /// </summary>
        public void SetZoneMap(byte[] zoneMap)
        {
            _zoneMap = zoneMap;

            foreach (var value in zoneMap)
            {
                if (value == 1)
                {
                    var sensorView = new SensorView(Context);
                    AddView(sensorView);
                }
            }
        }

        internal void SetSensors(List<Sensor> sensors)
        {
            var index = 0;
            // The zone index and the child index advance separately. For example, zone map {1,0,1}
            // gives two children: child 0 gets sensors[0] and child 1 gets sensors[2]. The sensors
            // list must cover every mapped zone index.
            for (var zoneIndex = 0; zoneIndex < _zoneMap.Length; zoneIndex++)
            {
                if (_zoneMap[zoneIndex] == 1)
                {
                    var child = GetChildAt(index) as SensorView;
                    if (child != null)
                    {
                        child.Set(sensors[zoneIndex]);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Resets every SensorView child and leaves the zone map unchanged.
        /// </summary>
        public void Reset()
        {
            for (var index = 0; index < ChildCount; index++)
            {
                var child = GetChildAt(index) as SensorView;
                if (child != null)
                {
                    child.Reset();
                }
            }
        }
    }
}
