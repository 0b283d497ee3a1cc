/*
 * Builds a name-keyed registry of tracker plugins once at construction and serves lookups and a
 * name list from it. The glyph tracker is registered as "CamShapes" only when it lists at least
 * one device, while the ball tracker is always registered as "CamBall".
 */
using tgplugins;
using tgopencvplugin;
using System.Collections.Generic;

namespace galrovo.position
{
    class PositionTrackers
    {
        private Dictionary<string, PositionTrackerPlugin> trackers = new Dictionary<string, PositionTrackerPlugin>();

        public PositionTrackers()
        {
            tgopencvplugin.GlyphTracker glyph = new tgopencvplugin.GlyphTracker();
            string[] glyphDevices = glyph.listDevices();

            if (glyphDevices != null && glyphDevices.Length > 0)
            {
                trackers.Add("CamShapes", glyph);
            }


            tgopencvplugin.BallTracker ball = new tgopencvplugin.BallTracker();
            trackers.Add("CamBall", ball);
        }

        internal PositionTrackerPlugin getPositionTrackerPluginInstance(string positionTrackerName)
        {
            // An unknown name yields null instead of a KeyNotFoundException; a null name still
            // throws ArgumentNullException from ContainsKey.
            if (trackers.ContainsKey(positionTrackerName))
            {
                return trackers[positionTrackerName];
            }
            else
            {
                return null;
            }
        }

        internal string[] listPositionTrackerPluginNames()
        {
            // The array is sized from Count and filled by CopyTo, so its order follows the
            // dictionary's key enumeration.
            string[] names = new string[trackers.Count];
            trackers.Keys.CopyTo(names, 0);
            return names;
        }
    }
}
