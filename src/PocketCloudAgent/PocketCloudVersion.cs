/*
 * Holds the agent's version string as a compile-time constant.
 */
namespace PocketCloudAgent {
	class PocketCloudVersion {
		public const string version = "2.7.15";
	}
}
