/*
 * Turns a numeric rating into star classes on the children of StarsList: full stars for the
 * integer part, a half star when the fraction is at least 0.5, and empty stars for the rest.
 */
using System.Linq;
using Sydenor.UI.Elements.Utils;
using UnityEngine.UIElements;

namespace Sydenor.UI.Screens.Common.Rating
{
	public class Rating
	{
		private readonly VisualElement starsList;

		public Rating(VisualElement root)
		{
			starsList = root.AssertQ("StarsList");
		}

		public void SetStarsRating(float rating)
		{
			var intPart = (int)rating;
			// Example: 3.6 gives three full stars, a half fourth and empty stars after; 3.4 gives
			// no half star.
			var hasFloatPart = rating - intPart >= 0.5f;

			var children = starsList.Children().ToList();
			for (var i = 0; i < children.Count; i++)
			{
				// Removes every class, including any set in UXML, before adding exactly one.
				children[i].ClearClassList();

				if (i < intPart)
				{
					children[i].EnableInClassList("star-full", true);
				}
				else if (hasFloatPart && i == intPart)
				{
					children[i].EnableInClassList("star-half", true);
				}
				else
				{
					children[i].EnableInClassList("star-empty", true);
				}
			}
		}
	}
}
