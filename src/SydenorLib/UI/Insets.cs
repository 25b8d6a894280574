/*
 * Holds four immutable edge distances and sums the horizontal and vertical pairs: insets (10, 5,
 * 10, 5) give leftRight 20 and topBottom 10.
 */
namespace SydenorLib.UI
{
    /// <summary>
    /// Distances from the four edges of a rectangle.
    /// </summary>
    public readonly struct Insets
    {
        public readonly float left;
        public readonly float top;
        public readonly float right;
        public readonly float bottom;

        public Insets(float left, float top, float right, float bottom)
        {
            this.left = left;
            this.top = top;
            this.right = right;
            this.bottom = bottom;
        }

        public float leftRight => left + right;

        public float topBottom => top + bottom;
    }
}
