/*
 * String tags naming categories of AR assets. The values mix casing, spaces and hyphens, such as
 * "km pillar", "in-ride message" and "IM", so any exact match against them must reproduce every
 * character.
 */
namespace Sydenor.Backend.AR.Object
{
    public static class ARAssetTag
    {
        public const string Barrier = "barrier";
        public const string Deco = "deco";
        public const string DistanceMarker = "distance marker";
        public const string Fans = "fans";
        public const string Gate = "gate";
        public const string IM = "IM";
        public const string KmPillar = "km pillar";
        public const string MilePillar = "mile pillar";
        public const string OneTimeSound = "onetimesound";
        public const string Sydenor = "sydenor";
        public const string Sign = "sign";
		public const string Sticker = "sticker";
        public const string Sound = "sound";
        public const string InRideMessage = "in-ride message";
        public const string Special = "special";
        public const string DepthMask = "mask object";
    }
}
