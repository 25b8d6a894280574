/*
 * Holds the JSON-mapped description of an AR asset (name, tags, URLs, rotation, scale, stacking
 * sizes and flags) under snake_case keys, with a copy constructor for duplicating one.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using SydenorLib.AR;

namespace Sydenor.Backend.AR.Model
{
	public class ARAssetData
	{
		[JsonPropertyName("name")]
		public string Name { get; set; }
		[JsonPropertyName("tags")]
		public List<string> Tags { get; set; }
		[JsonPropertyName("asset_url")]
		public string AssetUrl { get; set; }
		[JsonPropertyName("icon_url")]
		public string IconUrl { get; set; }
		[JsonPropertyName("rotation")]
		public VectorData Rotation { get; set; }
		[JsonPropertyName("scale")]
		public VectorData Scale { get; set; }
		[JsonPropertyName("auto_side_flip")]
		public bool AutoSideFlip { get; set; }
		[JsonPropertyName("length")]
		public float StackingLength { get; set; }
		[JsonPropertyName("width")]
		public float StackingWidth { get; set; }
		[JsonPropertyName("length_spacing")]
		public float StackingLengthSpacing { get; set; }
		[JsonPropertyName("admin_only")]
		public bool AdminOnly { get; set; }

		public ARAssetData() { }

		/// <summary>
		/// A null source leaves every property at its default, including null Tags, Rotation and
		/// Scale. Otherwise Tags is copied into a new list, and Rotation and Scale are rebuilt
		/// through a Unity vector, so the copy owns its own instances. Missing values become an
		/// empty list or a default VectorData.
		/// </summary>
		public ARAssetData(ARAssetData other)
		{
			if (other == null)
				return;
			
			Name = other.Name;
			AssetUrl = other.AssetUrl;
			IconUrl = other.IconUrl;
			AutoSideFlip = other.AutoSideFlip;
			AdminOnly = other.AdminOnly;
			StackingLength = other.StackingLength;
			StackingWidth = other.StackingWidth;
			StackingLengthSpacing = other.StackingLengthSpacing;
			this.Tags = other.Tags != null ? new List<string>(other.Tags) : new List<string>();
			this.Rotation = other.Rotation != null ? new VectorData(other.Rotation.ToUnityVector()) : new VectorData();
			this.Scale = other.Scale != null ? new VectorData(other.Scale.ToUnityVector()) : new VectorData();
		}
	}
}
