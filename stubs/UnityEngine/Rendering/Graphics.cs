// Stand-in for the engine's drawing entry points (Graphics, GL, Gizmos, CommandBuffer, GraphicsSettings):
// nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }

    // Application.CaptureScreenshot: nothing is rendered, so the shot is an opaque black screen-sized PNG;
    // a relative name is taken from the working folder.
    static class ScreenShots
    {
        internal static void Write(string filename, int superSize)
        {
            int k = Mathf.Max(1, superSize);
            var tex = new Texture2D(Screen.width * k, Screen.height * k);
            var black = new Color[tex.width * tex.height];
            System.Array.Fill(black, Color.black);
            tex.SetPixels(black);
            System.IO.File.WriteAllBytes(System.IO.Path.GetFullPath(filename), tex.EncodeToPNG());
        }
    }

    public sealed class GL
    {
        // the platform's clip space is the OpenGL one here: the matrix stays as it is
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            return proj;
        }
    }

    public sealed class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawIcon(Vector3 center, string name) { }
        public static void DrawIcon(Vector3 center, string name, bool allowScaling) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterLighting = 7, AfterFinalPass = 9, BeforeImageEffects = 18 }

    public enum BuiltinShaderType { DeferredShading }
    public enum BuiltinShaderMode { UseBuiltin = 1, UseCustom = 2 }

    // what is recorded is never drawn
    public class CommandBuffer
    {
        public string name { get; set; } = "";

        public void Clear() { }
        public void SetRenderTarget(RenderTexture rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void SetGlobalVector(string name, Vector4 value) { }
        public void SetGlobalColor(string name, Color value) { }
    }

    // the engine's own shaders are not here: choosing them changes nothing
    public sealed class GraphicsSettings : Object
    {
        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode) { }
        public static void SetCustomShader(BuiltinShaderType type, Shader shader) { }
    }
}
