/*
 * Lists the protocol version this client speaks and the minimum peer versions at which individual
 * features apply, and callers compare a peer's ProtocolVersion against them, as crawler selection
 * does with VersionToCrawl.
 */
namespace Ixrodor.Providers.P2P {
	using System;

	public static class Protocol {
		public const int VERSION_MAJOR = 1;
		public const int VERSION_MINOR = 10;
		public static Version CurrentVersion = new Version(VERSION_MAJOR, VERSION_MINOR);
		public static Version VersionToBoost = new Version(1, 1);
		public static Version VersionToSendProgVer = new Version(1, 2);
		public static Version VersionToSendFullFields = new Version(1, 3);
		public static Version VersionToUseLocationId = new Version(1, 3);
		public static Version VersionToEncodeContents = new Version(1, 4);
		public static Version VersionToSendPeerId = new Version(1, 5);
		public static Version VersionToAcceptRetrieve = new Version(1, 6);
		public static Version VersionToSubscribeArticle = new Version(1, 7);
		public static Version VersionToSendRawDataOld = new Version(1, 8);
		public static Version VersionToSendRawData = new Version(1, 9);
		/// <summary>
		/// This equals CurrentVersion, so only peers at 1.10 or later are crawled, and two other
		/// features share the same threshold.
		/// </summary>
		public static Version VersionToCrawl = new Version(1, 10);
		public static Version VersionToUseUtc = new Version(1, 10);
		public static Version VersionToStrictCache = new Version(1, 10);
	}
}
