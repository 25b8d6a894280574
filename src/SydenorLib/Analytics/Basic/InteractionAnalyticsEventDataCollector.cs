/*
 * Builds the interaction event through setters that each store one parameter and return the same
 * collector, so calls can be chained before SendAsync.
 */
namespace SydenorLib.Analytics.Basic
{
    /// <summary>
    /// Event "interaction": the user used a UI element.
    /// </summary>
    public class InteractionAnalyticsEventDataCollector : BaseEventDataCollector
    {
        public InteractionAnalyticsEventDataCollector() : base("interaction")
        {
        }

        public InteractionAnalyticsEventDataCollector WithButtonElementType()
        {
            // A fixed value; this class sets no other element type.
            SetParameter("element_type", "button");
            return this;
        }

        public InteractionAnalyticsEventDataCollector WithInteractionId(string interactionId)
        {
            SetParameter("interaction_id", interactionId);
            return this;
        }

        public InteractionAnalyticsEventDataCollector WithUid(string uid)
        {
            SetParameter("uid", uid);
            return this;
        }
    }
}
