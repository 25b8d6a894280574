/*
 * Keeps the single UIManager and, on Awake, sets the shared panel settings' theme to the Windows
 * style sheet on Windows and to the mac one otherwise; a second instance throws in Awake.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SydenorLib.Common;

namespace Sydenor.UI
{
    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance { get; set; }
        [SerializeField] private PanelSettings panelSettings;
        [SerializeField] private ThemeStyleSheet winStyles;
        [SerializeField] private ThemeStyleSheet macStyles;
        public PanelSettings PanelSettings => panelSettings;

        private void Awake()
        {
            if (Instance != null)
                throw new System.InvalidOperationException(
                    "Creating more than one instance of UIManager singleton is not allowed.");
            Instance = this;
            panelSettings.themeStyleSheet = Platform.IsWindows ? winStyles : macStyles;
        }
    }
}
