/*
 * Post-process image effect. OnRenderImage draws each camera frame through a material built from
 * curShader, with brightness, saturation and contrast values. The material is created on first use
 * and destroyed when the component is disabled. Brightness starts from a saved "GammaValue"
 * setting, and Update clamps all three values every frame.
 */
namespace BlackTheFall {
    using UnityEngine;
    
    [ExecuteInEditMode()]
    public class BrightnessContrast : MonoBehaviour {
        
        public Shader curShader;
        
        public float brightnessAmount = 1F;
        
        public float saturationAmount = 1F;
        
        public float contrastAmount = 1F;
        
        private Material curMaterial;
        
        private RenderTexture intermediateRT;
        
        private Material material {
            get {
                return curMaterial;
            }
        }
        
        // Called when start
        private void Start() {
            // Disable if we don't support image effects
            if (!SystemInfo.supportsImageEffects) {
                enabled = false;
                return;
            }
            // Fallback passed by reference. SetBrightness only runs when the lookup returns true,
            // so otherwise brightness stays at its serialized value.
            float gammaValue = 0.7f;
            if (GameDataManager.GetGameDataValue("GammaValue", ref gammaValue)) {
                SetBrightness(gammaValue);
            }
        }
        
        public void SetBrightness(float value) {
            // Maps a 0..1 setting onto 0.5..2. For example, 0.7 gives 0.5 + 1.05 = 1.55. An input
            // above 1 goes past 2, and the next Update clamps it back to 2.
            this.brightnessAmount = 0.5f + 1.5f * value;
        }
        
        // Create a material
        private static Material CreateMaterial(Shader shader) {
            if (!shader) {
                return null;
            }
            return new Material(shader) {
                    hideFlags = HideFlags.HideAndDontSave};
        }
        
        // Called to check if resources are available
        public bool CheckResources() {
            // After OnDisable destroys the material, Unity's null comparison treats it as null, so
            // re-enabling builds a fresh material here.
            if ((curMaterial != null)) {
                return true;
            }
            curMaterial = CreateMaterial(curShader);
            if (!curMaterial) {
                // Failing to build the material turns the component off, so Unity stops calling
                // OnRenderImage for it.
                enabled = false;
                return false;
            }
            return true;
        }
        
        private void OnRenderImage(RenderTexture sourceTexture, RenderTexture destTexture) {
            if ((curShader != null)) {
                if (!CheckResources()) {
                    Graphics.Blit(sourceTexture, destTexture);
                    return;
                }
                material.SetFloat("_BrightnessAmount", brightnessAmount);
                material.SetFloat("_SaturationAmount", saturationAmount);
                material.SetFloat("_ContrastAmount", contrastAmount);
                material.SetTexture("_MainTex", sourceTexture);
                // The temporary texture matches the source size with no depth buffer. It is
                // released in the same call, so nothing carries over between frames.
                intermediateRT = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0);
                Graphics.Blit(sourceTexture, intermediateRT, material);
                Graphics.Blit(intermediateRT, destTexture);
                RenderTexture.ReleaseTemporary(intermediateRT);
            }
            else {
                // With no shader assigned, the frame is copied through unchanged.
                Graphics.Blit(sourceTexture, destTexture);
            }
        }
        
        // Called when updated
        private void Update() {
            // Countercheck in case dev wants to input wrong values
            brightnessAmount = Mathf.Clamp(brightnessAmount, 0F, 2F);
            saturationAmount = Mathf.Clamp(saturationAmount, 0F, 2F);
            contrastAmount = Mathf.Clamp(contrastAmount, 0F, 3F);
        }
        
        // Called when disabled
        private void OnDisable() {
            if (curMaterial) {
                DestroyImmediate(curMaterial);
            }
        }
    }
}
