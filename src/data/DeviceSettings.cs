/*
 * Packs a device's display size, scale, screen and lens centers and four warp values, plus
 * descriptive strings, into one mutable object. The constructor copies each argument into its
 * matching property, and getSensorVersion derives a number from deviceType alone.
 */
namespace galrovo.data
{
	public class DeviceSettings
	{

        /// <summary>
        /// Arguments are positional: two ints then twelve floats, so swapping two float arguments
        /// compiles without complaint and silently assigns the wrong values.
        /// </summary>
        public DeviceSettings(int width, int height, float scaleX, float scaleY, float scaleInX,
			float scaleInY, float screenCenterX, float screenCenterY, float lensCenterX, float lensCenterY, float warpX, float warpY, 
            float warpZ, float warpW, string videoSupport, string sensorSupport, string deviceType, string version, string brand)  {
            this.width = width;
            this.height = height;

            this.scaleX = scaleX;
            this.scaleY = scaleY;

            this.scaleInX = scaleInX;
            this.scaleInY = scaleInY;

            this.screenCenterX = screenCenterX;
            this.screenCenterY = screenCenterY;

            this.lensCenterX = lensCenterX;
            this.lensCenterY = lensCenterY;

            this.warpX = warpX;
            this.warpY = warpY;
            this.warpZ = warpZ;
            this.warpW = warpW;

            this.videoSupport = videoSupport;
            this.sensorSupport = sensorSupport;
            this.deviceType = deviceType;
			this.version = version;
			this.brand = brand;
        }

		/// <summary>
		/// Returns 1 only when deviceType equals "android" exactly, compared case-sensitively; any
		/// other value, including null, gives 0. Calling Equals on the literal keeps a null
		/// deviceType from throwing.
		/// </summary>
		public int getSensorVersion ()
		{
			if (!"android".Equals(deviceType)) return 0;
			return 1;
			
		}

		/// <summary>
		/// Every property has a public setter, so values passed to the constructor can be replaced
		/// afterwards.
		/// </summary>
		public int width { get; set; }
		public int height { get; set; }

		public float scaleX { get; set; }
		public float scaleY { get; set; }

		public float scaleInX { get; set; }
		public float scaleInY { get; set; }

		public float screenCenterX { get; set; }
		public float screenCenterY { get; set; }

		public float lensCenterX { get; set; }
		public float lensCenterY { get; set; }

		public float warpX { get; set; }
		public float warpY { get; set; }
		public float warpZ { get; set; }
		public float warpW { get; set; }

		public string videoSupport { get; set; }
		public string sensorSupport { get; set; }
		public string deviceType { get; set; }
		public string version { get; set; }
		public string brand { get; set; }

    }
}
