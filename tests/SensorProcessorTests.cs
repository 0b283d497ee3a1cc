/*
 * Checks how SensorProcessor turns head-tracking packets from a Phone into DataBridge values: byte
 * 0 marks the packet, yaw, pitch and roll are floats at offsets 13, 17 and 21, and the last
 * constructor argument selects a 53-byte or a 31-byte layout. Each test sets the axis order,
 * prediction and dead zone through setSensorParams before connecting, sends packets, and polls
 * sensorAxis, trigger or axis until the expected value lands, since processing runs on the
 * connection's own thread. end is called inside each using block, before the Phone closes its
 * side.
 */
using System;
using galrovo.data;
using galrovo.position;
using galrovo.processing;
using Xunit;

namespace galrovo.Tests
{
    public class SensorProcessorTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with a fresh DataBridge.
        /// </summary>
        private DataBridge dataBridge = new DataBridge(Phone.settings(8, 8));

        private static byte[] packet(int size, float yaw, float pitch, float roll)
        {
            byte[] data = new byte[size];
            data[0] = 0x21;
            // BitConverter writes each float as 4 bytes in the machine's byte order.
            BitConverter.GetBytes(yaw).CopyTo(data, 13);
            BitConverter.GetBytes(pitch).CopyTo(data, 17);
            BitConverter.GetBytes(roll).CopyTo(data, 21);
            return data;
        }

        private Phone connect(SensorProcessor sensor, int[] order, int prediction, int deadZone)
        {
            // With order 0,1,2,0,1,2, yaw, pitch and roll land in sensorAxis 3, 4 and 5, and the
            // first three slots stay 0 without a tracker.
            sensor.setSensorParams(new int[6], order, prediction, deadZone);
            return new Phone(dataBridge, sensor);
        }

        private void sendAndWait(Phone phone, byte[] data, Func<float[], bool> processed)
        {
            phone.write(data);
            // The message shows the current axes if the wait times out.
            Assert.True(Phone.waitFor(() => processed(dataBridge.sensorAxis)), String.Join(" ", dataBridge.sensorAxis));
        }

        [Fact]
        public void packetInTwoPiecesArrivesWhole()
        {
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
            {
                byte[] data = packet(53, 30, 20, 10);
                // 15 bytes, a pause, then the remaining 38 make one 53-byte packet; all three
                // values must appear together, not from a half-read packet.
                phone.stream.Write(data, 0, 15);
                System.Threading.Thread.Sleep(200);
                phone.stream.Write(data, 15, 38);
                Assert.True(Phone.waitFor(() => dataBridge.sensorAxis[5] == 10));
                Assert.Equal(new float[] { 0, 0, 0, 30, 20, 10 }, dataBridge.sensorAxis);
                sensor.end();
            }
        }

        [Fact]
        public void deadZoneKeepsSmallChangesAndYawWraps()
        {
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 2))
            {
                sendAndWait(phone, packet(53, 10, 0, 5), axis => axis[5] == 5);
                // Dead zone 2: yaw going from 10 to 11.5 moves only 1.5 and is held at 10, while
                // roll going from 5 to 10 moves 5 and is taken.
                sendAndWait(phone, packet(53, 11.5f, 0, 10), axis => axis[5] == 10);
                Assert.Equal(10, dataBridge.sensorAxis[3]);
                // 12.5 is 2.5 from the held 10, so it passes; 200 then wraps to -160 and -190 to
                // 170, keeping yaw within a 360-degree range.
                sendAndWait(phone, packet(53, 12.5f, 0, 10), axis => axis[3] == 12.5f);
                sendAndWait(phone, packet(53, 200, 0, 10), axis => axis[3] == -160);
                sendAndWait(phone, packet(53, -190, 0, 10), axis => axis[3] == 170);
                sensor.end();
            }
        }

        [Fact]
        public void axisOrderMovesAndDropsValues()
        {
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            // Slot 3 takes index 2 (roll, 30), slot 5 takes index 0 (yaw, 10), and slot 4's index
            // 3 names no angle, so it stays 0.
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 2, 3, 0 }, 0, 0))
            {
                sendAndWait(phone, packet(53, 10, 20, 30), axis => axis[5] == 10);
                Assert.Equal(new float[] { 0, 0, 0, 30, 0, 10 }, dataBridge.sensorAxis);
                sensor.end();
            }
        }

        [Fact]
        public void triggersAndAxesOfBothVersions()
        {
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
            {
                byte[] data = packet(53, 1, 0, 0);
                // Trigger byte 5 (bits 0 and 2) reads as false, true, true, and bytes 3 and 4 are
                // signed axis values, 10 and -10.
                data[2] = 1 | 4;
                data[3] = 10;
                data[4] = unchecked((byte)-10);
                sendAndWait(phone, data, axis => axis[3] == 1);
                Assert.Equal(new bool[] { false, true, true }, dataBridge.trigger);
                Assert.Equal(new int[] { 0, 0, 0, 10, -10, 0 }, dataBridge.axis);
                sensor.end();
            }

            sensor = new SensorProcessor(dataBridge, null, false, 0);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
            {
                // In version 0 the packet is 31 bytes, and its last three bytes give the signed
                // axes 5, 6 and -7.
                byte[] data = packet(31, 2, 0, 0);
                data[28] = 5;
                data[29] = 6;
                data[30] = unchecked((byte)-7);
                sendAndWait(phone, data, axis => axis[3] == 2);
                Assert.Equal(new int[] { 0, 0, 0, 5, 6, -7 }, dataBridge.axis);
                sensor.end();
            }
        }

        [Fact]
        public void predictionExtrapolatesTheLastChange()
        {
            dataBridge.notifySpeed(60, -1);
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 5, 0))
            {
                sendAndWait(phone, packet(53, 10, 0, 0), axis => axis[3] == 10);
                sendAndWait(phone, packet(53, 20, 0, 0), axis => axis[3] != 10);
                // Yaw moved 10 between packets; with prediction 5 the expected value is 20 plus 10
                // times 5/5.1, about 29.804, checked to 3 decimals.
                Assert.Equal(20 + 10 * 5 / 5.1f, dataBridge.sensorAxis[3], 3);
                sensor.end();
            }
        }

        [Fact]
        public void stopByteAndWrongByteEndTheLoop()
        {
            Phone.captureLog();
            SensorProcessor sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
            {
                byte[] data = packet(53, 0, 0, 0);
                // A first byte of 0x66 ends the loop with the stop message, while the all-zero
                // packet below ends it as wrong data.
                data[0] = 0x66;
                phone.write(data);
                Assert.True(Phone.logged("Client stopped requesting data"));
                sensor.end();
            }

            sensor = new SensorProcessor(dataBridge, null, false, 1);
            using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
            {
                phone.write(new byte[53]);
                Assert.True(Phone.logged("Wrong sensor data"));
                sensor.end();
            }
        }

        [Fact]
        public void trackerPositionIsRotatedByTheYawOrTakenAsItIs()
        {
            // The test expects CamBall to report the position 1,5,2 set here; with yaw 90 and
            // rotation on, x 1 and z 2 become 2 and -1, and y 5 is kept either way.
            Environment.SetEnvironmentVariable("TRACKER_POSITION", "1,5,2");
            foreach (bool rotated in new bool[] { true, false })
            {
                SensorProcessor sensor = new SensorProcessor(dataBridge, new PositionTrackers().getPositionTrackerPluginInstance("CamBall"), rotated, 1);
                using (Phone phone = connect(sensor, new int[] { 0, 1, 2, 0, 1, 2 }, 0, 0))
                {
                    sendAndWait(phone, packet(53, 90, 0, 0), axis => axis[1] == 5);
                    Assert.Equal(rotated ? 2 : 1, dataBridge.sensorAxis[0], 4);
                    Assert.Equal(rotated ? -1 : 2, dataBridge.sensorAxis[2], 4);
                    sensor.end();
                }
            }
            // Cleared afterwards so later tests see no tracker position.
            Environment.SetEnvironmentVariable("TRACKER_POSITION", null);
        }

        [Fact]
        public void trackersListCamBallAndNoUnknownName()
        {
            PositionTrackers trackers = new PositionTrackers();
            Assert.Contains("CamBall", trackers.listPositionTrackerPluginNames());
            // An unknown name yields null rather than an exception.
            Assert.Null(trackers.getPositionTrackerPluginInstance("CamNone"));
        }
    }
}
