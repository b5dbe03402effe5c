/*
 * Knocks back the local player's own character by reflectively calling the game's
 * Character.Fall(float, float) and Character.AddForce(Vector3, float, float) overloads. Both
 * overloads are looked up once, when the class is first used.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace MilaLio {
    public static class NativeStaticBurst {
        static readonly MethodInfo fall = AccessTools.Method(typeof(Character), "Fall", new[] { typeof(float), typeof(float) });
        static readonly MethodInfo force = AccessTools.Method(typeof(Character), "AddForce", new[] { typeof(Vector3), typeof(float), typeof(float) });

        /// <summary>
        /// Throws as soon as either overload is missing, so a signature change shows up as one
        /// clear exception rather than a null reference at Invoke.
        /// </summary>
        public static void Check() {
            if (fall == null || force == null) {
                throw new MissingMethodException("PEAK native burst overloads changed.");
            }
        }

        public static void Apply(Character c, Vector3 impulse) {
            // Any character other than the locally owned one returns silently, as does one without
            // a photonView.
            if (!c || c != Character.localCharacter || !c.photonView || !c.photonView.IsMine) {
                return;
            }
            Check();
            fall.Invoke(c, new object[] { 1f, .25f });
            force.Invoke(c, new object[] { impulse, 1f, 1f });
        }
    }
}
