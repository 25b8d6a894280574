using System;
using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Put on the instantiated GameObject of a scene object so that raycast hits can be mapped back to the object.
    /// </summary>
    public class ARObjectScript : MonoBehaviour
    {
        /// <summary>
        /// Set by ARObject whenever its Id or Instance changes.
        /// </summary>
        public Guid ObjectId { get; set; }
    }
}
