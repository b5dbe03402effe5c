/*
 * Temporarily overrides global shader values for fog, wind and sky while inside a biome, then puts
 * them back. Tick fades Weight and SkyWeight and decides whether the effect is in scope. At each
 * render pipeline frame start, Begin captures the current globals in a Snapshot and applies
 * diffuse lighting, the graded sky or a runtime skybox copy, and haze values blended by weight.
 * End restores the snapshot after rendering. Configure and SetStormTemplate set the targets. An
 * exception in the render hooks calls Disable, which marks Failed, zeroes the weights, restores
 * the globals and reports through the error callback.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MilaLioRain
{
    public sealed class RainHaze : IDisposable
    {
        /// <summary>
        /// Index order matches target and Snapshot.values. Index 0, _WeatherBlend, is set
        /// separately in Begin, and the blending loop starts at 1.
        /// </summary>
        static readonly string[] FloatNames =
        {
            "_WeatherBlend", "WindSkyBrightnessValue", "WindTextureInfluence",
            "WindSphereScale", "WindFogDensity", "WindFogTextureDensity",
            "WindMixInfluence", "WindRotationAngle"
        };
        static readonly string[] SkyNames = { "SkyTopColor", "SkyMidColor", "SkyBottomColor" };

        // Neutral defaults until a native fog asset is configured.
        readonly float[] target = { 0f, 0.2f, 0.2f, 5f, 50f, 15f, 0f, 180f };
        Color targetTint = Color.white;
        Vector4 targetAxis = new Vector4(0, 0, 1, 0);
        Texture targetTexture;
        Vector4 targetSpeed;
        /// <summary>
        /// Non-null only between Begin and the next Restore; Restore uses this to know whether
        /// anything needs putting back.
        /// </summary>
        Snapshot snapshot;
        Material skyMaterial;
        readonly RainTrial.Settings settings;
        readonly Action<Exception> onError;
        public double Weight { get; private set; }
        public double SkyWeight { get; private set; }
        public bool Failed { get; private set; }
        public string Error { get; private set; }
        public string Source { get; private set; } = "Native fog defaults";
        public bool NativeSource { get; private set; }
        public float LastAppliedBlend { get; private set; }
        public float TargetDensity { get { return target[4] * settings.hazeDensityMultiplier; } }
        public Color TargetTint { get; private set; }

        // Optional storm-cloud sky material; a runtime copy of it replaces the skybox.
        Material stormTemplate;
        public void SetStormTemplate(Material value) { stormTemplate = value; }
        /// <summary>
        /// Public fields written by the caller. ApplySky copies them into the storm sky material
        /// every frame it runs.
        /// </summary>
        public float StormCloudTime, StormFlashStrength;
        public Vector4 StormFlash = new Vector4(0, .7f, .7f, 0);
        public bool LastSkyApplied { get; private set; }
        public bool LastSkyMaterialApplied { get; private set; }
        public string SkyShader { get; private set; }
        public float LastCloudDensity { get; private set; }
        public Color LastSkyTop { get; private set; }
        public Color LastSkyMid { get; private set; }
        public Color LastSkyBottom { get; private set; }
        public bool LastDiffuseApplied { get; private set; }
        public Color LastDiffuse { get { return lighting.Diffuse; } }
        readonly DiffuseOvercastLighting lighting = new DiffuseOvercastLighting();
        Light sun, moon;
        float daylight = 1;
        /// <summary>
        /// scope is computed by Tick and gates Begin. subscribed prevents a second unsubscribe.
        /// </summary>
        bool scope, subscribed;

        /// <summary>
        /// Subscribes to the render pipeline's frame events, so every instance must be disposed to
        /// unsubscribe.
        /// </summary>
        public RainHaze(RainTrial.Settings values, Action<Exception> error)
        {
            settings = values; onError = error;
            RenderPipelineManager.beginFrameRendering += Begin;
            RenderPipelineManager.endFrameRendering += End;
            subscribed = true;
        }

        public void ConfigureLighting(Light sunLight, Light moonLight, float day)
        { sun = sunLight; moon = moonLight; daylight = day; }

        // Convert a native weather asset into the global values sent to the
        // wind shader. This avoids applying a scene shader as a whole.
        public void Configure(FogConfig source)
        {
            // A null or destroyed source keeps the current targets, whether those are the defaults
            // or an earlier configuration.
            if (!source) return;
            NativeSource = true;
            Source = source.name;
            target[1] = source.windSkyBrightnessValue;
            target[2] = source.windTextureInfluence;
            target[3] = source.windSphereScale;
            target[4] = source.windFogDensity;
            target[5] = source.WindFogTextureDensity;
            target[6] = source.windMixInfluence;
            targetTint = source.windTint;
            targetTexture = source.windTexture;
            targetSpeed = new Vector4(source.windSpeed.x, source.windSpeed.y, 0, 0);
            Vector3 forward = source.transform.forward;
            // The axis is perpendicular to up and the source's forward vector, and the angle is
            // forward's tilt from up. A horizontal forward gives 90°. straightDown overrides this
            // with the z axis and 180°.
            Vector3 axis = -Vector3.Cross(Vector3.up, forward);
            float angle = Vector3.Angle(Vector3.up, forward);
            if (source.straightDown) { axis = Vector3.forward; angle = 180; }
            targetAxis = new Vector4(axis.x, axis.y, axis.z, 0);
            target[7] = angle;
        }

        // Fades the haze and sky weights; leaving scope restores the captured globals.
        public void Tick(bool inBiome, bool raining, float dt)
        {
            // Failed blocks scope permanently, because nothing here ever resets it.
            scope = inBiome && (settings.hazeEnabled || settings.skyEnabled) && !Failed;
            Weight = RainMath.Haze(Weight, inBiome && settings.hazeEnabled && !Failed,
                                   raining, dt, settings.hazeFadeSeconds);
            // Sky passes raining as true, so SkyWeight follows the biome and sky setting alone.
            SkyWeight = RainMath.Haze(SkyWeight, inBiome && settings.skyEnabled && !Failed,
                                      true, dt, settings.skyFadeSeconds);
            // Leaving scope clears the status flags and restores immediately instead of waiting
            // for End.
            if (!scope)
            {
                LastSkyApplied = false; LastSkyMaterialApplied = false;
                LastDiffuseApplied = false; LastAppliedBlend = 0;
                Restore();
            }
        }

        /// <summary>
        /// Builds an overcast colour from the pixel's luminance and the brightness and saturation
        /// settings, with per-channel factors .94, .98 and 1.03. It then lerps from the original
        /// toward that colour by weight.
        /// </summary>
        Color Grade(Color color, float weight)
        {
            double lum = RainMath.SkyLuminance(color.r, color.g, color.b);
            Color overcast = new Color(
                (float)RainMath.SkyChannel(color.r, lum,
                    settings.skyBrightness, settings.skySaturation, .94),
                (float)RainMath.SkyChannel(color.g, lum,
                    settings.skyBrightness, settings.skySaturation, .98),
                (float)RainMath.SkyChannel(color.b, lum,
                    settings.skyBrightness, settings.skySaturation, 1.03),
                color.a);
            return Color.Lerp(color, overcast, weight);
        }

        /// <summary>
        /// Grades the captured native sky colours, then picks a skybox. It uses a storm template
        /// copy when one is set. Otherwise it uses a copy of the native sky, but only for the
        /// "GD/Lit Clouds Sky" shader with _SunIntensity. In every other case only the globals
        /// change.
        /// </summary>
        void ApplySky()
        {
            float blend = (float)SkyWeight;
            LastSkyApplied = blend > 0; LastSkyMaterialApplied = false;
            if (blend <= 0) return;
            LastSkyTop = Grade(snapshot.sky[0], blend);
            LastSkyMid = Grade(snapshot.sky[1], blend);
            LastSkyBottom = Grade(snapshot.sky[2], blend);
            Shader.SetGlobalColor(SkyNames[0], LastSkyTop);
            Shader.SetGlobalColor(SkyNames[1], LastSkyMid);
            Shader.SetGlobalColor(SkyNames[2], LastSkyBottom);
            // Cloud density only rises. For example, snapshot 0.3, setting 0.8 and blend 0.5 give
            // 0.55, while a setting below 0.3 leaves 0.3.
            LastCloudDensity = Mathf.Lerp(snapshot.cloudDensity,
                Mathf.Max(snapshot.cloudDensity, settings.skyCloudDensity), blend);
            Shader.SetGlobalFloat("GlobalCloudDensity", LastCloudDensity);

            Material native = snapshot.skybox;
            SkyShader = native && native.shader ? native.shader.name : null;
            if (stormTemplate && stormTemplate.shader)
            {
                // Runtime copy of the storm sky template, fed the native sky
                // colours, cloud clock and flash direction.
                if (skyMaterial && skyMaterial.shader != stormTemplate.shader)
                { Object.Destroy(skyMaterial); skyMaterial = null; }
                // The copy is reused across frames and recreated only when the template's shader
                // changes.
                if (!skyMaterial)
                {
                    skyMaterial = new Material(stormTemplate);
                    skyMaterial.name = "PF_StormCloudSky_RuntimeCopy";
                    skyMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
                skyMaterial.SetFloat("_SkyBlend", blend);
                skyMaterial.SetFloat("_CloudTime", StormCloudTime);
                // Top-sky luminance times 2, clamped to 0.08..1. For example, luminance 0.3 gives
                // 0.6.
                skyMaterial.SetFloat("_Daylight", (float)Math.Max(0.08, Math.Min(1.0,
                    RainMath.SkyLuminance(snapshot.sky[0].r, snapshot.sky[0].g, snapshot.sky[0].b) * 2.0)));
                skyMaterial.SetColor("_NativeTop", snapshot.sky[0]);
                skyMaterial.SetColor("_NativeMid", snapshot.sky[1]);
                skyMaterial.SetColor("_NativeBottom", snapshot.sky[2]);
                skyMaterial.SetVector("_FlashDirection", StormFlash);
                skyMaterial.SetFloat("_FlashStrength", StormFlashStrength);
                SkyShader = skyMaterial.shader.name;
                // The skybox is replaced every frame. Snapshot.Restore switches back only while
                // this copy is still the skybox.
                RenderSettings.skybox = skyMaterial;
                LastSkyMaterialApplied = true;
                return;
            }
            // When neither skybox path applies, only the globals are set and
            // LastSkyMaterialApplied stays false.
            if (!native || !native.shader || native.shader.name != "GD/Lit Clouds Sky" ||
                !native.HasProperty("_SunIntensity")) return;
            if (skyMaterial && skyMaterial.shader != native.shader)
            { Object.Destroy(skyMaterial); skyMaterial = null; }
            if (!skyMaterial)
            {
                // On later frames the existing copy re-copies the native properties, so edits to
                // the native sky carry through.
                skyMaterial = new Material(native);
                skyMaterial.name = "PF_OvercastSky_RuntimeCopy";
                skyMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
            else skyMaterial.CopyPropertiesFromMaterial(native);
            // Sun intensity is forced to zero for an overcast look.
            skyMaterial.SetFloat("_SunIntensity", 0);
            // Cloud scale and tightness lerp from the native values toward the settings by blend.
            if (skyMaterial.HasProperty("_cloudscale"))
                skyMaterial.SetFloat("_cloudscale", Mathf.Lerp(
                    native.GetFloat("_cloudscale"), settings.skyCloudScale, blend));
            if (skyMaterial.HasProperty("_CloudTightness"))
                skyMaterial.SetFloat("_CloudTightness", Mathf.Lerp(
                    native.GetFloat("_CloudTightness"), settings.skyCloudTightness, blend));
            RenderSettings.skybox = skyMaterial;
            LastSkyMaterialApplied = true;
        }

        // Camera-visible pre-cull work belongs here, not in a downstream hook.
        void Begin(ScriptableRenderContext context, Camera[] cameras)
        {
            // Runs before cameras render each frame and does nothing when out of scope, fully
            // faded, or failed.
            if (!scope || (Weight <= 0 && SkyWeight <= 0) || Failed) return;
            try
            {
                // Restores first so the new snapshot captures native values, not overrides left
                // from a frame whose End did not run.
                Restore();
                snapshot = new Snapshot();
                lighting.Apply(sun, moon, daylight);
                LastDiffuseApplied = true;
                ApplySky();
                // Defaults to the captured _WeatherBlend for frames where only the sky is applied.
                LastAppliedBlend = snapshot.values[0];
                if (Weight <= 0) return;
                float blend = (float)Weight;
                Color greenTint = new Color(.55f, .72f, .60f, targetTint.a);
                TargetTint = Color.Lerp(targetTint, greenTint, settings.hazeGreenMix);
                for (int i = 1; i < FloatNames.Length; i++)
                {
                    float goal = target[i];
                    if (i == 4) goal *= settings.hazeDensityMultiplier;
                    Shader.SetGlobalFloat(FloatNames[i],
                        Mathf.Lerp(snapshot.values[i], goal, blend));
                }
                // Uses the configured texture, then the captured one, then white.
                Shader.SetGlobalTexture("_WindTexture", targetTexture != null ? targetTexture
                    : snapshot.texture != null ? snapshot.texture : Texture2D.whiteTexture);
                Shader.SetGlobalColor("WindTint",
                    Color.Lerp(snapshot.tint, TargetTint, blend));
                Shader.SetGlobalVector("WindSpeed",
                    Vector4.Lerp(snapshot.speed, targetSpeed, blend));
                Shader.SetGlobalVector("WindRotationAxis",
                    Vector4.Lerp(snapshot.axis, targetAxis, blend));
                // Moves toward hazeStrength but never below the captured value. For example,
                // captured 0.2, strength 0.6 and blend 0.5 give 0.4.
                LastAppliedBlend = Mathf.Lerp(snapshot.values[0],
                    Mathf.Max(snapshot.values[0], settings.hazeStrength), blend);
                Shader.SetGlobalFloat("_WeatherBlend", LastAppliedBlend);
            }
            catch (Exception error) { Disable(error); }
        }

        /// <summary>
        /// Restores after rendering, so the native values are what other code sees between frames.
        /// </summary>
        void End(ScriptableRenderContext context, Camera[] cameras)
        {
            try { Restore(); } catch (Exception error) { Disable(error); }
        }

        /// <summary>
        /// The snapshot is cleared before use, so a second call, such as End after Tick's Restore,
        /// only restores lighting.
        /// </summary>
        void Restore()
        {
            lighting.Restore();
            var restore = snapshot;
            snapshot = null;
            if (restore != null) restore.Restore(skyMaterial);
        }

        /// <summary>
        /// Errors from Restore are swallowed so the original exception still reaches onError.
        /// </summary>
        void Disable(Exception error)
        {
            Failed = true; Error = error.ToString(); Weight = 0; SkyWeight = 0;
            scope = false; LastSkyApplied = false; LastSkyMaterialApplied = false;
            LastDiffuseApplied = false;
            try { Restore(); } catch { }
            if (onError != null) onError(error);
        }

        /// <summary>
        /// Restores any active overrides, unsubscribes from the frame events, and destroys the
        /// runtime sky material.
        /// </summary>
        public void Dispose()
        {
            Restore();
            if (subscribed)
            {
                RenderPipelineManager.beginFrameRendering -= Begin;
                RenderPipelineManager.endFrameRendering -= End;
                subscribed = false;
            }
            if (skyMaterial) Object.Destroy(skyMaterial);
            skyMaterial = null; scope = false; Weight = 0; SkyWeight = 0;
        }

        // One capture of the global fog, wind and sky values, restored as a whole.
        sealed class Snapshot
        {
            public readonly float[] values = new float[FloatNames.Length];
            public readonly Color[] sky = new Color[SkyNames.Length];
            public Color tint;
            public Texture texture;
            public Vector4 speed, axis;
            public float cloudDensity;
            public Material skybox;
            public Snapshot()
            {
                for (int i = 0; i < values.Length; i++)
                    values[i] = Shader.GetGlobalFloat(FloatNames[i]);
                for (int i = 0; i < sky.Length; i++)
                    sky[i] = Shader.GetGlobalColor(SkyNames[i]);
                cloudDensity = Shader.GetGlobalFloat("GlobalCloudDensity");
                skybox = RenderSettings.skybox;
                tint = Shader.GetGlobalColor("WindTint");
                texture = Shader.GetGlobalTexture("_WindTexture");
                speed = Shader.GetGlobalVector("WindSpeed");
                axis = Shader.GetGlobalVector("WindRotationAxis");
            }
            public void Restore(Material applied)
            {
                for (int i = 0; i < values.Length; i++)
                    Shader.SetGlobalFloat(FloatNames[i], values[i]);
                for (int i = 0; i < sky.Length; i++)
                    Shader.SetGlobalColor(SkyNames[i], sky[i]);
                Shader.SetGlobalFloat("GlobalCloudDensity", cloudDensity);
                // The skybox is reverted only if the applied copy is still current, so a skybox
                // set elsewhere in the meantime is kept.
                if (applied && RenderSettings.skybox == applied)
                    RenderSettings.skybox = skybox;
                Shader.SetGlobalColor("WindTint", tint);
                Shader.SetGlobalTexture("_WindTexture", texture);
                Shader.SetGlobalVector("WindSpeed", speed);
                Shader.SetGlobalVector("WindRotationAxis", axis);
            }
        }
    }
}
