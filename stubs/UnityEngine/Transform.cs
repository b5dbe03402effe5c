// Stand-in for UnityEngine.Transform and RectTransform: a hierarchy of local poses, with world
// values derived from the parents' matrices.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPositionValue, localScaleValue = Vector3.one;
        Quaternion localRotationValue = Quaternion.identity;

        internal Transform() { }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        internal Transform Root() { Transform t = this; while (t.parentValue != null) t = t.parentValue; return t; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentValue || ReferenceEquals(newParent, this)) return;
            Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            Scene scene = gameObject.scene;
            if (parentValue != null) parentValue.children.Remove(this); else SceneManager.RemoveRoot(gameObject);
            parentValue = newParent;
            if (parentValue != null) parentValue.children.Add(this);
            else { gameObject.sceneValue = scene; SceneManager.AddRoot(gameObject); }
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = parentValue != null ? parentValue.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActiveChanged(gameObject, isActive);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public bool IsChildOf(Transform ancestor)
        {
            if (ancestor == null) return false;
            for (Transform t = this; t != null; t = t.parentValue) if (t == ancestor) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.normalized; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue != null ? parentValue.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentValue != null ? parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue) : localPositionValue;
            set => localPositionValue = parentValue != null ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue;
            set => localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScaleValue;
                return parentValue != null ? Vector3.Scale(parentValue.lossyScale, s) : s;
            }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform c in children.ToList())
                foreach (Transform t in c.SelfAndDescendants(includeInactive)) yield return t;
        }
        internal IEnumerable<T> AllInChildren<T>(bool includeInactive) =>
            SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.components.Where(c => c && c is T).Cast<T>());
        internal T FindInChildren<T>(bool includeInactive) => AllInChildren<T>(includeInactive).FirstOrDefault();
        internal IEnumerable<T> AllInParents<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t.parentValue)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components.ToList()) if (c && c is T found) yield return found;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Mul(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Mul(sizeDelta, pivot); }
        }
        // The size in the parent's rectangle: anchors spread over the parent's rect plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : new Vector2(1920f, 1080f);
                Vector2 size = Mul(anchorMax - anchorMin, parentSize) + sizeDelta;
                return new Rect(-Mul(size, pivot), size);
            }
        }
    }
}
