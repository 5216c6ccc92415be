// Stand-in for Unity (UnityEngine): Camera, projecting world <-> screen from its transform and vertical field of view.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum CameraClearFlags {
        Skybox = 1,
        Depth = 3
    }

    public partial class Camera : Behaviour {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        /// <summary>
        /// With a target texture, this stub gives the whole texture's width and height and ignores
        /// rect, and pixelRect still scales by Screen. Unity measures both in the target's pixels,
        /// scaled by rect.
        /// </summary>
        public int pixelWidth => targetTexture ? targetTexture.width : (int)pixelRect.width;
        public int pixelHeight => targetTexture ? targetTexture.height : (int)pixelRect.height;
        /// <summary>
        /// Aspect is read-only here, whereas Unity's Camera.aspect can also be set.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        private float TanHalf => (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        // Camera space: x right, y up, z forward (depth).
        private Vector3 ToCameraSpace(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCameraSpace(Vector3 local) => transform.position + transform.rotation * local;

        public Vector3 WorldToViewportPoint(Vector3 world) {
            Vector3 c = ToCameraSpace(world);
            float halfH, halfW;
            if (orthographic) { halfH = orthographicSize; halfW = halfH * aspect; return new Vector3(0.5f + c.x / (2f * halfW), 0.5f + c.y / (2f * halfH), c.z); }
            float z = Math.Abs(c.z) < 1e-6f ? 1e-6f : c.z;
            halfH = z * TanHalf;
            halfW = halfH * aspect;
            return new Vector3(0.5f + c.x / (2f * halfW), 0.5f + c.y / (2f * halfH), c.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 world) => ViewportToScreenPoint(WorldToViewportPoint(world));
        public Vector3 ViewportToScreenPoint(Vector3 v) {
            Rect r = pixelRect;
            return new Vector3(r.x + v.x * pixelWidth, r.y + v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) {
            Rect r = pixelRect;
            return new Vector3((s.x - r.x) / pixelWidth, (s.y - r.y) / pixelHeight, s.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v) {
            float z = v.z;
            if (orthographic) {
                float h = orthographicSize, w = h * aspect;
                return FromCameraSpace(new Vector3((v.x * 2f - 1f) * w, (v.y * 2f - 1f) * h, z));
            }
            float halfH = z * TanHalf, halfW = halfH * aspect;
            return FromCameraSpace(new Vector3((v.x * 2f - 1f) * halfW, (v.y * 2f - 1f) * halfH, z));
        }
        public Ray ViewportPointToRay(Vector3 v) {
            if (orthographic) {
                Vector3 o = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            Vector3 local = new Vector3((v.x * 2f - 1f) * TanHalf * aspect, (v.y * 2f - 1f) * TanHalf, 1f);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
        public Ray ScreenPointToRay(Vector3 s) => ViewportPointToRay(ScreenToViewportPoint(s));
    }
}
