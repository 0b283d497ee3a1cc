/*
 * Keeps the latest sensor values and stream rates for the processors, prints every update to the
 * console, and captures the screen for the video side. The sensor speed is derived on each sensor
 * update from the rotation values, and the two rates are merged so that one side can report
 * without clearing the other. The captured bitmap is a single object, overwritten by each capture
 * and shared by every caller.
 */
using System;
using System.Drawing;

namespace galrovo.data
{
    /// <summary>
    /// Bridge between the processors and the user: messages, head-tracking values and rates go to the
    /// console, and the frames to stream come from the screen.
    /// </summary>
    class DataBridge
    {
        internal const int LOG_STATUS = 0;
        internal const int LOG_INFO = 1;
        internal const int LOG_WARNING = 3;

        internal float[] sensorAxis = new float[6];
        internal int[] axis = new int[6];
        internal bool[] trigger = new bool[3];

        private int sensorSpeed = 0;
        private int[] lastSpeed = new int[2];
        private Settings settings;
        private Bitmap screen;

        public DataBridge(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Level and code are not used; every message is printed alike.
        /// </summary>
        public void notifyInfoMsg(int level, int code, String message)
        {
            Console.WriteLine(message);
        }

        public void notifySensorData(float[] sensorAxis, int[] axis, bool[] trigger)
        {
            float change = 0;
            // Only indices 3 to 5 count: going from 10, 0, 0 to 12, -5.7, 0 the largest change is
            // 5.7, stored as 5; the first call compares against zeros.
            for (int i = 3; i < 6; i++)
            {
                change = Math.Max(change, Math.Abs(sensorAxis[i] - this.sensorAxis[i]));
            }
            sensorSpeed = (int)change;
            // The values are copied, so the caller may reuse its arrays; arrays shorter than 6, 6
            // and 3 make Array.Copy throw.
            Array.Copy(sensorAxis, this.sensorAxis, 6);
            Array.Copy(axis, this.axis, 6);
            Array.Copy(trigger, this.trigger, 3);
            Console.WriteLine("Sensor " + String.Join(" ", sensorAxis) + " axis " + String.Join(" ", axis) + " triggers " + String.Join(" ", trigger));
        }

        public int getSensorSpeed()
        {
            return sensorSpeed;
        }

        public void notifySpeed(int video, int sensor)
        {
            if (video != -1)
            {
                lastSpeed[0] = video;
            }
            if (sensor != -1)
            {
                lastSpeed[1] = sensor;
            }
            Console.WriteLine("Video " + lastSpeed[0] + " fps, sensor " + lastSpeed[1] + " per second");
        }

        public int[] getLastSpeed()
        {
            return lastSpeed;
        }

        /// <summary>
        /// The top-left corner of the screen at the phone's size, in one reused bitmap.
        /// </summary>
        public Bitmap notifyRequestBitmap()
        {
            if (screen == null)
            {
                // The size is fixed on the first call; later changes to deviceSettings do not
                // resize it.
                screen = new Bitmap(settings.deviceSettings.width, settings.deviceSettings.height);
            }
            using (Graphics graphics = Graphics.FromImage(screen))
            {
                graphics.CopyFromScreen(0, 0, 0, 0, screen.Size);
            }
            return screen;
        }
    }
}
