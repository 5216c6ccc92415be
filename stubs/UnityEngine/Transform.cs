// Stand-in for Unity (UnityEngine): the Transform hierarchy; positions and rotations compose through it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public partial class Transform : Component, IEnumerable {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        public bool hasChanged { get; set; }

        public Transform parent {
            get => m_Parent;
            set => SetParent(value, true);
        }
        public Transform root { get { Transform t = this; while (!(t.m_Parent is null)) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 position {
            get => m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale => m_Parent is null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        public Vector3 TransformPoint(Vector3 p) {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent is null ? local : m_Parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p) {
            Vector3 local = m_Parent is null ? p : m_Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (local - m_LocalPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform p, bool worldPositionStays) {
            if (ReferenceEquals(p, m_Parent)) return;
            if (!(p is null) && p.IsChildOf(this)) {
                Debug.LogError("Transform.SetParent: cannot parent '" + name + "' under itself or its child.");
                return;
            }
            GameObject go = m_GameObject;
            bool wasLive = go != null && go.Live;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            if (p is null && !(m_Parent is null) && go != null) go.m_Scene = m_Parent.root.m_GameObject.m_Scene;
            if (!(m_Parent is null)) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (!(p is null)) p.m_Children.Add(this);
            if (worldPositionStays) {
                position = wp;
                rotation = wr;
                Vector3 ps = p is null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(ps.x == 0f ? ws.x : ws.x / ps.x, ps.y == 0f ? ws.y : ws.y / ps.y, ps.z == 0f ? ws.z : ws.z / ps.z);
            }
            hasChanged = true;
            if (go != null) StandIn.Engine.LiveChanged(go, wasLive);
        }

        public Transform GetChild(int index) {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public Transform Find(string n) {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/')) {
                if (part.Length == 0) continue;
                Transform found = null;
                foreach (Transform c in t.m_Children) if (c.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        public bool IsChildOf(Transform p) {
            for (Transform t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public int GetSiblingIndex() => m_Parent is null ? StandIn.Engine.RootIndex(this) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index) {
            // A root transform keeps its place here, unlike Unity, which reorders root objects
            // within the scene.
            if (m_Parent is null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() { if (!(m_Parent is null)) SetSiblingIndex(m_Parent.m_Children.Count); }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public partial class UnityException : Exception {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
}
