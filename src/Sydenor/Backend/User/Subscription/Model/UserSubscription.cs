namespace Sydenor.Backend.User.Subscription.Model
{
    /// <summary>
    /// Subscription of the user. The route editor reads no field of it.
    /// </summary>
    public class UserSubscription
    {
    }
}
