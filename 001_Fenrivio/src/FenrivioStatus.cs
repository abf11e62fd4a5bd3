/*
 * Holds a snapshot of the instrument's state as plain settable values, mostly text and numbers as
 * the unit reports them, with no validation. The one derived value, GotGPSFix, is computed from
 * GpsFix each time it is read.
 */
using System;
using Fenrivio.Util;
using Fenrivio.IO;

namespace Fenrivio
{
    public class FenrivioStatus
    {
        private static readonly string GPSFixString = "Fix";

        public FenrivioMode Mode { get; set; }
        public string PowerSource { get; set; }
        public string Charger { get; set; }
        public string BatteryState { get; set; }
        public float InternalTemperature { get; set; }
        public float CurrentBearing { get; set; }
        public float CurrentRoll { get; set; }
        public float CurrentPitch { get; set; }
        public string GpsFix { get; set; }
        /// <summary>
        /// True only when GpsFix equals GPSFixString exactly, compared ordinally and
        /// case-sensitively; GpsFix must already be set, because Equals is called on it.
        /// </summary>
        public bool GotGPSFix { get { return GpsFix.Equals(GPSFixString); } }
        public int SatellitesInView { get; set; }
        public int SatellitesInUse { get; set; }
        public float CurrentPosition { get; set; }
        public string MemoryFillLevel { get; set; }
        public string WiFiPort { get; set; }
        public string SessionFileName { get; set; }
    }
}
