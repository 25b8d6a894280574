/*
 * Draws a route's altitude profile into a texture for a summary tile. The generator picks an
 * ascent tier from climb per distance, which caps the curve's height. It samples altitude once per
 * pixel column at even distance steps and shifts the curve so its peak reaches the top. Each
 * column gets a gradient fill under an edge-blended line, and the columns are transposed into the
 * row-major array that SetPixels takes. RouteTile reads its size from the Background element's
 * classes when it is built and picks the large or small texture from that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydenorLib.Logging;
using SydenorLib.Maths;
using SydenorLib.Utils.Drawing;
using UnityEngine;
using UnityEngine.UIElements;
using static Sydenor.UI.ColorsLegacy.Design3.NonContextual;
using Sydenor.Backend.AR.Model;
using Sydenor.UI.Elements.Utils;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;

namespace Sydenor.UI.Screens.Summary.Widgets
{
    public static class TileRouteProfileGenerator
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        public static Texture2D GetSmallProfileTexture(IReadOnlyList<SimplifiedGpsDataPoint> geometry,
            int ascendedMeters)
        {
            var texture = new Texture2D(408, 50, TextureFormat.RGBA32, true);
            // Progress 0 gives a progress index of 0, so no column lies left of it and every
            // column is drawn in the second colour with its gradient.
            CreateProfileTexture(texture, 4, geometry, ascendedMeters, JonquilYellow.Default, ElectricIndigo.Default, 0f);
            return texture;
        }

        public static Texture2D GetLargeProfileTexture(IReadOnlyList<SimplifiedGpsDataPoint> geometry,
            int ascendedMeters)
        {
            var texture = new Texture2D(840, 60, TextureFormat.RGBA32, true);
            CreateProfileTexture(texture, 4, geometry, ascendedMeters, JonquilYellow.Default, ElectricIndigo.Default, 0f);
            return texture;
        }

        private static void CreateProfileTexture(Texture2D texture, int lineThickness,
            IReadOnlyList<SimplifiedGpsDataPoint> geometry, int ascendedMeters,
            Color color1, Color color2, float progress)
        {
            // On any issue the method returns without drawing; only the geometry case also clears
            // the texture to transparent.
            if(CheckForIssues(texture, geometry, out var issue))
            {
                Log.Warn("Profile texture generation failed: " + issue);
                return;
            }

            var width = texture.width;
            var height = texture.height;

            // Columns left of this index use the first colour; with progress 0.5 and width 408,
            // columns 0 to 203 would use it.
            var progressIndex = Mathf.RoundToInt(width * progress);

            var color1DownTransparent = new Color(color1.r, color1.g, color1.b, 0.5f);
            var color1TopTransparent = new Color(color1.r, color1.g, color1.b, 0f);

            var color2DownTransparent = new Color(color2.r, color2.g, color2.b, 0.5f);
            var color2TopTransparent = new Color(color2.r, color2.g, color2.b, 0f);

            var normalizedGeometry = NormalizeGeometry(geometry, width, ascendedMeters);
            var linearGradient = Graphics2DUtils.CreateLinearGradientPixels(height,
                new[] { color1TopTransparent, color1DownTransparent }, null);
            var linearGradient2 = Graphics2DUtils.CreateLinearGradientPixels(height,
                new[] { color2TopTransparent, color2DownTransparent }, null);
            // Copied over the gradient above the line so the fill only shows beneath the curve.
            var transparentColumn = new Color[height];
            Array.Fill(transparentColumn, Color.clear);
            var pixelsColumnMajor = new Color[width][];
            for (var x = 0; x < width; x++)
            {
                var lineColor = x < progressIndex ? color1 : color2;

                pixelsColumnMajor[x] = new Color[height];
                Array.Copy(x < progressIndex ? linearGradient : linearGradient2, pixelsColumnMajor[x], height);

                // Maps a normalized value into a band that leaves 0.75 line widths free at the top
                // and bottom; with height 50 and thickness 4, a value of 0 lands on row 3 and a
                // value of 1 on row 47.
                var lineMaxY = normalizedGeometry[x] * (height - lineThickness * 1.5f) + lineThickness * 1.5f / 2;
                var lineMaxYInt = Mathf.RoundToInt(lineMaxY);
                Array.ConstrainedCopy(transparentColumn, 0, pixelsColumnMajor[x], lineMaxYInt, height - lineMaxYInt);

                var lineHalfThickness = (float)lineThickness / 2;
                // Steep columns get a taller vertical cross-section so the line keeps a similar
                // visual width where it slopes.
                lineHalfThickness *= GetThicknessCompensation(normalizedGeometry, x, height);
                var lineBound1 = lineMaxY - lineHalfThickness;
                var lineBound2 = lineMaxY + lineHalfThickness;
                // Rows are clamped to the texture so a line near an edge cannot index outside the
                // column.
                for (var y = Mathf.Clamp(Mathf.FloorToInt(lineBound1), 0, height - 1); y <= Mathf.Clamp(Mathf.CeilToInt(lineBound2), 0, height - 1); y++)
                {
                    // Rows the line only partly covers blend the line colour with the pixel
                    // already there by the uncovered fraction: with lineBound1 at 10.4, row 10
                    // gets 60% line colour.
                    var color = y < lineBound1 ? Color.Lerp(lineColor, pixelsColumnMajor[x][y], lineBound1 - y) :
                        y > lineBound2 ? Color.Lerp(lineColor, pixelsColumnMajor[x][y], y - lineBound2) : lineColor;
                    pixelsColumnMajor[x][y] = color;
                }
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            // SetPixels takes rows from the bottom up, so row 0 is the bottom of the profile and
            // higher altitudes use higher rows.
            texture.SetPixels(FlattenColumnMajor(pixelsColumnMajor));
            texture.Apply();
        }

        /// <summary>
        /// Returns true with a reason when drawing cannot proceed. A missing geometry or one with a
        /// single point also wipes the texture to fully transparent, so the tile shows no profile.
        /// </summary>
        private static bool CheckForIssues(Texture2D texture, IReadOnlyList<SimplifiedGpsDataPoint> geometry, out string issue)
        {
            if (texture == null)
            {
                issue = "texture is null";
                return true;
            }

            if (!texture.isReadable)
            {
                issue = "texture is not readable";
                return true;
            }

            // NormalizeGeometry divides by width minus one, so a width of one pixel would give an
            // infinite distance step.
            if (texture.width < 2 || texture.height < 2)
            {
                issue = "texture is too small";
                return true;
            }
            
            if (geometry == null || geometry.Count <= 1)
            {
                issue = "geometry " + (geometry == null ? "is null" : "contains less than 2 points");
                var pixels = new Color32[texture.width * texture.height];
                Array.Fill(pixels, new Color32(0, 0, 0, 0));
                texture.SetPixels32(pixels);
                texture.Apply();
                return true;
            }

            issue = null;
            return false;
        }

        /// <summary>
        /// Returns the compensation factor for the cross section needed per height to compensate curvature on steeper parts of route.
        /// </summary>
        private static float GetThicknessCompensation(float[] values, int index, int height)
        {
            var current = height * values[index];
            var previous = height * values[Mathf.Clamp(index - 1, 0, values.Length - 1)];
            var next = height * values[Mathf.Clamp(index + 1, 0, values.Length - 1)];
            
            var previousDiff = Math.Abs(current - previous);
            var nextDiff = Math.Abs(next - current);
            // sqrt(1 + d²) is the length of a step one column wide and d pixels tall; a rise of 3
            // pixels gives about 3.16. At the first or last column the clamped neighbour is the
            // current column, so that side contributes 1.
            var compensationPrevious = Mathf.Sqrt(1 + previousDiff * previousDiff);
            var compensationNext = Mathf.Sqrt(1 + nextDiff * nextDiff);

            var result = (compensationPrevious + compensationNext) / 2;
            return result;
        }

        /// <summary>
        /// Classifies the route by metres climbed per 100 km: below 700 is Flat, below 1500 is
        /// Hilly, otherwise Mountain; 1000 m over 80 km gives 1250, which is Hilly. Zero depends
        /// only on the altitude range, not on ascendedMeters.
        /// </summary>
        public static AscendTier GetAscentTier(IReadOnlyList<SimplifiedGpsDataPoint> geometry, int ascendedMeters)
        {
            var altMin = MinAltitude(geometry);
            var altMax = MaxAltitude(geometry);
            var routeDistanceInMeters = geometry.Last().Distance; // The last point distance is the same as total distance

            var ascent = altMax - altMin;
            
            if (ascent <= 0)
            {
                return AscendTier.Zero;
            }

            // A last distance of zero makes this infinite or NaN, and both fail the comparisons
            // below and give Mountain.
            var ascentProgress = ascendedMeters * (100000.0f / routeDistanceInMeters);
            
            if (ascentProgress < 700.0f) 
            {
                return AscendTier.Flat;
            }

            return ascentProgress < 1500.0f ? AscendTier.Hilly : AscendTier.Mountain;
        }

        /// <summary>
        /// Returns the index of a point with exactly this distance, or else the complement of
        /// BinarySearch's negative result. That is the index of the first farther point, or Count
        /// when the distance lies beyond the last point. Points must be sorted by distance for the
        /// search to hold.
        /// </summary>
        private static int IndexOfPointForDistance(IReadOnlyList<SimplifiedGpsDataPoint> geometry, float distance)
        {
            var index = geometry.ToList().BinarySearch(new SimplifiedGpsDataPoint { Distance = distance },
                new GeometryDistanceComparator());
            return index >= 0 ? index : ~index;
        }

        /// <summary>
        /// Compares by Distance alone, so a probe point with only Distance set can be searched for.
        /// </summary>
        public class GeometryDistanceComparator : IComparer<SimplifiedGpsDataPoint>
        {
            public int Compare(SimplifiedGpsDataPoint x, SimplifiedGpsDataPoint y)
            {
                return x.Distance.CompareTo(y.Distance);
            }
        }

        private static float[] NormalizeGeometry(IReadOnlyList<SimplifiedGpsDataPoint> geometry, int width, int ascendedMeters)
        {
            // The tier's cap limits how tall the curve may be before the shift below: Flat routes
            // reach at most 0.3 of the band, Mountain routes all of it.
            var ascentTier = GetAscentTier(geometry, ascendedMeters);
            var maxValue = ascentTier switch
            {
                AscendTier.Zero => 0f,
                AscendTier.Flat => 0.3f,
                AscendTier.Hilly => 0.7f,
                AscendTier.Mountain => 1f,
                _ => 0f
            };

            // Keep the first point and drop the other points that have no distance.
            var miniGeometry = geometry.Where((t, i) => i == 0 || t.Distance > 0).ToList();

            // These extremes come from the filtered points, so they can differ from the ones
            // GetAscentTier found on the full list.
            var altMin = MinAltitude(miniGeometry);
            var altMax = MaxAltitude(miniGeometry);
            // Column 0 samples the start and the last column samples the route's end; 10 000 m
            // over 408 columns is about 24.6 m per column.
            var step = miniGeometry.Last().Distance / (width - 1);

            var result = new float[width];

            float maxHeight = 0;
            for (var i = 0; i < width; i++)
            {
                // With no altitude range every value stays 0, and the shift below then puts the
                // whole line at the top.
                if (altMax - altMin <= 0)
                {
                    result[i] = 0f;
                    continue;
                }

                var distance = i * step;
                var altitude = GetAltitude(miniGeometry, distance);
                // The exponential damps routes with little relief: a 20 m range scales by about
                // 0.63 and a 100 m range by about 0.99, so a Hilly route with 20 m of relief peaks
                // near 0.44.
                result[i] = (altitude - altMin) / (altMax - altMin) * maxValue * (1 - Mathf.Exp(-0.05f * (altMax - altMin)));
                if (maxHeight < result[i])
                    maxHeight = result[i];
            }

            for (var i = 0; i < result.Length; i++)
            {
                // Raises the curve so its highest value becomes 1; in the Hilly 20 m example every
                // value gains about 0.56, so the lowest point sits near 0.56.
                result[i] += 1 - maxHeight;
            }

            return result;
        }

        private static float GetAltitude(IReadOnlyList<SimplifiedGpsDataPoint> geometry, float distance)
        {
            // Index 0 also covers a distance exactly equal to the first point's; any other index
            // below Count brackets the distance between the point before it and the point at it.
            var index = IndexOfPointForDistance(geometry, distance);

            if (index == 0)
            {
                // There is no such point yet, use the first one.
                return geometry[0].Altitude;
            }

            if (index == geometry.Count)
            {
                // There is no such point yet, use the last one.
                return geometry[geometry.Count - 1].Altitude;
            }

            // Interpolates altitude by where the distance falls between the two bracketing points.
            var lerpValue = VTMath.InverseLerp(geometry[index - 1].Distance, geometry[index].Distance, distance);
            return VTMath.Lerp(geometry[index - 1].Altitude, geometry[index].Altitude, lerpValue);
        }

        private static float MinAltitude(IReadOnlyList<SimplifiedGpsDataPoint> geometry)
        {
            // NaN for an empty list; the filtered list in NormalizeGeometry always keeps its first
            // point, so it never reaches this.
            if (!geometry.Any())
                return float.NaN;

            var min = float.MaxValue;
            foreach (var point in geometry)
            {
                if (point.Altitude < min)
                    min = point.Altitude;
            }

            return min;
        }

        private static float MaxAltitude(IReadOnlyList<SimplifiedGpsDataPoint> geometry)
        {
            if (!geometry.Any())
                return float.NaN;

            var max = float.MinValue;
            foreach (var point in geometry)
            {
                if (point.Altitude > max)
                    max = point.Altitude;
            }

            return max;
        }

        private static Color[] FlattenColumnMajor(Color[][] columns)
        {
            // Every column is taken to have the first column's length; index y * width + x places
            // each column's value in row y.
            var height = columns[0].Length;
            var width = columns.Length;
            var result = new Color[height * width];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    result[y * width + x] = columns[x][y];
                }
            }

            return result;
        }

        public enum AscendTier
        {
            Zero,
            Flat,
            Hilly,
            Mountain
        }
    }

    public class RouteTile : TemplateManagementScript
    {
        private const string DefaultImagePath = "Images/Backgrounds/image-route-placeholder";

        private Size size;

        private VisualElement backgroundImage;
        private Label title;
        private Label distance;
        private Label climb;
        private VisualElement profileImage;

        public RouteTile(VisualElement root) : base(root)
        {
            backgroundImage = Root.Q("BackgroundImage");
            var content = Root.Q("Content");
            title = content.Q<Label>("Title");
            distance = content.Q("DistanceAttribute").Q<Label>();
            climb = content.Q("ClimbAttribute").Q<Label>();
            profileImage = content.Q("ProfileImage");
            // Throws unless Background carries one of the three tile classes, so a tile with an
            // unknown layout fails at construction.
            FindSize(Root.Q("Background"));
        }

        public void SetTitle(string title)
        {
            this.title.text = title.ToUpper();
        }

        public void SetRouteData(float distance, float climb)
        {
            this.distance.text = FormatMetres(distance);
            this.climb.text = FormatMetres(climb);
        }

        public void SetProfileData(IReadOnlyList<SimplifiedGpsDataPoint> geometry, float ascend)
        {
            // Only Large gets the wide texture; Small and SmallSquare share the small one. The
            // climb is truncated, so 123.9 becomes 123.
            var image = size == Size.Large
                ? TileRouteProfileGenerator.GetLargeProfileTexture(geometry, (int)ascend)
                : TileRouteProfileGenerator.GetSmallProfileTexture(geometry, (int)ascend);
            profileImage.style.backgroundImage = image;
        }

        public void SetThumbnail(Texture2D texture)
        {
            // A null or zero-sized texture falls back to the placeholder image loaded from
            // Resources.
            if (texture == null || texture.width == 0 || texture.height == 0)
            {
                backgroundImage.style.backgroundImage = Resources.Load<Texture2D>(DefaultImagePath);
                return;
            }

            backgroundImage.style.backgroundImage = texture;
        }

        private void FindSize(VisualElement backgroundElement)
        {
            if (backgroundElement.ClassListContains("tile-small"))
            {
                size = Size.Small;
                return;
            }

            if (backgroundElement.ClassListContains("tile-large"))
            {
                size = Size.Large;
                return;
            }

            if (backgroundElement.ClassListContains("tile-small-square"))
            {
                size = Size.SmallSquare;
                return;
            }

            throw new Exception("Unknown route tile size");
        }

        /// <summary>
        /// Values under 1000 show whole metres, values under 10 000 show kilometres with one
        /// optional decimal, and larger values show whole kilometres: 850 gives "850 m", 1234 gives
        /// "1.2 km", 12 345 gives "12 km". Rounding happens after the range check, so 999.6 shows
        /// as "1000 m" and 9999 as "10 km".
        /// </summary>
        private static string FormatMetres(float metres)
        {
            if (metres < 1000f)
                return $"{metres:0} m";
            if (metres < 10000f)
                return $"{metres / 1000:0.#} km";
            return $"{metres / 1000:0} km";
        }

        public enum Size
        {
            Small,
            Large,
            SmallSquare
        }
    }
}
