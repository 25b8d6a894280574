/*
 * Binds one ARAssetData record to a gallery tile. It shows the icon through a CachedImage and the
 * name, with a loading suffix while the icon loads, and it turns the selected, favorite and
 * favorite-visibility USS classes on and off. A spinner turns on each Update until the image
 * reports it has loaded or SetImage supplies bytes; both paths end in HideSpinner. A favorite
 * click counts only on a selected tile and is reported through FavoriteChanged. Set can bind the
 * tile to another record, and it reloads the image only when the icon URL changes.
 */
using System;
using SydenorLib.Utils.Attributes;
using Sydenor.Backend.AR.Model;
using Sydenor.UI.Elements.CachedImage;
using Sydenor.UI.Elements.Utils;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Models.Widgets
{
    /// <summary>
    /// Represents one item in gallery.
    /// </summary>
    public class GalleryItem : BaseGalleryItem, IDisposable
    {
        private readonly VisualElement root;
        /// <summary>
        /// True while the label should end in "Loading...". It comes from the constructor, is set
        /// again when a new icon URL is assigned, and is cleared by HideSpinner.
        /// </summary>
        private bool showLoading;
        private readonly VisualElement spinner;
        private readonly VisualElement replaceIcon;
        private readonly VisualElement backgroundReplacement;
        private readonly Label label;
        
        protected readonly CachedImage image;

        /// <summary>
        /// The spinner angle in turns. It keeps adding up and is never wrapped.
        /// </summary>
        private float rotation;
        private bool selected;
        private bool replacement;

        [CanBeNull]
        public ARAssetData Data { get; private set; }

        public int Index { get; }

        public bool Selected
        {
            get => selected;
            set
            {
                selected = value;
                obj.SetClass("selected", value);
            }
        }

        public bool ShowFavorite
        {
            get => root.ClassListContains("showFavorite");
            set => root.SetClass("showFavorite", value);
        }

        private bool favorite;

        public event Action<bool> FavoriteChanged;

        public bool Favorite
        {
            get => favorite;
            set
            {
                favorite = value;
                root.SetClass("favorite", value);
            }
        }

        public bool Replacement
        {
            get => replacement;
            set
            {
                replacement = value;
                replaceIcon.SetDisplay(replacement);
                backgroundReplacement.SetDisplay(replacement);
            }
        }

        /// <summary>
        /// data must not be null, because Set reads its IconUrl and Name right away.
        /// </summary>
        public GalleryItem(VisualElement root, [NotNull] ARAssetData data, int index, bool showLoading = true) : base(root)
        {
            this.root = root;
            this.showLoading = showLoading;
            Index = index;
            spinner = root.Q("Spinner");
            replaceIcon = root.Q("Replace");
            replaceIcon.SetDisplay(false);
            label = root.Q<Label>("Label");
            backgroundReplacement = root.Q("ReplaceMode");
            image = root.Q<CachedImage>("CachedImage");
            var favoriteButton = root.Q<Button>("Icon");
            favoriteButton.pickingMode = PickingMode.Position;
            favoriteButton.RegisterCallback<ClickEvent>(FavoriteClicked, TrickleDown.NoTrickleDown);
            // When the image finishes loading, the spinner is hidden and the label drops its
            // loading suffix.
            image.ImageLoaded += HideSpinner;
            obj.tooltip = $"|{data.Name}";
            obj.DeactivateChildrenPicking();
            // Data is still null at this point, so oldUrl is null and any non-empty IconUrl starts
            // a load.
            Set(data);

            if (!showLoading)
            {
                spinner.SetDisplay(false);
            }
        }

        private void FavoriteClicked(ClickEvent evt)
        {
            // Clicks on an unselected tile are ignored and keep propagating.
            if (!Selected)
            {
                return;
            }

            Favorite = !Favorite;
            FavoriteChanged?.Invoke(Favorite);
            // Stops the click only after it has been handled here, so no other handler reacts to a
            // favorite toggle.
            evt.StopImmediatePropagation();
        }

        public void Set(ARAssetData data)
        {
            var oldUrl = Data?.IconUrl;
            Data = data;

            // Binding again with the same URL keeps the current image and label state. A null or
            // empty URL clears the image.
            if (data.IconUrl != oldUrl)
            {
                if (!string.IsNullOrEmpty(data.IconUrl))
                {
                    showLoading = true;
                    image.Url = data.IconUrl;
                }
                else
                {
                    image.Url = null;
                }
            }

            obj.tooltip = $"|{data.Name}";
            UpdateText();
        }

        public void Dispose()
        {
            image?.Dispose();
        }

        public void SetImage(byte[] data)
        {
            image.LoadUrlData(data);
            image.SetDisplay(true);
            HideSpinner();
        }

        private void UpdateText()
        {
            // Data is non-null here, because Set has always run before this.
            label.text = showLoading ? $"{Data.Name} Loading..." : Data.Name;
        }

        private void HideSpinner()
        {
            showLoading = false;
            spinner.SetDisplay(false);
            UpdateText();
        }

        private void RotateSpinner()
        {
            // A hidden spinner is not rotated.
            if (spinner.style.display == DisplayStyle.None)
            {
                return;
            }

            // Adding deltaTime/6 turns per frame gives one full turn every six seconds, whatever
            // the frame rate.
            rotation += Time.deltaTime / 6;
            spinner.style.rotate = new StyleRotate(new Rotate(new Angle(rotation, AngleUnit.Turn)));
        }

        protected override void Update()
        {
            RotateSpinner();
        }
    }
}
