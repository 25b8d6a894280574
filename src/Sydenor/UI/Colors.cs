/*
 * Supplies the UI's colors as a static palette. The top-level properties build a new Color on
 * every read, often by copying an opaque base and setting only its alpha. Arrays of rider, skin
 * and zone colors are filled from those values once, when the class is first initialized; the
 * seven zone entries step from blue-heavy to red-heavy channels. Design3 layers its groups:
 * Semantic holds hex-parsed ramps, and Border, Background, Text, Icon, Toggle, Toast and Button
 * copy from it or from each other, alongside their own Color32 literals. Workouts adds its own
 * black, white, alpha variants, and a five-stop power gradient with a matching font-color
 * threshold.
 */
using System.Linq;
using Sydenor.Utils;
using UnityEngine;

namespace Sydenor.UI
{
    /// <summary>
    /// Getters here hand back a fresh Color struct on each read, so a caller can change the
    /// returned value without affecting later reads. The arrays and hex-string arrays below are
    /// computed only once, in declaration order, during type initialization.
    /// </summary>
    public static class ColorsLegacy
    {
        /// <summary>
        /// Unity's Color.clear, which is black with zero alpha;
        /// Design3.Button.Tertiary.Background.Rest copies it.
        /// </summary>
        public static Color Clear { get { return Color.clear; } }

        // Black
        public static Color Black { get { return new Color(0.00f, 0.00f, 0.00f); } }
        /// <summary>
        /// Each Black* property copies the opaque base returned by Black and overwrites only the
        /// alpha, so Black90 reads as (0, 0, 0, 0.9). The Color(r, g, b) constructor used by the
        /// base sets alpha to 1.
        /// </summary>
        public static Color Black90 { get { var c = Black; c.a = 0.9f; return c; } }
        public static Color Black50 { get { var c = Black; c.a = 0.50f; return c; } }
        public static Color Black40 { get { var c = Black; c.a = 0.40f; return c; } }
        public static Color Black80 { get { var c = Black; c.a = 0.80f; return c; } }
        public static Color Black70 { get { var c = Black; c.a = 0.70f; return c; } }
        public static Color Black64 { get { var c = Black; c.a = 0.64f; return c; } }
        public static Color Black25 { get { var c = Black; c.a = 0.25f; return c; } }
        public static Color Black8 { get { var c = Black; c.a = 0.08f; return c; } }
        /// <summary>
        /// Same components as Clear, but built by a fresh getter call each time rather than taken
        /// from Color.clear.
        /// </summary>
        public static Color Black0 { get { var c = Black; c.a = 0.0f; return c; } }

        // Real Black
        public static Color RealBlack { get { return new Color(0.0f, 0.0f, 0.0f); } }
        /// <summary>
        /// RealBlack uses the same (0, 0, 0) channels as Black, so RealBlack88 and RealBlack72
        /// equal Black with alpha 0.88 and 0.72.
        /// </summary>
        public static Color RealBlack88 { get { var c = RealBlack; c.a = 0.88f; return c; } }
        public static Color RealBlack72 { get { var c = RealBlack; c.a = 0.72f; return c; } }

        // White
        public static Color White { get { return new Color(1.00f, 1.00f, 1.00f); } }
        /// <summary>
        /// The White* variants follow the same copy-and-set-alpha pattern on opaque (1, 1, 1), and
        /// the suffix is the alpha in hundredths: White15 has alpha 0.15 and White5 has 0.05.
        /// </summary>
        public static Color White80 { get { var c = White; c.a = 0.8f; return c; } }
        public static Color White70 { get { var c = White; c.a = 0.7f; return c; } }
        public static Color White60 { get { var c = White; c.a = 0.6f; return c; } }
        public static Color White40 { get { var c = White; c.a = 0.4f; return c; } }
        public static Color White50 { get { var c = White; c.a = 0.5f; return c; } }
        public static Color White25 { get { var c = White; c.a = 0.25f; return c; } }
        public static Color White20 { get { var c = White; c.a = 0.2f; return c; } }
        public static Color White15 { get { var c = White; c.a = 0.15f; return c; } }
        public static Color White10 { get { var c = White; c.a = 0.1f; return c; } }
        public static Color White8 { get { var c = White; c.a = 0.08f; return c; } }
        public static Color White5 { get { var c = White; c.a = 0.05f; return c; } }
        /// <summary>
        /// Fully transparent white; because Color is a struct, the caller gets its own copy to
        /// edit.
        /// </summary>
        public static Color White0 { get { var c = White; c.a = 0.0f; return c; } }

        // Gray
        public static Color Gray { get { return new Color(0.60f, 0.60f, 0.60f); } }
        /// <summary>
        /// Keeps Gray's 0.6 channels and sets alpha 0.33.
        /// </summary>
        public static Color Gray33 { get { var c = Gray; c.a = 0.33f; return c; } }

        /// <summary>
        /// An independent opaque literal, not derived from Gray.
        /// </summary>
        public static Color LightGray { get { return new Color(0.8f, 0.8f, 0.8f); } }

        /// <summary>
        /// The channels differ slightly per component (0.23, 0.24, 0.25); DarkGray33 below reuses
        /// them with alpha 0.33.
        /// </summary>
        public static Color DarkGray { get { return new Color(0.23f, 0.24f, 0.25f); } }

        /// <summary>
        /// An opaque near-gray literal that sits between DarkGray and DarkGray33 but is not derived
        /// from either.
        /// </summary>
        public static Color VirtualPartnersBackgroundGray { get { return new Color(0.188f, 0.196f, 0.196f); } }
        public static Color DarkGray33 { get { var c = DarkGray; c.a = 0.33f; return c; } }

        /// <summary>
        /// Three opaque float-channel literals sharing one prefix: a dark gray background, a green
        /// and a red.
        /// </summary>
        public static Color TechnogymGrayBackground { get { return new Color(0.26f, 0.26f, 0.26f); } }
        public static Color TechnogymGreen { get { return new Color(0.29f, 0.98f, 0.24f); } }
        public static Color TechnogymRed { get { return new Color(0.96f, 0.28f, 0.40f); } }

        /// <summary>
        /// Both orange values are also placed in RiderColors, which stores what these getters
        /// return when ColorsLegacy initializes.
        /// </summary>
        public static Color Orange { get { return new Color(0.89f, 0.36f, 0.18f); } }
        public static Color DarkOrange { get { return new Color(0.65f, 0.21f, 0.08f); } }

        public static Color Green { get { return new Color(0.36f, 0.78f, 0.17f); } }
        /// <summary>
        /// Only the alpha changes; the RGB stays (0.36, 0.78, 0.17).
        /// </summary>
        public static Color Green50 { get { var c = Green; c.a = 0.5f; return c; } }

        public static Color Blue { get { return new Color(0.21f, 0.66f, 0.86f); } }
        public static Color Blue50 { get { var c = Blue; c.a = 0.5f; return c; } }
        /// <summary>
        /// Unlike Blue50, this is an opaque color with its own darker channels rather than Blue at
        /// alpha 0.25, so its suffix does not give an alpha.
        /// </summary>
        public static Color Blue25 { get { return new Color(0.16f, 0.52f, 0.67f); } }

        public static Color Yellow { get { return new Color(0.98f, 0.81f, 0.02f); } }
        public static Color Yellow70 { get { var c = Yellow; c.a = 0.7f; return c; } }
        /// <summary>
        /// Yellow's channels at alpha 0.08; Yellow70 above uses 0.7.
        /// </summary>
        public static Color Yellow8 { get { var c = Yellow; c.a = 0.08f; return c; } }

        /// <summary>
        /// All six opaque literals from Purple through Pink are also copied into the eleven-entry
        /// RiderColors array at type initialization.
        /// </summary>
        public static Color Purple { get { return new Color(0.549f, 0.18f, 0.894f); } }
        public static Color Brown { get { return new Color(0.5686f, 0.4745f, 0.18f); } }
        public static Color DarkGreen { get { return new Color(0.2f, 0.5647f, 0.48f); } }
        /// <summary>
        /// 0.1372549 equals 35/255 to seven places.
        /// </summary>
        public static Color Red { get { return new Color(0.9294f, 0.1372549f, 0.1372549f); } }
        public static Color DarkPurple { get { return new Color(0.2196f, 0.145f, 0.372549f); } }
        public static Color Pink { get { return new Color(0.89f, 0.18f, 0.38f); } }

        /// <summary>
        /// These three are named opaque colors; the first two are float literals.
        /// </summary>
        public static Color Facebook { get { return new Color(0.25f, 0.35f, 0.58f); } }
        public static Color Twitter { get { return new Color(0.41f, 0.67f, 0.91f); } }
        /// <summary>
        /// Parsed by ColorUtils.FromHex from a string, repeated on every read.
        /// </summary>
        public static Color Strava { get { return ColorUtils.FromHex("#FC4C02"); } }

        // New skin colors
        public static Color SkinIvory { get { return ColorUtils.FromHex("#F3E1D7"); } }
        /// <summary>
        /// Each skin property parses its hex literal on every read. SkinColors below lists them in
        /// a different order from their declaration, starting with SkinAlmond and ending with
        /// SkinIvory.
        /// </summary>
        public static Color SkinSand { get { return ColorUtils.FromHex("#a6958d"); } }
        public static Color SkinWarmBeige { get { return ColorUtils.FromHex("#b9a8a0"); } }
        public static Color SkinWarmPotato { get { return ColorUtils.FromHex("#cdbbb2"); } }
        public static Color SkinHoney { get { return ColorUtils.FromHex("#e0cec5"); } }
        public static Color SkinAlmond { get { return ColorUtils.FromHex("#93827B"); } }

        // Color for RGB riders
        public static readonly Color[] RiderColors = new Color[]
        {
            Green, Orange, Yellow, DarkOrange, Gray, Pink, Purple, DarkPurple, DarkGreen, Brown, Red
        };

        // Colors for skin color picker
        public static readonly Color[] OldSkinColors = new Color[]
        {
            new Color(0.55f, 0.33f, 0.14f),
            new Color(0.77f, 0.53f, 0.26f),
            new Color(0.88f, 0.67f, 0.41f),
            new Color(0.95f, 0.76f, 0.49f),
            new Color(1.00f, 0.86f, 0.67f),
        };

        /// <summary>
        /// Maps OldSkinColors through the ToHexRGB extension from Sydenor.Utils, keeping the order,
        /// so entry i here describes OldSkinColors[i]. Static initializers run in textual order, so
        /// OldSkinColors must stay above this field. If this field came first, Select would receive
        /// a null array and type initialization would throw.
        /// </summary>
        public static readonly string[] OldSkinHexColors =
            OldSkinColors.Select(c => c.ToHexRGB()).ToArray();

        // New skin palette
        public static readonly Color[] SkinColors = new Color[]
        {
            SkinAlmond, SkinHoney, SkinWarmBeige, SkinWarmPotato, SkinSand, SkinIvory
        };

        /// <summary>
        /// The same derivation applies to the six-entry SkinColors, done once in SkinColors order.
        /// Assigning a new element into SkinColors later does not update these strings. readonly
        /// fixes only the array references, not their elements.
        /// </summary>
        public static readonly string[] SkinHexColors =
            SkinColors.Select(c => c.ToHexRGB()).ToArray();

        // Color for LCA zones 1 - 7

        public static readonly Color[] ZoneColors = new Color[]
        {
            new Color(0.45f, 0.45f, 0.90f),
            new Color(0.45f, 0.75f, 0.90f),
            new Color(0.45f, 0.90f, 0.75f),
            new Color(0.45f, 0.90f, 0.45f),
            new Color(0.75f, 0.90f, 0.45f),
            new Color(0.90f, 0.75f, 0.45f),
            new Color(0.90f, 0.45f, 0.45f),
        };

        /// <summary>
        /// Colors here are mutable public static fields, not getters. Each nested class assigns
        /// them once, on its first use. A field that names another, such as Border.Accent =
        /// Semantic.Accent700, copies the struct value at that moment, so reassigning the source
        /// later leaves the copy unchanged. Color32 converts implicitly to Color by dividing each
        /// byte by 255, so alpha 204 becomes 0.8 and 127 about 0.498.
        /// </summary>
        public static class Design3
        {
            /// <summary>
            /// #110728 100%
            /// </summary>
            public static Color LoadingSkeleton1 = new Color32(17, 7, 40, 255);
            /// <summary>
            /// #150835 100%
            /// </summary>
            public static Color LoadingSkeleton2 = new Color32(21, 8, 53, 255);
            /// <summary>
            ///  -- #110728 80%
            /// </summary>
            public static Color CollectionOverlay1 = new Color32(17, 7, 40, 204 );
            /// <summary>
            /// #110728 0%
            /// </summary>
            public static Color CollectionOverlay2 = new Color32(17, 7, 40, 0);
            /// <summary>
            /// #350d76 40%
            /// </summary>
            public static Color CollectionShadow1 = new Color32(53, 13, 118, 102);
            /// <summary>
            /// #350d76 100%
            /// </summary>
            public static Color CollectionShadow2 = new Color32(53, 13, 118, 255);
            /// <summary>
            /// #6f10e7 60%
            /// </summary>
            public static Color WorkoutGraphBar1 = new Color32(111, 16, 231, 153);
            /// <summary>
            /// #6f10e7 0%
            /// </summary>
            public static Color WorkoutGraphBar2 = new Color32(111, 16, 231, 0);
            /// <summary>
            /// #4faaff 40%
            /// </summary>
            public static Color WorkoutBackground1 = new Color32(79, 170, 255, 102);
            /// <summary>
            /// #4faaff 0%
            /// </summary>
            public static Color WorkoutBackground2 = new Color32(79, 170, 255, 0);
            /// <summary>
            /// #120829 88%
            /// </summary>
            public static Color LargeTileGradient1 = new Color32(18, 8, 41, 224);
            /// <summary>
            /// #120829 0%
            /// </summary>
            public static Color LargeTileGradient2 = new Color32(18, 8, 41, 0);
            /// <summary>
            /// #110728 50%
            /// </summary>
            public static Color SmallTileChallengeGradient = new Color32(17, 7, 40, 127);

            public static class Link
            {
                /// <summary>
                /// Same bytes as Border.Focus, Semantic.Informative700 and
                /// NonContextual.JeansBlue.Default, but a separate field, so changing one leaves
                /// the others as they are.
                /// </summary>
                public static Color Rest = new Color32(79, 170, 255, 255);
            }
            /// <summary>
            /// Six roles, each with a twelve-step ramp numbered 100 to 1200, running from the
            /// darkest hex value to the lightest. Every entry is parsed by ColorUtils.FromHex when
            /// Semantic is first touched, which happens as soon as Border, Background, Text, Icon
            /// or a button background that reads from it initializes.
            /// </summary>
            public static class Semantic
            {
                public static Color Accent100 = ColorUtils.FromHex("#2b2300");
                public static Color Accent200 = ColorUtils.FromHex("#3b3000");
                public static Color Accent300 = ColorUtils.FromHex("#624f00");
                public static Color Accent400 = ColorUtils.FromHex("#886f00");
                public static Color Accent500 = ColorUtils.FromHex("#af8e00");
                public static Color Accent600 = ColorUtils.FromHex("#d6ae00");
                public static Color Accent700 = ColorUtils.FromHex("#fccd00");
                public static Color Accent800 = ColorUtils.FromHex("#fcd527");
                public static Color Accent900 = ColorUtils.FromHex("#fddc4e");
                public static Color Accent1000 = ColorUtils.FromHex("#fde475");
                public static Color Accent1100 = ColorUtils.FromHex("#feec9c");
                public static Color Accent1200 = ColorUtils.FromHex("#fef3c4");
                /// <summary>
                /// Secondary700 feeds Border.Secondary, Button.Secondary.Background.Rest and
                /// Button.Tertiary.Border.Rest; steps 800 and 900 feed their Hover and Active
                /// states.
                /// </summary>
                public static Color Secondary100 = ColorUtils.FromHex("#0b0217");
                public static Color Secondary200 = ColorUtils.FromHex("#120326");
                public static Color Secondary300 = ColorUtils.FromHex("#25054d");
                public static Color Secondary400 = ColorUtils.FromHex("#380874");
                public static Color Secondary500 = ColorUtils.FromHex("#4a0b9a");
                public static Color Secondary600 = ColorUtils.FromHex("#5d0dc1");
                public static Color Secondary700 = ColorUtils.FromHex("#6f10e7");
                public static Color Secondary800 = ColorUtils.FromHex("#8738eb");
                public static Color Secondary900 = ColorUtils.FromHex("#9f60ef");
                public static Color Secondary1000 = ColorUtils.FromHex("#b788f3");
                public static Color Secondary1100 = ColorUtils.FromHex("#cfaff7");
                public static Color Secondary1200 = ColorUtils.FromHex("#e7d7fb");
                public static Color Negative100 = ColorUtils.FromHex("#24040a");
                public static Color Negative200 = ColorUtils.FromHex("#31050d");
                public static Color Negative300 = ColorUtils.FromHex("#510916");
                public static Color Negative400 = ColorUtils.FromHex("#710c1e");
                public static Color Negative500 = ColorUtils.FromHex("#910f27");
                public static Color Negative600 = ColorUtils.FromHex("#b1132f");
                public static Color Negative700 = ColorUtils.FromHex("#d11638");
                public static Color Negative800 = ColorUtils.FromHex("#d83a56");
                public static Color Negative900 = ColorUtils.FromHex("#df5e75");
                public static Color Negative1000 = ColorUtils.FromHex("#e68194");
                public static Color Negative1100 = ColorUtils.FromHex("#eda5b2");
                public static Color Negative1200 = ColorUtils.FromHex("#f4c9d1");
                /// <summary>
                /// Text.Warning and Icon.Warning take step 600 of this ramp. Text.Disabled,
                /// Text.Subtle and Text.Muted repeat the bytes of steps 500, 600 and 900 as
                /// separate literals.
                /// </summary>
                public static Color Warning100 = ColorUtils.FromHex("#19181D");
                public static Color Warning200 = ColorUtils.FromHex("#212027");
                public static Color Warning300 = ColorUtils.FromHex("#373641");
                public static Color Warning400 = ColorUtils.FromHex("#4D4B5A");
                public static Color Warning500 = ColorUtils.FromHex("#636074");
                public static Color Warning600 = ColorUtils.FromHex("#79768D");
                public static Color Warning700 = ColorUtils.FromHex("#8F8BA7");
                public static Color Warning800 = ColorUtils.FromHex("#A09DB4");
                public static Color Warning900 = ColorUtils.FromHex("#B1AFC2");
                public static Color Warning1000 = ColorUtils.FromHex("#C3C0CF");
                public static Color Warning1100 = ColorUtils.FromHex("#D4D2DD");
                public static Color Warning1200 = ColorUtils.FromHex("#E2E1E9");
                public static Color Positive100 = ColorUtils.FromHex("#09241b");
                public static Color Positive200 = ColorUtils.FromHex("#0c3124");
                public static Color Positive300 = ColorUtils.FromHex("#14523c");
                public static Color Positive400 = ColorUtils.FromHex("#1c7254");
                public static Color Positive500 = ColorUtils.FromHex("#24936c");
                public static Color Positive600 = ColorUtils.FromHex("#2cb484");
                public static Color Positive700 = ColorUtils.FromHex("#34d49c");
                public static Color Positive800 = ColorUtils.FromHex("#53dbab");
                public static Color Positive900 = ColorUtils.FromHex("#72e1ba");
                public static Color Positive1000 = ColorUtils.FromHex("#91e8ca");
                public static Color Positive1100 = ColorUtils.FromHex("#b0eed9");
                public static Color Positive1200 = ColorUtils.FromHex("#d0f5e8");
                public static Color Informative100 = ColorUtils.FromHex("#0e1d2c");
                public static Color Informative200 = ColorUtils.FromHex("#12283b");
                public static Color Informative300 = ColorUtils.FromHex("#1f4263");
                public static Color Informative400 = ColorUtils.FromHex("#2b5c8a");
                public static Color Informative500 = ColorUtils.FromHex("#3776b1");
                public static Color Informative600 = ColorUtils.FromHex("#4390d8");
                /// <summary>
                /// Border.Informative, Text.Informative and Icon.Informative reference this step
                /// directly.
                /// </summary>
                public static Color Informative700 = ColorUtils.FromHex("#4faaff");
                public static Color Informative800 = ColorUtils.FromHex("#6ab7ff");
                public static Color Informative900 = ColorUtils.FromHex("#85c4ff");
                public static Color Informative1000 = ColorUtils.FromHex("#a0d1ff");
                public static Color Informative1100 = ColorUtils.FromHex("#bbdeff");
                public static Color Informative1200 = ColorUtils.FromHex("#d6ebff");
            }

            /// <summary>
            /// Six of these initializers read Semantic, so the first use of Border initializes
            /// Semantic before it. Default and Subtle are white with alpha bytes 43 (about 0.17)
            /// and 20 (about 0.08).
            /// </summary>
            public static class Border
            {
                public static Color Focus = new Color32(79, 170, 255, 255);
                public static Color Default = new Color32(255, 255, 255, 43);
                public static Color Subtle = new Color32(255, 255, 255, 20);
                public static Color Accent = Semantic.Accent700;
                public static Color Secondary = Semantic.Secondary700;
                public static Color Informative = Semantic.Informative700;
                public static Color Positive = Semantic.Positive700;
                public static Color Warning = Semantic.Warning700;
                public static Color Negative = Semantic.Negative700;
            }

            /// <summary>
            /// Semantic roles use step 500 here, lower in each ramp than the 700 used for borders.
            /// Overlay, OverlayDialog and Notice share Canvas's RGB (17, 7, 40) with alpha bytes
            /// 184, 245 and 62.
            /// </summary>
            public static class Background
            {
                public static Color Accent = Semantic.Accent500;
                public static Color Secondary = Semantic.Secondary500;
                public static Color Informative = Semantic.Informative500;
                public static Color Positive = Semantic.Positive500;
                public static Color Warning = Semantic.Warning500;
                public static Color Negative = Semantic.Negative500;
                /// <summary>
                /// The bytes (17, 7, 40) recur as separate literals in Text.OnColor, Icon.OnColor,
                /// LoadingSkeleton1, NonContextual.DarkInkBlue.Default, the Accent button text and
                /// icon, and the Tertiary button backgrounds.
                /// </summary>
                public static Color Canvas = new Color32(17, 7, 40, 255);
                public static Color Inset = new Color32(73, 31, 173, 255);
                public static Color Default = new Color32(24, 10, 58, 255);
                public static Color Subtle = new Color32(49, 21, 115, 255);
                public static Color Overlay = new Color32(17, 7, 40, 184);
                public static Color OverlayDialog = new Color32(17, 7, 40, 245);
                public static Color Notice = new Color32(17, 7, 40, 62);
            }

            /// <summary>
            /// Default resolves to the outer ColorsLegacy.White getter, read once when Text
            /// initializes. Negative uses Semantic step 800, Warning uses 600, and Accent,
            /// Informative and Positive use 700.
            /// </summary>
            public static class Text
            {
                public static Color Default = White;
                public static Color Accent = Semantic.Accent700;
                public static Color OnColor = new Color32(17, 7, 40, 255);
                public static Color Warning = Semantic.Warning600;
                public static Color Subtle = new Color32(121, 118, 141, 255);
                public static Color Informative = Semantic.Informative700;
                public static Color Negative = Semantic.Negative800;
                public static Color Positive = Semantic.Positive700;
                public static Color Disabled = new Color32(99, 96, 116, 255);
                public static Color Muted = new Color32(177, 175, 194, 255);
            }

            /// <summary>
            /// Here Background means Design3.Background, so Off copies Canvas. On has the same
            /// bytes as NonContextual.ElectricViolet.Default but is its own literal.
            /// </summary>
            public static class Toggle
            {
                public static Color On = new Color32(200, 44, 245, 255);
                public static Color Off = Background.Canvas;
            }

            /// <summary>
            /// Warning, Informative, Negative and Positive use the same Semantic steps as Text.
            /// Active reads the outer White getter once.
            /// </summary>
            public static class Icon
            {
                public static Color Warning = Semantic.Warning600;
                public static Color Informative = Semantic.Informative700;
                public static Color Negative = Semantic.Negative800;
                public static Color Positive = Semantic.Positive700;
                public static Color Active = White;
                public static Color Muted = new Color32(77, 75, 90, 255);
                public static Color OnColor = new Color32(17, 7, 40, 255);
                public static Color Inactive = new Color32(121, 118, 141, 255);
            }


            /// <summary>
            /// Named tone groups that do not reference the Semantic ramps; every value is a Color32
            /// literal with full alpha. In most groups OnMuted is the darkest tone and Surface the
            /// lightest, but Orange runs the other way. DeepIndigo and DarkInkBlue hold only
            /// Default.
            /// </summary>
            public static class NonContextual
            {
                public static class JonquilYellow
                {
                    public static Color OnMuted = new Color32(59, 48, 0, 255);
                    public static Color Default = new Color32(252, 205, 0, 255);
                    public static Color Muted = new Color32(253, 220, 78, 255);
                    public static Color Subtle = new Color32(253, 228, 117, 255);
                    public static Color Surface = new Color32(254, 243, 196, 255);
                }

                public static class ElectricIndigo
                {
                    public static Color OnMuted = new Color32(18, 3, 38, 255);
                    public static Color Default = new Color32(112, 15, 232, 255);
                    public static Color Muted = new Color32(159, 96, 239, 255);
                    public static Color Subtle = new Color32(183, 136, 243, 255);
                    public static Color Surface = new Color32(231, 215, 251, 255);
                }
                public static class DeepIndigo
                {
                    public static Color Default = new Color32(54, 13, 117, 255);
                }

                public static class CrimsonRed
                {
                    public static Color OnMuted = new Color32(49, 5, 13, 255);
                    /// <summary>
                    /// The Destructive button takes Default for both the Rest and Active states of
                    /// its border and background, and Subtle for Hover.
                    /// </summary>
                    public static Color Default = new Color32(209, 22, 56, 255);
                    public static Color Muted = new Color32(223, 94, 117, 255);
                    public static Color Subtle = new Color32(230, 129, 148, 255);
                    public static Color Surface = new Color32(244, 201, 209, 255);
                }
                public static class ElectricViolet
                {
                    public static Color OnMuted = new Color32(47, 10, 57, 255);
                    public static Color Default = new Color32(200, 44, 245, 255);
                    public static Color Muted = new Color32(217, 109, 248, 255);
                    public static Color Subtle = new Color32(225, 141, 250, 255);
                    public static Color Surface = new Color32(242, 206, 253, 255);
                }
                public static class JeansBlue
                {
                    public static Color OnMuted = new Color32(18, 40, 59, 255);
                    public static Color Default = new Color32(79, 170, 255, 255);
                    public static Color Muted = new Color32(106, 183, 255, 255);
                    public static Color Subtle = new Color32(160, 209, 255, 255);
                    public static Color Surface = new Color32(214, 235, 255, 255);
                }
                public static class DarkInkBlue
                {
                    public static Color Default = new Color32(17, 7, 40, 255);
                }
                public static class Eucalyptus
                {
                    public static Color OnMuted = new Color32(12, 49, 36, 255);
                    public static Color Default = new Color32(52, 212, 156, 255);
                    public static Color Muted = new Color32(114, 225, 186, 255);
                    public static Color Subtle = new Color32(145, 232, 202, 255);
                    public static Color Surface = new Color32(208, 245, 232, 255);
                }

                public static class Orange
                {
                    public static Color OnMuted = new Color32(252, 224, 203, 255);
                    public static Color Default = new Color32(246, 141, 64, 255);
                    public static Color Muted = new Color32(169, 83, 21, 255);
                    public static Color Subtle = new Color32(57, 28, 7, 255);
                    public static Color Surface = new Color32(42, 21, 5, 255);
                }

                public static class PlatinumGray
                {
                    public static Color OnMuted = new Color32(33, 32, 39, 255);
                    public static Color Default = new Color32(143, 139, 167, 255);
                    public static Color Muted = new Color32(177, 175, 194, 255);
                    public static Color Subtle = new Color32(195, 192, 207, 255);
                    public static Color Surface = new Color32(226, 225, 233, 255);
                }


            }

            public static class Toast
            {
                public static class Icon
                {
                    /// <summary>
                    /// The Design3 qualifier is needed: inside Toast, the simple names Icon and
                    /// Text resolve to Toast's own nested classes, so an unqualified Icon.Active
                    /// would refer back to this field.
                    /// </summary>
                    public static Color Active = Design3.Icon.Active;
                    public static Color Warning = Design3.Icon.Warning;
                    public static Color Informative = Design3.Icon.Informative;
                    public static Color Positive = Design3.Icon.Positive;
                    public static Color Negative = Design3.Icon.Negative;
                }
                public static class Text
                {
                    public static Color Default = Design3.Text.Default;
                    public static Color Warning = Design3.Text.Warning;
                    public static Color Informative = Design3.Text.Informative;
                    public static Color Positive = Design3.Text.Positive;
                    public static Color Negative = Design3.Text.Negative;
                }
                public static class Background
                {
                    /// <summary>
                    /// Near-black with alpha byte 235, about 0.92; set directly instead of copied
                    /// from Design3.Background.
                    /// </summary>
                    public static Color Default = new Color32(7, 3, 17, 235);
                }
            }

            /// <summary>
            /// Each button style groups its Text, Icon, Border and Background colors. The Accent
            /// and Secondary backgrounds climb their Semantic ramp from 700 at Rest to 800 on Hover
            /// and 900 when Active.
            /// </summary>
            public static class Button
            {
                public static class Accent
                {
                    public static class Text
                    {
                        public static Color Default = new Color32(17, 7, 40, 255);
                        /// <summary>
                        /// Shares the bytes (121, 118, 141) with Design3.Text.Subtle and
                        /// Icon.Inactive, as a separate literal.
                        /// </summary>
                        public static Color Inactive = new Color32(121, 118, 141, 255);
                    }

                    public static class Icon
                    {
                        public static Color Default = new Color32(17, 7, 40, 255);
                        public static Color Inactive = new Color32(121, 118, 141, 255);
                    }

                    public static class Background
                    {
                        public static Color Rest = Semantic.Accent700;
                        public static Color Hover = Semantic.Accent800;
                        public static Color Active = Semantic.Accent900;
                    }
                }

                public static class Secondary
                {
                    public static class Text
                    {
                        public static Color Default = White;
                    }

                    public static class Icon
                    {
                        public static Color Default = White;
                    }

                    public static class Background
                    {
                        public static Color Rest = Semantic.Secondary700;
                        public static Color Hover = Semantic.Secondary800;
                        public static Color Active = Semantic.Secondary900;
                    }
                }

                public static class Tertiary
                {
                    public static class Text
                    {
                        public static Color Default = White;
                    }

                    public static class Icon
                    {
                        public static Color Default = White;
                        /// <summary>
                        /// Qualified because inside Tertiary.Icon the name Icon resolves to
                        /// Tertiary.Icon, so Icon.Inactive would read this very field while it
                        /// still held its default (0, 0, 0, 0).
                        /// </summary>
                        public static Color Inactive = Design3.Icon.Inactive;
                    }

                    public static class Border
                    {
                        public static Color Rest = Semantic.Secondary700;
                        public static Color Hover = Semantic.Secondary800;
                        public static Color Active = Semantic.Secondary900;
                    }

                    public static class Background
                    {
                        /// <summary>
                        /// Rest copies the fully transparent ColorsLegacy.Clear. Hover and Active
                        /// use Canvas RGB at alpha bytes 51 (0.2) and 77 (about 0.3).
                        /// </summary>
                        public static Color Rest = ColorsLegacy.Clear;
                        public static Color Hover = new Color32(17, 7, 40, 51);
                        public static Color Active = new Color32(17, 7, 40, 77);
                    }
                }

                public static class Destructive
                {
                    public static class Text
                    {
                        /// <summary>
                        /// Qualified with Design3 for the same reason: an unqualified Text.Default
                        /// here would name this field itself.
                        /// </summary>
                        public static Color Default = Design3.Text.Default;
                    }

                    public static class Icon
                    {
                        public static Color Default = Design3.Icon.Active;
                        public static Color Inactive = Design3.Icon.Inactive;
                    }

                    public static class Border
                    {
                        /// <summary>
                        /// Hover moves to the lighter Subtle tone and Active returns to Default, so
                        /// Rest and Active match for both border and background.
                        /// </summary>
                        public static Color Rest = NonContextual.CrimsonRed.Default;
                        public static Color Hover = NonContextual.CrimsonRed.Subtle;
                        public static Color Active = NonContextual.CrimsonRed.Default;
                    }

                    public static class Background
                    {
                        public static Color Rest = NonContextual.CrimsonRed.Default;
                        public static Color Hover = NonContextual.CrimsonRed.Subtle;
                        public static Color Active = NonContextual.CrimsonRed.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Workouts declares its own Black and White fields, and inside this class those names bind
        /// to them, not to the outer getters. The alpha properties therefore copy whatever
        /// Workouts.Black or Workouts.White holds at the time of the read, including any
        /// reassignment.
        /// </summary>
        public static class Workouts
        {
            /// <summary>
            /// Each property sets the alpha to its suffix in hundredths, so White24 gives (1, 1, 1,
            /// 0.24) and Black48 gives (0, 0, 0, 0.48).
            /// </summary>
            public static Color White24 { get { var c = White; c.a = 0.24f; return c; } }
            public static Color Black0 { get { var c = Black; c.a = 0.0f; return c; } }
            public static Color Black40 { get { var c = Black; c.a = 0.4f; return c; } }
            public static Color White40 { get { var c = White; c.a = 0.4f; return c; } }
            public static Color Black48 { get { var c = Black; c.a = 0.48f; return c; } }
            public static Color White56 { get { var c = White; c.a = 0.56f; return c; } }
            public static Color White64 { get { var c = White; c.a = 0.64f; return c; } }
            public static Color White80 { get { var c = White; c.a = 0.8f; return c; } }
            public static Color Black72 { get { var c = Black; c.a = 0.72f; return c; } }
            public static Color Black80 { get { var c = Black; c.a = 0.8f; return c; } }
            public static Color Black16 { get { var c = Black; c.a = 0.16f; return c; } }
            public static Color White16 { get { var c = White; c.a = 0.16f; return c; } }
            public static Color White8 { get { var c = White; c.a = 0.08f; return c; } }
            public static Color White0 { get { var c = White; c.a = 0.0f; return c; } }



            /// <summary>
            /// Returns Black when t is below 0.42 and White otherwise: t = 0.30 gives Black, while
            /// 0.42 or 0.75 give White. There is no clamping, so a negative t gives Black, a t
            /// above 1 gives White, and NaN fails the comparison and gives White. The result is a
            /// copy of the chosen Workouts field.
            /// </summary>
            public static Color GetPowerGradientFontColor(float t)
            {
                // 0.42 lies between the third and fourth PowerGradientLocations values, 0.33 and
                // 0.50.
                var border = 0.42f;
                return t < border ? Black : White;
            }

            public static Color Background = new Color32(20, 20, 22, 255);
            /// <summary>
            /// C# integer literals with a leading zero are decimal, so 04 is four, and 051 and 000
            /// later in this class are fifty-one and zero.
            /// </summary>
            public static Color TopBarBackground = new Color32(04, 14, 26, 255);

            /// <summary>
            /// Declared after the properties that read it. Static initializers finish before any
            /// outside access, and no earlier initializer in Workouts reads Black or White.
            /// </summary>
            public static Color Black = new Color(0f, 0f, 0f, 1f);

            public static Color Surface = new Color32(35, 38, 47, 255);

            public static Color White = new Color(1f, 1f, 1f, 1f);

            public static Color Light = new Color32(217, 217, 217, 255);

            /// <summary>
            /// The first five of these colors make up PowerGradient. The array copies their values
            /// once, when Workouts initializes, so reassigning Malachite later does not change
            /// PowerGradient[0].
            /// </summary>
            public static Color Malachite = new Color32(113, 230, 101, 255);
            public static Color JuneBud = new Color32(183, 218, 051, 255);
            public static Color Jonquil = new Color32(252, 205, 000, 255);
            public static Color Pumpkin = new Color32(244, 120, 030, 255);
            public static Color ImperialRed = new Color32(236, 034, 059, 255);
            public static Color VioletCrayola = new Color32(146, 048, 131, 255);
            public static Color PersianBlue = new Color32(56, 061, 202, 255);

            /// <summary>
            /// Initializers run in textual order, so the color fields must stay above this array;
            /// below it, the array would capture default (0, 0, 0, 0) values. Neither array is
            /// readonly, so both the references and the elements can be replaced at runtime.
            /// </summary>
            public static Color[] PowerGradient =
            {
                Malachite,
                JuneBud,
                Jonquil,
                Pumpkin,
                ImperialRed,
            };
            /// <summary>
            /// Five ascending positions from 0.0 to 1.0, one per PowerGradient color in the same
            /// order. The last span, 0.50 to 1.0, equals the first three spans combined (0.17 +
            /// 0.16 + 0.17). Both arrays currently hold five entries.
            /// </summary>
            public static float[] PowerGradientLocations =
            {
                0.0f,
                0.17f,
                0.33f,
                0.50f,
                1.0f,
            };
        }
    }
}
