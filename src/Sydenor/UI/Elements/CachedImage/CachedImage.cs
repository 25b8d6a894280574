/*
 * Shows an image from MediaCache as this element's background by decoding the cached bytes into a
 * texture the element owns. Setting Url loads the cached bytes at once. A subscription to the
 * static MediaCache.ItemRefreshed event reloads the image when fresh data arrives for the same
 * URL. Each new texture replaces and destroys the previous one, and Dispose unsubscribes from the
 * static event and destroys the last texture.
 */
using System;
using Sydenor.Backend.Http;
using UnityEngine;
using UnityEngine.UIElements;

namespace Sydenor.UI.Elements.CachedImage
{
    [UxmlElement]
    public partial class CachedImage : VisualElement, IDisposable
    {
        private string url;
        private Texture2D currentTexture;

        public event Action ImageLoaded;

        public CachedImage()
        {
            MediaCache.ItemRefreshed += MediaCache_ItemRefreshed;
        }

        public void Dispose()
        {
            MediaCache.ItemRefreshed -= MediaCache_ItemRefreshed;

            if (currentTexture == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(currentTexture);
            currentTexture = null;
        }

        public string Url
        {
            get
            {
                return url;
            }

            set
            {
                // Assigning the same URL again does nothing, so no texture is rebuilt.
                if (url == value)
                {
                    return;
                }

                url = value;
                ReloadUrl();
            }
        }

        private void ReloadUrl()
        {
            if (!string.IsNullOrEmpty(url))
            {
                LoadUrlData(MediaCache.Get(url));
            }
            else
            {
                SetTexture(null);
            }
        }

        public void LoadUrlData(byte[] data)
        {
            Texture2D texture = global::SydenorLib.Utils.UIUtils.CreateTexture(data, false);
            SetTexture(texture);
        }

        private void SetTexture(Texture2D texture)
        {
            // Destroying the previous texture here keeps one texture alive per element.
            if (currentTexture != null)
            {
                UnityEngine.Object.Destroy(currentTexture);
            }

            currentTexture = texture;
            style.backgroundImage = texture;
            ImageLoaded?.Invoke();
        }

        private void MediaCache_ItemRefreshed(object sender, MediaCacheEventArgs e)
        {
            // Refreshes for other URLs are ignored.
            if (e.Url != url)
            {
                return;
            }

            LoadUrlData(e.Data);
        }

    }
}
