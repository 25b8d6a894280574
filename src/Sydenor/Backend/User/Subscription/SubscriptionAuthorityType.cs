using System.Runtime.Serialization;

namespace Sydenor.Backend.User.Subscription
{
    /// <summary>
    /// Source of subscription - Payment provider, or other
    /// </summary>
    public enum SubscriptionAuthorityType
    {
        [EnumMember(Value = "None")] None,
        /// <summary>
        /// EnumMember values are the serialized names, for example GooglePay is written as
        /// play_store.
        /// </summary>
        [EnumMember(Value = "app_store")] AppStore,
        [EnumMember(Value = "play_store")] GooglePay,
        [EnumMember(Value = "web")] Sydenor
    }
}
