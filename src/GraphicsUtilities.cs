/*
 * Loads and caches textures from Resources by enum name, and generates render textures by running
 * a hidden shader over a new render texture. The generated textures can then be written to disk as
 * PNG with `RenderTextureToPNG`. Failures are logged with a shared prefix through `PrintError`,
 * and the caller gets null or nothing back instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class GraphicsUtilities : MonoBehaviour
{
    public enum TextureType
    {
        BlueNoiseRT,
        PixelSkipRT,
    }


    private static Dictionary<TextureType, Texture2D> resourceTextures = new Dictionary<TextureType, Texture2D>();
    public static Texture2D GetResourceTexture(TextureType textureType)
    {
        // Reloads when there is no entry, or when the cached texture was destroyed or failed to
        // load earlier, so a missing texture is retried on every call.
        if (!resourceTextures.ContainsKey(textureType) || resourceTextures[textureType] == null)
        {
            // The enum member name is the Resources path, e.g. `BlueNoiseRT` loads "BlueNoiseRT".
            Texture2D tex = Resources.Load<Texture2D>(textureType.ToString());
            if (tex == null)
                PrintError("Resource Texture <" + textureType.ToString() + "> Loading failed! Try generating it first!");

            if (resourceTextures.ContainsKey(textureType))
                resourceTextures[textureType] = tex;
            else
                resourceTextures.Add(textureType, tex);
        }

        return resourceTextures[textureType];
    }

    public static RenderTexture GenerateRenderTexture(TextureType textureType, int width, int height, RenderTextureFormat format)
    {
        Shader shaderToUse = null;
        // A type with no case leaves `shaderToUse` null, so it is logged and null is returned.
        switch (textureType)
        {
            case TextureType.BlueNoiseRT:
                shaderToUse = Shader.Find("Hidden/BlueNoiseShader");
                break;
            case TextureType.PixelSkipRT:
                shaderToUse = Shader.Find("Hidden/PixelSkipShader");
                break;
        }
        if (shaderToUse == null)
        {
            PrintError("Shader for texture type " + textureType + " not found!");
            return null;
        }


        RenderTexture tempRT = null;
        switch (textureType)
        {
            case TextureType.BlueNoiseRT:
                // The texture has no depth buffer, repeats when sampled outside 0..1, and uses
                // point filtering so texels are not blended.
                tempRT = new RenderTexture(width, height, 0, format);
                tempRT.wrapMode = TextureWrapMode.Repeat;
                tempRT.filterMode = FilterMode.Point;
                tempRT.Create();
                break;
            case TextureType.PixelSkipRT:
                tempRT = new RenderTexture(width, height, 0, format);
                tempRT.wrapMode = TextureWrapMode.Repeat;
                tempRT.filterMode = FilterMode.Point;
                tempRT.Create();
                break;
        }


        Material material = new Material(shaderToUse);
        // The shader fills the texture; `tempRT` is passed as both source and destination.
        Graphics.Blit(tempRT, tempRT, material);
        
        return tempRT;
    }

    public static void RenderTextureToPNG(RenderTexture source, string path)
    {
        try
        {
            // `ReadPixels` copies from `RenderTexture.active`, so `source` must be made active
            // before the read.
            Texture2D texture = new Texture2D(source.width, source.height);
            RenderTexture previousRT = RenderTexture.active;
            RenderTexture.active = source;
            
            texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            texture.Apply();

            byte[] bytes = texture.EncodeToPNG();
            File.WriteAllBytes(path, bytes);

            RenderTexture.active = previousRT;
            DestroyImmediate(texture);

            Debug.Log("[GRAPHICS UTILITIES] RenderTexture saved to PNG at path: " + path);
        }
        catch (Exception e)
        {
            // Any exception, such as an invalid path or a failed write, is logged here rather than
            // rethrown.
            PrintError("Render Texture to PNG conversion FAILED! Exception : " + e);
        }
    }

    private static void PrintError(string message)
    {
        Debug.LogError("[GRAPHICS UTILITIES] " + message);
    }
}
