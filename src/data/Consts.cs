/*
 * Holds compile-time constants used across the namespace: timing values, a buffer size, a mouse
 * step, string tags and byte codes, all fixed at build time.
 */
using System;

namespace galrovo.data {
	class Consts {
		internal const int WAIT_DELAY = 4; 
		internal const int BUFFER_LENGTH = 1500000;
		internal const int MOUSE_INCREMENT = 5;
		internal const String LIB_KEY = "tglibva";
		internal const String SPECIAL_C = "null";
		internal const int VIDEO_LAG_TIMEOUT = 80;
		internal const int VIDEO_TIMEOUT = 5000;

		internal const String VERSION_STANDARD = "std";
		internal const byte VERSION_LINK = 2;
		internal const byte REQ_DATA = 101;
		internal const byte REQ_END = 102;
		
	}
}
