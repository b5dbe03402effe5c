/*
 * UI badge that refreshes in every LateUpdate. It swaps its icon between the normal and shielded
 * sprites according to the immune callback, and tints its accents teal when the charge callback
 * passes StaticBurstRules.Charged, violet otherwise. CreateSprite procedurally paints the 48×48
 * shield-with-bolt sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Object = UnityEngine.Object;

namespace MilaLio {
    public sealed class StiffnessBadge : MonoBehaviour {
        static readonly Color Normal = new(.58f, .38f, 1f, 1f);
        static readonly Color Charged = new(.30f, .90f, .82f, 1f);
        public Image icon;
        public Image[] accents;
        public Sprite normalIcon, shieldedIcon;
        /// <summary>
        /// icon, immune and charge must be set before the first LateUpdate, because Refresh calls
        /// them directly.
        /// </summary>
        public Func<bool> immune;
        public Func<float> charge;
        void LateUpdate() => Refresh();

        public void Refresh() {
            icon.sprite = immune() ? shieldedIcon : normalIcon;
            var color = StaticBurstRules.Charged(charge()) ? Charged : Normal;
            foreach (Image a in accents) {
                if (a) {
                    a.color = color;
                }
            }
        }

        public static Sprite CreateSprite() {
            Texture2D shield = new Texture2D(48, 48, TextureFormat.RGBA32, false) {
                name = "PF_StiffnessShield", filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[48 * 48];
            for (var y = 0; y < 48; y++) {
                for (var x = 0; x < 48; x++) {
                    // u and v are pixel-center coordinates from 0 to 1, with v rising from the
                    // bottom row. The shield's half-width is capped at 0.36 and shrinks to zero at
                    // v 0.08, and pixels above v 0.9 stay transparent.
                    float u = (x + .5f) / 48f, v = (y + .5f) / 48f;
                    float halfWidth = Mathf.Min(.36f, (v - .08f) * .86f);
                    bool inside = v <= .9f && Mathf.Abs(u - .5f) < halfWidth;
                    if (!inside) {
                        continue;
                    }
                    bool rim = v > .84f || Mathf.Abs(u - .5f) > halfWidth - .048f;
                    // Two slanted bands form the bolt. Bolt and rim pixels are white; the rest are
                    // dark gray at 0.96 alpha.
                    bool bolt = v is >= .46f and < .78f && u > .39f + (v - .46f) * .28f && u < .62f + (v - .46f) * .12f
                                || v is >= .25f and < .53f && u > .34f + (v - .25f) * .55f && u < .39f + (v - .25f) * .85f;
                    pixels[y * 48 + x] = bolt ? Color.white : rim ? Color.white : new Color(.23f, .23f, .23f, .96f);
                }
            }
            shield.SetPixels(pixels);
            // makeNoLongerReadable is true, so the texture's CPU copy is released and it cannot be
            // read or edited afterwards.
            shield.Apply(false, true);
            return Sprite.Create(shield, new Rect(0, 0, 48, 48), new Vector2(.5f, .5f));
        }
    }
}
