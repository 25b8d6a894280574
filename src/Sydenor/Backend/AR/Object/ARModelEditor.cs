/*
 * A placed asset with its catalogue entry and file, frame, scale, animation keys, and visibility,
 * sound and message settings. Tag checks read Data.Tags, falling back to an empty list when the
 * model has no asset. Backup and Restore copy all settings. Restore swaps the asset and destroys
 * the instance when the asset or file differs, and it always sets ForceUpdateAnimation.
 */
using System.Collections.Generic;
using System.Linq;
using Sydenor.Backend.AR.Model;
using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// An asset placed by the user on the route: position relative to the trajectory at Frame, animation, visibility,
    /// sound trigger and in-ride message.
    /// </summary>
    public class ARModelEditor : ARModel
    {
        /// <summary>
        /// One list shared by every instance; Tags returns it whenever Data or its Tags is null.
        /// </summary>
        private static readonly List<string> NoTags = new List<string>();

        public ARModelEditor(ARAssetData asset, string assetFilePath)
            : base(assetFilePath)
        {
            // This Data hides the base one; the base ARModel Data stays null because the protected
            // constructor does not set it.
            Data = asset;
            Name = asset?.Name;
        }

        public new ARAssetData Data { get; private set; }

        public float Frame { get; set; }
        public Vector3 Scale { get; set; } = Vector3.one;
        public List<ARAnimationKey> Animation { get; set; }
        public bool IsHiddenOutsideAnimationRange { get; set; }
        public bool HoldCameraDistance { get; set; }
        public bool AllowAnimation { get; set; }
        public bool ForceUpdateAnimation { get; set; }
        public float Visibility { get; set; }
        public bool CustomVisibility { get; set; }

        /// <summary>
        /// Frame at which a one-time sound starts playing; -1 when not set.
        /// </summary>
        public float PlaySoundFrame { get; set; } = -1;

        public ARInRideMessage InRideMessage { get; set; }
        public bool IsCrosshatched { get; set; }

        public List<string> Tags => Data?.Tags ?? NoTags;
        /// <summary>
        /// A one-time sound also counts as a sound.
        /// </summary>
        public bool IsSound => HasTag(ARAssetTag.Sound) || IsOneTimeSound;
        public bool IsOneTimeSound => HasTag(ARAssetTag.OneTimeSound);
        public bool IsMaskObject => HasTag(ARAssetTag.DepthMask);
        public bool IsInRideMessage => HasTag(ARAssetTag.InRideMessage);
        public bool IsValidPlaySoundFrame => PlaySoundFrame >= 0;

        /// <summary>
        /// Searches the instance's children on every read; null when there is no instance.
        /// </summary>
        public AudioSource AudioSource => Instance != null ? Instance.GetComponentInChildren<AudioSource>() : null;

        public bool HasTag(string tag) => Tags.Contains(tag);

        /// <summary>
        /// Whether the model is shown at the frame when it is hidden outside its animation range.
        /// </summary>
        public bool IsVisible(float frame)
        {
            // A model without keys is always visible.
            if (Animation == null || Animation.Count == 0)
            {
                return true;
            }

            // The range is inclusive and uses the smallest and largest key frames, whatever the
            // list order. For example, keys at 300, 100 and 200 make the model visible from 100 to
            // 300.
            return frame >= Animation.Min(k => k.Frame) && frame <= Animation.Max(k => k.Frame);
        }

        public void ReplaceObject(ARAssetData asset, string filePath)
        {
            Data = asset;
            FilePath = filePath;
            Name = asset?.Name;
            // Drops the instance built from the previous file.
            DestroyInstance();
        }

        public ARModelEditor Backup()
        {
            // Built with the same Data and FilePath, so the swap check in Restore is false and the
            // copy keeps no instance of its own.
            var copy = new ARModelEditor(Data, FilePath);
            copy.Restore(this);
            return copy;
        }

        public void Restore(ARModelEditor other)
        {
            // Data is compared by reference; the asset is swapped only when it or the file
            // differs, so an unchanged restore keeps the instance.
            if (other.Data != Data || other.FilePath != FilePath)
            {
                ReplaceObject(other.Data, other.FilePath);
            }

            CopyBaseFrom(other);
            Frame = other.Frame;
            Scale = other.Scale;
            // ToList makes a new list, and keys are structs, so editing the copy's keys leaves
            // this model's keys unchanged.
            Animation = other.Animation?.ToList();
            IsHiddenOutsideAnimationRange = other.IsHiddenOutsideAnimationRange;
            HoldCameraDistance = other.HoldCameraDistance;
            AllowAnimation = other.AllowAnimation;
            Visibility = other.Visibility;
            CustomVisibility = other.CustomVisibility;
            PlaySoundFrame = other.PlaySoundFrame;
            // Copied so the backup and the live model do not share one message object.
            InRideMessage = other.InRideMessage?.Copy();
            // Set after every restore, even when no value changed.
            ForceUpdateAnimation = true;
        }
    }
}
