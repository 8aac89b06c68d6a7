// Stand-in plumbing: the rendering and UI stand-ins' static state goes back to the start on Host.Reset().
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class RenderingResets
    {
#pragma warning disable CA2255
        [ModuleInitializer]
        internal static void Register()
#pragma warning restore CA2255
        {
            StandIn.Host.resetHooks.Add(() =>
            {
                Screen.Reset();
                RenderSettings.Reset();
                RenderTexture.active = null;
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                GUI.color = GUI.backgroundColor = Color.white;
                GUI.matrix = Gizmos.matrix = Matrix4x4.identity;
                EventSystems.EventSystem.Reset();
                UI.Selectable.Reset();
            });
        }
    }
}
