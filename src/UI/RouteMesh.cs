using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI;

// One UI element, one draw, for a whole trail of ribbons: every segment of every line is
// written into one vertex stream, rebuilt between `Begin` and `End`.
internal sealed class RouteMesh : MaskableGraphic
{
    /// <summary>
    /// Preallocated for many segments per frame; the lists are cleared and refilled by each
    /// `Begin`, not reallocated.
    /// </summary>
    private readonly List<UIVertex> verts = new(1024);
    private readonly List<int> indices = new(2048);
    private Texture texture;
    private bool dirty;

    internal static RouteMesh Create(string name, Transform parent, Texture texture)
    {
        var rect = UiKit.NewRect(name, parent);
        UiKit.Stretch(rect, 0, 0, 0, 0);
        var mesh = rect.gameObject.AddComponent<RouteMesh>();
        mesh.texture = texture;
        mesh.raycastTarget = false;
        mesh.color = Color.white;
        return mesh;
    }

    // Without a texture the graphic falls back to the shared white one.
    public override Texture mainTexture => texture ? texture : s_WhiteTexture;
    internal int Vertices => verts.Count;

    /// <summary>
    /// Opens a rebuild; every `Strip` call until `End` appends to the same stream.
    /// </summary>
    internal void Begin()
    {
        if (verts.Count > 0)
        {
            dirty = true; // every shortened stream must repaint once more to actually shrink
        }
        verts.Clear();
        indices.Clear();
    }

    /// <summary>
    /// Repaints when this frame drew something or the previous stream still has to be emptied. An
    /// empty frame after an empty frame skips the mesh rebuild.
    /// </summary>
    internal void End()
    {
        if (dirty || verts.Count > 0)
        {
            SetVerticesDirty();
        }
        dirty = false;
    }

    private Vector2 Local(Vector2 screen) =>
        rectTransform.InverseTransformPoint(new Vector3(screen.x, screen.y, 0f));

    // A continuous strip through `points[start .. start + count)`, the join angle held by pulling
    // the two sides apart along the bisector (capped — a near-reversal must not spike off-screen).
    // Two vertices per point, one on each side, with v=1 on one edge and v=0 on the other.
    internal void Strip(List<Vector2> points, List<Color32> colors, int start, int count, float width,
                        List<float> widths = null)
    {
        // A single point has no direction, so it adds no vertices and no indices.
        if (count < 2)
        {
            return;
        }
        float half = width * 0.5f;
        // Indices are offset from here, so several strips can share the one stream without
        // addressing each other's vertices.
        int origin = verts.Count;
        for (int i = 0; i < count; i++)
        {
            int k = start + i;
            Vector2 p = Local(points[k]);
            Vector2 before = i > 0 ? Local(points[k - 1]) : p;
            Vector2 after = i < count - 1 ? Local(points[k + 1]) : p;
            Vector2 previous = (p - before).normalized;
            Vector2 next = (after - p).normalized;
            // The ends have only one neighbour, so both directions take that one segment and the
            // end vertices sit square to it.
            if (i == 0)
            {
                previous = next;
            }
            if (i == count - 1)
            {
                next = previous;
            }
            Vector2 bend = previous + next;
            // Opposite directions cancel to a zero bisector; the outgoing direction stands in so
            // `Normalize` never gets a zero vector.
            if (bend.sqrMagnitude < 1e-6f)
            {
                bend = next;
            }
            bend.Normalize();
            var normal = new Vector2(-bend.y, bend.x);
            var side = new Vector2(-previous.y, previous.x);
            // Pulls the sides out by 1/cos of the half-turn. A right-angle turn gives a dot of
            // about 0.707 and a factor of about 1.414. Any dot below 0.5 is capped at 2.
            float miter = Mathf.Min(2f, 1f / Mathf.Max(0.35f, Vector2.Dot(normal, side)));
            Color32 color = colors[k];
            // `widths` is indexed by the absolute point index, like `colors`, and scales the half
            // width at each point.
            float h = widths != null ? half * widths[k] : half;
            verts.Add(Vertex(p + normal * (h * miter), color, new Vector2(0.5f, 1f)));
            verts.Add(Vertex(p - normal * (h * miter), color, new Vector2(0.5f, 0f)));
        }
        for (int i = 0; i < count - 1; i++)
        {
            // Point i owns vertices a (v=1 side) and a+1 (v=0 side). Each segment is two triangles
            // over a..a+3; for example, origin 0 and i=1 give 2,4,3 and 3,4,5.
            int a = origin + i * 2;
            indices.Add(a);
            indices.Add(a + 2);
            indices.Add(a + 1);
            indices.Add(a + 1);
            indices.Add(a + 2);
            indices.Add(a + 3);
        }
    }

    private static UIVertex Vertex(Vector2 position, Color32 color, Vector2 uv)
    {
        UIVertex vertex = UIVertex.simpleVert;
        vertex.position = new Vector3(position.x, position.y, 0f);
        vertex.color = color;
        vertex.uv0 = uv;
        return vertex;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Cleared even when the stream is empty, which is how a shrunk trail disappears.
        vh.Clear();
        if (verts.Count > 0)
        {
            vh.AddUIVertexStream(verts, indices);
        }
    }
}
