/*
 * Integer codes for message types, plus LONG and STRING tags that prefix typed values inside
 * payloads.
 */
namespace csBridge {
	static class ControlMessage {
		public const int ABORT = 0;
		public const int START_STOP = 1;
		public const int PAUSE_RESUME = 2;
		public const int STATUS = 3;
		public const int COMPLETE = 4;
		public const int DATA = 5;
		public const int RESULTS = 6;
		public const int INITIALIZE = 7;
		public const int LONG = -1;
		public const int STRING = -2;
	}
}
