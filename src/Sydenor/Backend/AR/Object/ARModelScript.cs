/*
 * Exposes the GameObject's own active flag as a property, calling SetActive only when the value
 * actually changes.
 */
namespace Sydenor.Backend.AR.Object
{
    public class ARModelScript : ARObjectScript
    {
        public bool Active
        {
            get => gameObject.activeSelf;
            set
            {
                if (gameObject.activeSelf != value)
                {
                    gameObject.SetActive(value);
                }
            }
        }
    }
}
