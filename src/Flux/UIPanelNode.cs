/*
 * Flow node that shows or hides one named UI panel through the scene's UIManager. _Init looks up
 * the manager and the panel once, and the Show and Hide commands then act on those cached
 * references.
 */
using UnityEngine;
using BlackTheFall;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Panel", "UI", "0.35 0.85 0.6")]
    public class UIPanelNode : Node
    {
        #region Ports

        [InputCommandPort("Show", "OnShowPanel")]
        private CommandPort show;

        [InputCommandPort("Hide", "OnHidePanel")]
        private CommandPort hide;

        public string panelName;

        #endregion // Ports

        #region Private Variables

        private UIManager _uiManager;
        private UIPanel _panel;

        #endregion // Private Variables

        #region Node Implementation

        protected override void _Init()
        {
            _uiManager = FindObjectOfType<UIManager>();
            if (_uiManager == null) 
                NodeError("UIPanelNode cannot find the UIManager object!");

            UIPanel[] panels = FindObjectsOfType<UIPanel>();
            // Matches on the panel's GameObject name; if several panels share that name, the first
            // one returned by FindObjectsOfType is used.
            _panel = System.Array.Find<UIPanel>(panels, delegate (UIPanel p) {
                return p.name == panelName;
            });

            if (_panel == null)
                NodeError("UIPanelNode cannot find the panel named: " + panelName);
        }

        #endregion // Node Implementation

        #region Node Callbacks

        private void OnShowPanel()
        {
            _uiManager.ShowPanel(_panel);
        }

        private void OnHidePanel()
        {
            // Hide acts only when this panel is the one currently shown, so it never closes a
            // different panel.
            if (_uiManager.currentPanel == _panel) {
                _uiManager.HideCurrentPanel(true);
            }
        }

        #endregion
    }
}
