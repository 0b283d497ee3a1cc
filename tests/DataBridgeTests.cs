/*
 * Checks that the sensor speed is the truncated largest change on axes 3 to 5 (10, then 5.7 as 5,
 * while the drop of 50 on the first axes is ignored) and that -1 in notifySpeed keeps the other
 * rate.
 */
using galrovo.data;
using Xunit;

namespace galrovo.Tests
{
    public class DataBridgeTests
    {
        [Fact]
        public void sensorSpeedIsTheLargestRotationChangeAndMinusOneKeepsARate()
        {
            DataBridge dataBridge = new DataBridge(Phone.settings(8, 8));
            dataBridge.notifySensorData(new float[] { 50, 50, 50, 10, 0, 0 }, new int[6], new bool[3]);
            Assert.Equal(10, dataBridge.getSensorSpeed());
            dataBridge.notifySensorData(new float[] { 0, 0, 0, 12, -5.7f, 0 }, new int[6], new bool[3]);
            Assert.Equal(5, dataBridge.getSensorSpeed());

            dataBridge.notifySpeed(30, -1);
            dataBridge.notifySpeed(-1, 60);
            Assert.Equal(new int[] { 30, 60 }, dataBridge.getLastSpeed());
        }
    }
}
