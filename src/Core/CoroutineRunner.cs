using UnityEngine;

namespace SimpleBlackBox.Core
{
    /// <summary>
    /// The one MonoBehaviour every loop, scan, route and timed window of the plug-in runs on. The
    /// static classes that own those coroutines can't host them themselves.
    /// </summary>
    internal class CoroutineRunner : MonoBehaviour
    {
        private static CoroutineRunner _instance;

        /// <summary>
        /// Made on first use on a GameObject of its own, kept across scene loads, and made again if
        /// it was destroyed (Unity's null check sees a destroyed runner as null).
        /// </summary>
        internal static CoroutineRunner Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("SimpleBlackBox.CoroutineRunner");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<CoroutineRunner>();
                }
                return _instance;
            }
        }
    }
}
