using System;
using System.Linq;
using UnityEngine;

namespace LannoBex
{
    // Finds the native shader by name, falling back to the loaded shaders, and picks the main game
    // camera or else the largest active perspective game camera.
    public static class EyeBeamResources
    {
        public const string ShaderName = "FirstRidge/CampfireParticle";
        public static Shader? FindShader(Func<string, Shader?> find, Func<Shader[]> loaded)
        {
            var shader = find(ShaderName);
            // The object cast compares the reference with null directly instead of using Unity's
            // destroyed-object check.
            if ((object?)shader == null)
                shader = loaded().FirstOrDefault(s => s && s!.name == ShaderName);
            return shader;
        }

        public static bool GameCamera(Camera c) => c && c!.enabled && c.gameObject.activeInHierarchy &&
            c.cameraType == CameraType.Game && !c.orthographic;
        public static Camera? FindCamera()
        {
            var main = Camera.main;
            // Camera.main is used only if it passes the same enabled, active, perspective
            // game-camera test as the others.
            if (GameCamera(main!)) return main;
            Camera? best = null; float area = -1;
            foreach (var c in Camera.allCameras)
            {
                if (!GameCamera(c!)) continue;
                // Cameras that render to a texture get a tenth of their pixel area, so a screen
                // camera of similar size wins.
                float current = c.pixelWidth * (float)c.pixelHeight * (c.targetTexture ? .1f : 1f);
                if (current > area) { area = current; best = c; }
            }
            return best;
        }
    }
}
