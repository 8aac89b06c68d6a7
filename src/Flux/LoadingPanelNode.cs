/*
 * Flow node whose Show and Hide command ports switch the loading screen on and off through the
 * static call on SceneMenuController, passing true and false.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Flux
{
    [AddComponentMenu("")]
    [NodeDescription("Loading Panel", "UI", "0.35 0.85 0.6")]
    public class LoadingPanelNode : Node
    {
        #region Ports

        [InputCommandPort("Show", "OnShow")]
        CommandPort show;

        [InputCommandPort("Hide", "OnHide")]
        CommandPort hide;

        #endregion // Ports

        #region Node Callbacks

        void OnShow()
        {
            BlackTheFall.SceneMenuController.LoadingScreen(true);
        }

        void OnHide()
        {
            BlackTheFall.SceneMenuController.LoadingScreen(false);
        }

        #endregion // Node Callbacks
    }
}
