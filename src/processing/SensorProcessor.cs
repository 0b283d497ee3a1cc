/*
 * Turns head-tracking packets from a network connection into six sensor axes, raw axis values and
 * three trigger flags, and pushes them to the DataBridge. connected must run first: it stores the
 * connection, sets active and starts the listener thread. For each packet, the listener filters
 * three floats through a dead zone, places them in slots 3 to 5 by sensorIndexes, optionally fills
 * slots 0 to 2 from the position tracker, applies prediction and publishes the result. end clears
 * active, ends the connection, waits for the worker and stops the tracker.
 */
using System;
using galrovo.data;
using System.Threading;
using galrovo.network;
using System.Diagnostics;
using tgplugins;

namespace galrovo.processing {
	class SensorProcessor : ConnectionConsumer {
		private const byte CENTER_TRIGGER_MASK = 1;
		private const byte LEFT_TRIGGER_MASK = 2;
		private const byte RIGHT_TRIGGER_MASK = 4;

		private bool active = false;
		private bool resetValues;
		private Thread worker;
		private DataBridge dataBridge;
		private PositionTrackerPlugin positionTracker;
		private ConnectionManager connection;
		private int predictiveSensor;
		private long timesSum = 0;
		private Stopwatch watch = new Stopwatch();
		private int timesCount = 1;
		private bool rotatedPosition;
		private int deadZone;
		float[] centeredValues = new float[6];

		int[] sensorIndexes = new int[] { 0, 1, 2, 0, 1, 2 };
		private int sensorVersion;

		public SensorProcessor( DataBridge dataBridge, PositionTrackerPlugin positionTracker, bool rotatedPosition, int sensorVersion ) {
			this.dataBridge = dataBridge;
			this.positionTracker = positionTracker;
			this.rotatedPosition = rotatedPosition;
			this.sensorVersion = sensorVersion;
		}

		internal void setSensorParams( int[] sensorScale, int[] sensorOrder, int predictiveSensor, int deadZone ) {
			// The clone keeps later changes to the caller's array out of the worker, which reads
			// sensorIndexes on every packet.
			this.sensorIndexes = (int[]) sensorOrder.Clone();
			this.predictiveSensor = predictiveSensor;
			this.deadZone = deadZone;
		}

		public void connected( ConnectionManager connection ) {
			dataBridge.notifyInfoMsg( DataBridge.LOG_INFO, 0, "Connection established (sensor), sensor version: " + sensorVersion );
			dataBridge.notifySensorData( new float[6], new int[6], new bool[3] );
			this.connection = connection;
			// connection and active are set before the thread starts because the listener loops on
			// active and reads from connection.
			active = true;
			worker = new Thread( this.listener );
			worker.Start();
		}

		public void notConnected( String reason ) {
		}

		/// <summary>
		/// The active check makes repeated calls do nothing; the join is skipped when end runs on
		/// the worker itself, since a thread joining itself never returns.
		/// </summary>
		public void end() {
			if ( active ) {
				active = false;
				dataBridge.notifyInfoMsg( DataBridge.LOG_STATUS, 0, "Stopping headtracking" );
				if ( connection != null ) { connection.end(); }
				if ( worker != null && worker.IsAlive ) {
					Thread.Sleep( 100 );
					if ( Thread.CurrentThread != worker ) {
						worker.Join();
					}
					worker = null;
				}
				if ( positionTracker != null ) { positionTracker.stop(); }
				dataBridge.notifyInfoMsg( DataBridge.LOG_STATUS, 0, "Headtracking stopped" );
			}
		}


		public void resetObsolete() {
			resetValues = true;
		}

		private void listener() {
			byte[] data = null;
			// Version 0 packets are 31 bytes long and all other versions 53.
			if ( sensorVersion == 0 ) {
				data = new byte[31];
			}
			else {
				data = new byte[53];
			}
			int[] axis = new int[6];
			float[] sensorAxis = new float[6];
			float[] position = new float[3];
			float[] tmpPosition = new float[3];
			bool[] trigger = new bool[3];
			float[] predictions = new float[6];
			float[] predictionDiffs = new float[6];
			// LOOP
			while ( active ) {
				try {
					// GET SENSOR AXIS DATA
					int read = connection.read( data );

					// CHECK IF DISCONNECTED
					if ( data[0] == Consts.REQ_END ) {
						dataBridge.notifyInfoMsg( DataBridge.LOG_WARNING, 0, "Client stopped requesting data" );
						break;
					}

					// CHECK IF WRONG DATA
					if ( read == -1 || data[0] != 0x21 ) {
						dataBridge.notifyInfoMsg( DataBridge.LOG_INFO, 0, "Wrong sensor data" );
						break;
					}
					tmpPosition[0] = BitConverter.ToSingle( data, 13 );
					tmpPosition[1] = BitConverter.ToSingle( data, 17 );
					tmpPosition[2] = BitConverter.ToSingle( data, 21 );
					// A value changes only when it moves by more than deadZone: with deadZone 1
					// and a held value of 10.0, a reading of 10.8 keeps 10.0 but 11.5 is taken.
					if ( Math.Abs( tmpPosition[0] - position[0] ) > deadZone ) {
						position[0] = tmpPosition[0];
					}
					if ( Math.Abs( tmpPosition[1] - position[1] ) > deadZone ) {
						position[1] = tmpPosition[1];
					}
					if ( Math.Abs( tmpPosition[2] - position[2] ) > deadZone ) {
						position[2] = tmpPosition[2];
					}

					// An order entry of 3 or more leaves that slot unchanged; the default order
					// puts the three floats in slots 3, 4 and 5.
					if ( sensorIndexes[3] < 3 ) {
						sensorAxis[sensorIndexes[3] + 3] = position[0];
					}
					if ( sensorIndexes[4] < 3 ) {
						sensorAxis[sensorIndexes[4] + 3] = position[1];
					}						
					if ( sensorIndexes[5] < 3 ) {
						sensorAxis[sensorIndexes[5] + 3] = position[2];
					}
					if ( sensorVersion == 0 ) {
						// The sbyte casts make each byte signed, so 255 reads as -1.
						axis[3] = (sbyte) data[28];
						axis[4] = (sbyte) data[29];
						axis[5] = (sbyte) data[30];
					}
					else {
						axis[3] = (sbyte) data[3];
						axis[4] = (sbyte) data[4];
						// For example, a byte 2 value of 5 sets center and right but not left.
						trigger[0] = ( data[2] & LEFT_TRIGGER_MASK ) > 0;
						trigger[1] = ( data[2] & CENTER_TRIGGER_MASK ) > 0;
						trigger[2] = ( data[2] & RIGHT_TRIGGER_MASK ) > 0;
					}

					// Brings one extra turn back into range: 190 becomes -170 and -200 becomes
					// 160.
					if ( sensorAxis[3] > 180 ) {
						sensorAxis[3] = sensorAxis[3] - 360;
					}
					else if ( sensorAxis[3] < -180 ) {
						sensorAxis[3] = sensorAxis[3] + 360;
					}
					if ( positionTracker != null ) {
						float[] currentPosition = positionTracker.getCurrentPosition( true );
						if ( rotatedPosition ) {
							// Rotates the tracked x and z around the vertical axis by the yaw in
							// slot 3; at 90 degrees x becomes the old z and z becomes the negated
							// old x.
							double rotation = Math.PI * sensorAxis[3] / 180f;
							double cos = Math.Cos( rotation );
							double sin = Math.Sin( rotation );
							sensorAxis[0] = (float)( currentPosition[0] * cos + currentPosition[2] * sin );
							sensorAxis[1] = currentPosition[1];
							sensorAxis[2] = (float)( -currentPosition[0] * sin + currentPosition[2] * cos );
						}
						else {
							sensorAxis[0] = currentPosition[0];
							sensorAxis[1] = currentPosition[1];
							sensorAxis[2] = currentPosition[2];
						}
					}

					// PREDICTION
					if ( predictiveSensor != 0 ) {
						// The output is current + diff × predictiveness. For example, with setting
						// 1 (p≈0.196), last speed 30 (scale 2) and a move from 10 to 12, the diff
						// is 4 and the output is about 12.78. A change of sign, including from
						// zero, only resets the stored value.
						float predictiveness = predictiveSensor / 5.1f;
						float updateScale = 60f / Math.Max( 5, dataBridge.getLastSpeed()[0] );
						for ( int i = 0 ; i < 6 ; i++ ) {
							if ( Math.Sign( sensorAxis[i] ) != Math.Sign( predictions[i] ) ) {
								predictions[i] = sensorAxis[i];
							}
							else {
								predictionDiffs[i] = ( sensorAxis[i] - predictions[i] ) * updateScale;
								predictions[i] = sensorAxis[i];
								sensorAxis[i] = sensorAxis[i] * ( 1 - predictiveness ) + ( sensorAxis[i] + predictionDiffs[i] ) * predictiveness;
							}
						}
					}
					dataBridge.notifySensorData( sensorAxis, axis, trigger );

					// SEND TIMING
					timesSum += watch.ElapsedMilliseconds;
					// This is true on the 201st packet, so the average is over 201 intervals; the
					// +1 avoids dividing by zero, and 2010 ms total gives 1000/11 = 90.
					if ( timesCount++ > 200 ) {
						dataBridge.notifySpeed( -1, (int) ( 1000 / ( timesSum / ( timesCount - 1 ) + 1 ) ) );
						timesSum = 0;
						timesCount = 1;
					}
					watch.Reset();
					watch.Start();

				}
				catch ( ThreadAbortException ) {
					dataBridge.notifyInfoMsg( DataBridge.LOG_STATUS, 0, "Aborting sensor processor" );
				}
				catch ( Exception e ) {
					// Errors raised after end clears active are not logged, and the loop goes on
					// to the next packet.
					if ( active ) {
						dataBridge.notifyInfoMsg( DataBridge.LOG_WARNING, 4, e.ToString() );
					}
				}
			}

		}
	}
}
