using NLog;
using SydenorLib.Logging;
using UnityEngine;

namespace SydenorLib.UI.Controller
{
    /// <summary>
    /// A MonoBehaviour with a logger named after its concrete class.
    /// </summary>
    public abstract class MonoBehaviourWithLog : MonoBehaviour
    {
        protected readonly ILogger log;

        protected MonoBehaviourWithLog()
        {
            log = SydenorLogger.GetLogger(GetType());
        }
    }
}
