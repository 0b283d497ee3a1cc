/*
 * Holds a mutable set of configuration values: ports, tuning flags, quality levels, device details
 * and a position-tracker plugin. validate fills in default arrays for sensorScale and sensorOrder
 * when they are unset.
 */
using tgplugins;
using System;

namespace galrovo.data
{
	public class Settings
	{
		/// <summary>
		/// Replaces only null arrays, so an existing array of any length is kept as is. It always
		/// returns null, so callers never get an error string back.
		/// </summary>
		public String validate() {
			if (sensorScale == null) {
				sensorScale = new int[] { 1, 1, 1, 1, 1, 1 };
			}
			if (sensorOrder == null) {
				sensorOrder = new int[] { 0, 1, 2, 0, 1, 2 };
			}
			return null;
		}

        // network
        public int videoPort { get; set; }
        public int sensorPort { get; set; }
        public int audioPort { get; set; }
        public int[] sensorOrder { get; set; }

        // hacks
        public int predictiveRotation { get; set; }
        public int predictivePosition { get; set; }
        public bool motionBoost { get; set; }
        public int fake3dMode { get; set; }
        public bool fakeRoll { get; set; }
		/// <summary>
		/// A field rather than a property, it starts true, whereas the bool properties start false.
		/// </summary>
		public bool notifyStats = true;
		public bool queueFrames { get; set; }

		// streaming
		public bool fastCompression { get; set; }
		public int videoQuality { get; set; }
		public int audioQuality { get; set; }

		internal String ipAddress { get; set; }
		internal int videoStream { get; set; }
		internal int sensorStream { get; set; }
		internal int audioStream { get; set; }

		// device-specific 
		public DeviceSettings deviceSettings { get; set; }
		public int[] sensorScale { get; set; }
		public PositionTrackerPlugin positionTracker { get; set; }
		public bool rotatedPosition { get; set; }
		public bool usbAdb { get; set; }
		public int deadZone { get; set; }
	}
}
