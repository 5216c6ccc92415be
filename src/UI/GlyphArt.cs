/*
 * Turns a glyph id into a square float coverage map of the requested pixel size. Render picks the
 * case for the glyph and issues a sequence of fill and erase calls on a fresh Painter, all in
 * 64-unit master coordinates. The Painter maps each pixel center back to master units, evaluates
 * the primitive's signed-distance coverage there and merges it into its Alpha array. Fills merge
 * by maximum and erases scale existing coverage down, so order matters within a case: an erase
 * removes only what was drawn before it. A glyph value with no case yields an all-zero map.
 */
using System;
using TorvoNex;

namespace TorvoNex.UI
{
    // Glyph artwork rasterized from filled shapes with anti-aliased edges. Every glyph is drawn at 64x64
    // master coordinates and rasterized with a signed-distance coverage test, so a glyph renders alike at
    // any pixel size. A primitive may only add coverage; an emblem with a hole carries explicit erase
    // passes.
    internal static class GlyphArt
    {
        /// <summary>
        /// Returns size*size values in 0..1, row-major (index y*size+x), with master y growing with
        /// the row index. Each call builds its own Painter, so renders share no state. Cost grows
        /// with size squared times the number of primitives, since every primitive visits every
        /// pixel.
        /// </summary>
        internal static float[] Render(Glyph glyph, int size)
        {
            var p = new Painter(size);
            switch (glyph)
            {
                case Glyph.AttackMove:
                    // The swords cross: hilts at the top corners (14,8) and (50,8), tips at the
                    // opposite bottom corners.
                    p.Sword(14, 8, 50, 54);
                    p.Sword(50, 8, 14, 54);
                    break;

                case Glyph.Stop:
                    p.Ring(32, 32, 25, 4.5f);
                    p.Rect(21, 21, 43, 43);
                    break;

                case Glyph.Hold:
                    p.Rect(16, 12, 28, 52);
                    p.Rect(36, 12, 48, 52);
                    break;

                case Glyph.Focus: // target
                    p.Ring(32, 32, 17, 4.5f);
                    p.Disc(32, 32, 5);
                    // Each tick runs from radius 28 in to radius 17, the ring's centerline, so the
                    // four ticks join the ring.
                    p.Seg(32, 4, 32, 15, 4.5f);
                    p.Seg(32, 49, 32, 60, 4.5f);
                    p.Seg(4, 32, 15, 32, 4.5f);
                    p.Seg(49, 32, 60, 32, 4.5f);
                    break;

                case Glyph.Retreat:
                    // With y down, 0..180 degrees is the lower half-circle between (44,34) and
                    // (16,34); the stroke at x=44 continues its right end upward.
                    p.Arc(30, 34, 14, 0, 180, 6);
                    p.Seg(44, 34, 44, 12, 6);
                    p.Tri(18, 12, 4, 28, 32, 28);
                    break;

                case Glyph.Patrol:
                    p.Seg(16, 32, 48, 32, 6);
                    p.Tri(4, 32, 20, 18, 20, 46);
                    p.Tri(60, 32, 44, 18, 44, 46);
                    break;

                case Glyph.Rally:
                    p.Seg(16, 6, 16, 58, 5);
                    // The triangle shares the pole's x, so its left edge lies on the pole's
                    // centerline between y 30 and 58.
                    p.Tri(16, 58, 56, 44, 16, 30);
                    p.Disc(16, 7, 5);
                    break;

                case Glyph.Formation:
                    p.Disc(32, 49, 6);
                    p.Disc(18, 32, 6);
                    p.Disc(46, 32, 6);
                    p.Disc(8, 15, 6);
                    p.Disc(32, 15, 6);
                    p.Disc(56, 15, 6);
                    break;

                case Glyph.Aggressive:
                    for (int i = 0; i < 3; i++)
                    {
                        // Chevrons start at y 8, 25 and 42; each point sits 17 lower at x=32, so
                        // the last point lands at y 59.
                        float chevronY = 8 + i * 17f;
                        p.Seg(10, chevronY, 32, chevronY + 17, 7);
                        p.Seg(54, chevronY, 32, chevronY + 17, 7);
                    }
                    break;

                case Glyph.Defensive:
                    // The shield outline is filled, the same outline shrunk to 0.68 about (32,32)
                    // is erased to leave a rim, and a 0.42 copy about (32,31) is filled last so
                    // the erase does not touch it.
                    p.Poly(new float[] { 10, 52, 54, 52, 54, 30, 32, 5, 10, 30 });
                    p.Erase(new float[] { 10, 52, 54, 52, 54, 30, 32, 5, 10, 30 }, 0.68f, 32, 32);
                    p.Poly(Scale(new float[] { 10, 52, 54, 52, 54, 30, 32, 5, 10, 30 }, 0.42f, 32, 31));
                    break;

                case Glyph.Passive:
                    p.Ring(32, 32, 25, 4.5f);
                    p.Rect(18, 28, 46, 36);
                    break;

                case Glyph.Teleporter:
                    p.Ring(32, 32, 26, 4.5f);
                    p.Ring(32, 32, 15, 4.5f);
                    p.Disc(32, 32, 4);
                    break;

                case Glyph.OrbitalStrike: // dart
                    p.Rect(28, 53, 36, 62); // tail fins
                    p.Rect(11, 55, 25, 60);
                    p.Rect(39, 55, 53, 60);
                    p.Poly(new float[] { 30, 51, 34, 51, 36.5f, 16, 27.5f, 16 }); // shaft
                    // The ellipse ring and the filled ellipse share the center (32,14); the shaft
                    // polygon's top edge at y 16 falls inside them.
                    p.EllipseRing(32, 14, 25, 8.5f, 4);
                    p.Ellipse(32, 14, 10, 3.6f);
                    p.Seg(21, 22, 14, 30, 3.5f);
                    p.Seg(43, 22, 50, 30, 3.5f);
                    break;

                case Glyph.Medic:
                    p.Seg(23, 44, 23, 54, 5);
                    p.Seg(41, 44, 41, 54, 5);
                    p.Seg(23, 54, 41, 54, 5);
                    p.Poly(new float[] { 13, 46, 4, 37, 4, 6, 51, 6, 60, 15, 60, 46 });
                    // With scale 1 both rectangles are used as given; together they cut a cross (x
                    // 27..37 by y 13..39, and x 19..45 by y 21..31) out of the polygon just drawn,
                    // while the strokes at y 44..54 stay outside it.
                    p.Erase(new float[] { 27, 13, 37, 13, 37, 39, 27, 39 }, 1,
                        32, 32);
                    p.Erase(new float[] { 19, 21, 45, 21, 45, 31, 19, 31 }, 1,
                        32, 32);
                    break;

                case Glyph.WarCry:
                    // The horn follows a quadratic curve from (6,27) through control point
                    // (23,4.02) to (38,30), widening from radius 3.8 to 13, with notches at t 0.38
                    // and 0.62.
                    p.Horn(6, 27, 23, 4.02f, 38, 30, 3.8f, 13, 0.38f, 0.62f);
                    p.Ring(6, 27, 4.4f, 3.2f);
                    // The quad's first edge lies exactly on the line of the 5.5-wide stroke below,
                    // so everything of the horn on the far side of that line (away from its start
                    // at (6,27)) is cleared and the stroke then gives the cut a solid edge.
                    p.Erase(new float[]
                    {
                        20.68f, 40, 55.32f, 20, 65.32f, 37.32f, 30.68f, 57.32f
                    }, 1f, 32, 32);
                    p.Seg(24.144f, 38, 51.856f, 22, 5.5f);
                    // Both arcs are drawn after the erase, so they survive inside the cleared
                    // area.
                    p.Arc(38, 30, 19, 32, 88, 5);
                    p.Arc(38, 30, 27, 38, 82, 5);
                    break;

                case Glyph.Mark:
                    for (int xs = 0; xs < 2; xs++)
                    {
                        for (int ys = 0; ys < 2; ys++)
                        {
                            // Each corner takes a point 5 units in from the frame edges and
                            // directions pointing inward, so every bracket is two 14-long strokes
                            // meeting at that point; xs=1, ys=1 gives corner (59,59) with strokes
                            // toward 45.
                            float cx = xs == 0 ? 5f : 59f, cy = ys == 0 ? 5f : 59f;
                            float dx = xs == 0 ? 14f : -14f, dy = ys == 0 ? 14f : -14f;
                            p.Seg(cx, cy, cx + dx, cy, 5);
                            p.Seg(cx, cy, cx, cy + dy, 5);
                        }
                    }

                    p.Disc(32, 36, 15);
                    p.Rect(23, 17, 41, 30);
                    // The two holes and three polygon erases come after the disc and rectangle
                    // fills, so nothing later refills the openings.
                    p.Hole(26, 35, 4.6f);
                    p.Hole(38, 35, 4.6f);
                    p.Erase(new float[] { 32, 30.5f, 34.5f, 25.5f, 29.5f, 25.5f }, 1f, 32, 32);
                    p.Erase(new float[] { 28.2f, 17, 30, 17, 30, 22, 28.2f, 22 }, 1f, 32, 32);
                    p.Erase(new float[] { 34, 17, 35.8f, 17, 35.8f, 22, 34, 22 }, 1f, 32, 32);
                    break;

                case Glyph.Move:
                    p.Seg(12, 12, 38, 38, 8);
                    p.Tri(58, 58, 26, 50, 50, 26);
                    p.Disc(11, 11, 6);
                    break;

                case Glyph.Attack:
                    p.Sword(10, 8, 56, 56);
                    break;

                case Glyph.Follow:
                    // Two chevrons point toward +x, starting at x 8 and 30 with tips on y 32 at x
                    // 28 and 50.
                    for (int i = 0; i < 2; i++)
                    {
                        float off = 8 + i * 22f;
                        p.Seg(off, 10, off + 20, 32, 8);
                        p.Seg(off, 54, off + 20, 32, 8);
                    }
                    break;

                case Glyph.Interact:
                    p.Ring(32, 32, 13, 9);
                    // Eight spokes at 45-degree steps run from radius 17 to 26, starting just
                    // inside the ring's outer edge at 17.5, so each joins the ring.
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4;
                        float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                        p.Seg(32 + cos * 17, 32 + sin * 17, 32 + cos * 26, 32 + sin * 26, 8);
                    }

                    break;

                case Glyph.Select:
                    for (int xs = 0; xs < 2; xs++)
                    {
                        for (int ys = 0; ys < 2; ys++)
                        {
                            float cx = xs == 0 ? 7f : 57f, cy = ys == 0 ? 7f : 57f;
                            float dx = xs == 0 ? 18f : -18f, dy = ys == 0 ? 18f : -18f;
                            // Each stroke is pushed outward by 2.5, half its width, so the
                            // bracket's inner edges lie on x=7 and y=7 (mirrored at 57) while the
                            // strokes still overlap at the corner.
                            p.Seg(cx, cy - (ys == 0 ? 2.5f : -2.5f), cx + dx, cy - (ys == 0 ? 2.5f : -2.5f), 5);
                            p.Seg(cx - (xs == 0 ? 2.5f : -2.5f), cy, cx - (xs == 0 ? 2.5f : -2.5f), cy + dy, 5);
                        }
                    }

                    p.Disc(32, 32, 6);
                    break;

                case Glyph.ChevronDown:
                    p.Seg(10, 42, 32, 20, 8);
                    p.Seg(54, 42, 32, 20, 8);
                    break;

                case Glyph.Coin:
                    p.Ring(32, 32, 25, 7);
                    p.Rect(27, 14, 37, 50);
                    break;

                case Glyph.Person:
                    p.Disc(32, 47, 11);
                    p.Poly(new float[] { 8, 4, 56, 4, 53, 27, 42, 35, 22, 35, 11, 27 });
                    break;

                case Glyph.Clock:
                    p.Ring(32, 32, 25, 6.5f);
                    p.Seg(32, 32, 32, 50, 6);
                    p.Seg(32, 32, 46, 24, 6);
                    break;

                case Glyph.Chest:
                    p.Rect(7, 7, 57, 31);
                    p.Rect(7, 35, 57, 53);
                    // The erase opens a 14x23 window across the gap between the two boxes; the
                    // narrower rect drawn after it sits inside with 3.5 clear on each side and 3
                    // above and below.
                    p.Erase(new float[] { 25, 21, 39, 21, 39, 44, 25, 44 }, 1f, 32, 32);
                    p.Rect(28.5f, 24, 35.5f, 41);
                    break;

                case Glyph.Cancel:
                    p.Seg(13, 13, 51, 51, 9);
                    p.Seg(13, 51, 51, 13, 9);
                    break;

                case Glyph.SeekEnemies: // magnifier with a crosshair
                    p.Ring(26, 38, 18, 6);
                    p.Seg(39, 25, 58, 6, 9);
                    p.Disc(26, 38, 4.5f);
                    p.Seg(26, 25, 26, 30, 3.5f);
                    p.Seg(26, 46, 26, 51, 3.5f);
                    p.Seg(13, 38, 18, 38, 3.5f);
                    p.Seg(34, 38, 39, 38, 3.5f);
                    break;

                case Glyph.SeekChests:
                    p.Rect(4, 5, 40, 22);
                    p.Rect(4, 25, 40, 36);
                    p.Rect(19, 16, 25, 30);
                    p.Ring(44, 46, 12, 5);
                    p.Seg(53, 37, 61, 28, 7);
                    break;

                case Glyph.Help: // question mark
                    // The arc covers 250 degrees around (32,42), mid 65 and half-span 125; its -60
                    // degree end lands at (38.5, 30.7), exactly where the next stroke begins.
                    p.Arc(32, 42, 13, -60, 190, 9);
                    p.Seg(38.5f, 30.7f, 32, 24, 9);
                    p.Seg(32, 24, 32, 19, 9);
                    p.Disc(32, 8, 6);
                    break;
            }

            // The Painter's own array is returned, not a copy.
            return p.Alpha;
        }

        // Scales polygon vertices about (cx, cy).
        private static float[] Scale(float[] pts, float k, float cx, float cy)
        {
            // pts holds interleaved x,y pairs; e.g. k=0.42 about (32,31) moves (10,52) to (22.76,
            // 39.82).
            var r = new float[pts.Length];
            for (int i = 0; i < pts.Length; i += 2)
            {
                r[i] = cx + (pts[i] - cx) * k;
                r[i + 1] = cy + (pts[i + 1] - cy) * k;
            }

            return r;
        }

        // Rasterizes primitives into a float coverage map with anti-aliased edges. Merging is by maximum
        // coverage, so overlaps never exceed 1.
        private sealed class Painter
        {
            /// <summary>
            /// Pixel width and height of the square map.
            /// </summary>
            private readonly int n;
            /// <summary>
            /// Pixels per master unit; at size 32 it is 0.5, so one master unit spans half a pixel.
            /// </summary>
            private readonly float k;
            /// <summary>
            /// Row-major coverage, index y*n+x, kept in 0..1 by the merge rules in Draw.
            /// </summary>
            internal readonly float[] Alpha;

            internal Painter(int size)
            {
                n = size;
                k = size / 64f;
                Alpha = new float[size * size];
            }

            private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

            private void Draw(Cover cover, bool erase = false)
            {
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        // Samples at the pixel center converted to master units: with size 128
                        // (k=2), pixel x=10 samples master x 5.25.
                        float c = Clamp01(cover((x + 0.5f) / k, (y + 0.5f) / k));
                        // Zero coverage changes nothing under either rule, so it is skipped.
                        if (c <= 0) continue;
                        int index = y * n + x;
                        // An erase scales by 1-c: full coverage clears the pixel, half coverage
                        // halves it. A fill keeps the larger of old and new, so overlapping shapes
                        // never exceed either one.
                        if (erase) Alpha[index] *= 1 - c;
                        else if (c > Alpha[index]) Alpha[index] = c;
                    }
                }
            }

            // Coverage of a point whose signed distance to the shape boundary is positive inside.
            private float Edge(float signedDistance) => Clamp01(signedDistance * k + 0.5f);

            /// <summary>
            /// Edge turns a master-unit distance into pixels: at size 64 (k=1), a pixel center on
            /// the rim gets 0.5, one 0.25 inside gets 0.75, and anything half a pixel or more
            /// inside is full.
            /// </summary>
            internal void Disc(float cx, float cy, float r) =>
                Draw((x, y) => Edge(r - (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy))));

            /// <summary>
            /// The signed distance is half the width minus the distance from the centerline circle,
            /// so coverage spans radii r-w/2 to r+w/2.
            /// </summary>
            internal void Ring(float cx, float cy, float r, float w) =>
                Draw((x, y) => Edge(w * 0.5f - Math.Abs(
                    (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r)));

            /// <summary>
            /// Same distance as Disc, routed through the erase path.
            /// </summary>
            internal void Hole(float cx, float cy, float r) =>
                Draw((x, y) => Edge(r - (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy))), true);

            // The distance to the boundary is approximated by dividing the implicit function's offset by
            // its gradient magnitude, which keeps a half-pixel coverage band along the whole boundary.
            internal void Ellipse(float cx, float cy, float rx, float ry) => Draw((x, y) =>
            {
                float vx = (x - cx) / rx, vy = (y - cy) / ry;
                float f = (float)Math.Sqrt(vx * vx + vy * vy);
                // At the exact center the gradient vanishes; the center is deep inside, so full
                // coverage is returned directly.
                if (f < 1e-4f) return 1f;
                float gx = vx / rx, gy = vy / ry;
                // The gradient length of f is |(vx/rx, vy/ry)|/f; dividing 1-f by it turns the
                // normalized offset into master units. For a circle (rx=ry=r) this gives exactly r
                // minus distance, matching Disc.
                return Edge((1 - f) / Math.Max((float)Math.Sqrt(gx * gx + gy * gy) / f, 1e-4f));
            });

            internal void EllipseRing(float cx, float cy, float rx, float ry, float w) => Draw((x, y) =>
            {
                float vx = (x - cx) / rx, vy = (y - cy) / ry;
                float f = (float)Math.Sqrt(vx * vx + vy * vy);
                // The center lies far from the ring line, so it gets no coverage.
                if (f < 1e-4f) return 0f;
                float gx = vx / rx, gy = vy / ry;
                return Edge(w * 0.5f - Math.Abs(f - 1) / Math.Max((float)Math.Sqrt(gx * gx + gy * gy) / f, 1e-4f));
            });

            // A tapered blob along a quadratic bezier, stamped as discs, with a notch erased across the
            // blob at each band position.
            internal void Horn(float ax, float ay, float qx, float qy, float bx, float by,
                float r0, float r1, params float[] bands)
            {
                // Stamps at t = 0, 1/48, ..., 1; the discs merge by maximum, so their union forms
                // the blob.
                for (int i = 0; i <= 48; i++)
                {
                    float t = i / 48f;
                    float x, y, ux, uy;
                    HornAt(ax, ay, qx, qy, bx, by, t, out x, out y, out ux, out uy);
                    Disc(x, y, HornRadius(r0, r1, t));
                }

                foreach (float b in bands)
                {
                    float x, y, ux, uy;
                    HornAt(ax, ay, qx, qy, bx, by, b, out x, out y, out ux, out uy);
                    // Each notch is a rectangle 2.4 long along the tangent, reaching r+1.5 to each
                    // side along the normal (-uy, ux), so it cuts fully across the blob there.
                    float r = HornRadius(r0, r1, b) + 1.5f, l = 1.2f;
                    float px = -uy, py = ux;
                    // Scale 1 means the center arguments are ignored and the corners are used as
                    // computed.
                    Erase(new float[]
                    {
                        x - ux * l - px * r, y - uy * l - py * r,
                        x + ux * l - px * r, y + uy * l - py * r,
                        x + ux * l + px * r, y + uy * l + py * r,
                        x - ux * l + px * r, y - uy * l + py * r
                    }, 1f, 0, 0);
                }
            }

            /// <summary>
            /// The fourth power keeps the radius near r0 for most of the curve: at t=0.5 only 1/16
            /// of the growth has happened, so 3.8 to 13 gives 4.375.
            /// </summary>
            private static float HornRadius(float r0, float r1, float t) => r0 + (r1 - r0) * t * t * t * t;

            private static void HornAt(float ax, float ay, float qx, float qy, float bx, float by,
                float t, out float x, out float y, out float ux, out float uy)
            {
                float w = 1 - t;
                // Quadratic Bezier point and derivative; the derivative is normalized to a unit
                // tangent, with its length floored so a zero derivative cannot divide by zero.
                x = w * w * ax + 2 * w * t * qx + t * t * bx;
                y = w * w * ay + 2 * w * t * qy + t * t * by;
                float dx = 2 * w * (qx - ax) + 2 * t * (bx - qx);
                float dy = 2 * w * (qy - ay) + 2 * t * (by - qy);
                float len = Math.Max(1e-4f, (float)Math.Sqrt(dx * dx + dy * dy));
                ux = dx / len;
                uy = dy / len;
            }

            // Degree range [fromDeg, toDeg] measured clockwise from east in screen space (y down).
            internal void Arc(float cx, float cy, float r, float fromDeg, float toDeg, float w)
            {
                // The range is kept as its middle angle and half-span; e.g. -60..190 gives mid 65
                // and half 125.
                float mid = (fromDeg + toDeg) * 0.5f;
                float half = (toDeg - fromDeg) * 0.5f;
                const double degreesPerRadian = 180.0 / Math.PI;
                Draw((x, y) =>
                {
                    float dx = x - cx, dy = y - cy;
                    float rho = (float)Math.Sqrt(dx * dx + dy * dy);
                    // Folds the gap between the sample's angle and mid into 0..180; adding 540
                    // keeps the % operand non-negative while mid is at most 360.
                    float d = Math.Abs(((float)(Math.Atan2(dy, dx) * degreesPerRadian) - mid + 540) % 360 - 180);
                    float ringDistance = w * 0.5f - Math.Abs(rho - r);
                    // The angular margin becomes an arc length at the sample's radius (at least 1,
                    // so the center does not zero it), so the end cuts feather like other edges;
                    // the min with the ring distance intersects ring and wedge.
                    float angleDistance = (half - d) * (float)(Math.PI / 180) * Math.Max(rho, 1f);
                    return Edge(Math.Min(ringDistance, angleDistance));
                });
            }

            // Capsule stroke of width w between two points.
            internal void Seg(float ax, float ay, float bx, float by, float w)
            {
                // len2 is floored so a zero-length segment becomes a disc of diameter w at a
                // instead of dividing by zero.
                float dx = bx - ax, dy = by - ay, len2 = Math.Max(1e-4f, dx * dx + dy * dy);
                Draw((x, y) =>
                {
                    // Projecting the sample onto the segment and clamping to its ends gives the
                    // rounded caps.
                    float t = Clamp01(((x - ax) * dx + (y - ay) * dy) / len2);
                    float px = ax + dx * t - x, py = ay + dy * t - y;
                    return Edge(w * 0.5f - (float)Math.Sqrt(px * px + py * py));
                });
            }

            /// <summary>
            /// The nearest edge decides: the minimum of the four inward distances is positive only
            /// inside the axis-aligned box.
            /// </summary>
            internal void Rect(float x0, float y0, float x1, float y1) => Draw((x, y) =>
                Edge(Math.Min(Math.Min(x - x0, x1 - x), Math.Min(y - y0, y1 - y))));

            internal void Tri(float ax, float ay, float bx, float by, float cx, float cy) =>
                Poly(new[] { ax, ay, bx, by, cx, cy });

            // Convex polygon in either winding, with a half-pixel feather along every edge.
            internal void Poly(float[] pts) => Draw(PolyCover(pts, 1, 0, 0));
            /// <summary>
            /// Erases a convex polygon after scaling it by scale about (cx, cy).
            /// </summary>
            internal void Erase(float[] pts, float scale, float cx, float cy) =>
                Draw(PolyCover(pts, scale, cx, cy), true);

            private Cover PolyCover(float[] pts, float scale, float cx, float cy)
            {
                // This n is the vertex count and hides the pixel-size field.
                int n = pts.Length / 2;
                var px = new float[n];
                var py = new float[n];
                for (int i = 0; i < n; i++)
                {
                    // A scale of exactly 1 skips the transform, so the center arguments then have
                    // no effect.
                    px[i] = scale == 1 ? pts[2 * i] : cx + (pts[2 * i] - cx) * scale;
                    py[i] = scale == 1 ? pts[2 * i + 1] : cy + (pts[2 * i + 1] - cy) * scale;
                }

                // Normalize to "positive inside" using the shoelace sign.
                float area = 0;
                for (int i = 0; i < n; i++) { int j = (i + 1) % n; area += px[i] * py[j] - px[j] * py[i]; }
                // side flips the cross product so interior points score positive whichever way the
                // vertices wind.
                float side = area >= 0 ? 1 : -1;
                return (x, y) =>
                {
                    float d = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        float ex = px[j] - px[i], ey = py[j] - py[i];
                        float len = Math.Max(1e-4f, (float)Math.Sqrt(ex * ex + ey * ey));
                        // Signed perpendicular distance from the sample to this edge's line; for a
                        // convex shape the smallest one is the inside distance, and any negative
                        // one puts the point outside.
                        float cross = side * (ex * (y - py[i]) - ey * (x - px[i])) / len;
                        if (cross < d) d = cross;
                    }

                    return Edge(d);
                };
            }

            // Sword(hx, hy, tx, ty): blade from hilt to a pointed tip, crossguard near the hilt, pommel at
            // the grip.
            internal void Sword(float hx, float hy, float tx, float ty)
            {
                // u runs from hilt to tip and p is its normal; every part is an offset along
                // these, so the sword can lie at any angle.
                float dx = tx - hx, dy = ty - hy, len = (float)Math.Sqrt(dx * dx + dy * dy);
                float ux = dx / len, uy = dy / len, px = -uy, py = ux;
                // The blade starts 8 from the hilt and stops 4 short of the tip, where the
                // triangle (base 12 back, half-width 3.2) forms the point.
                Seg(hx + ux * 8, hy + uy * 8, tx - ux * 4, ty - uy * 4, 6.5f);
                Tri(tx, ty, tx - ux * 12 + px * 3.2f, ty - uy * 12 + py * 3.2f,
                    tx - ux * 12 - px * 3.2f, ty - uy * 12 - py * 3.2f);
                // Crossguard centered 14 units along the blade, 18 across and 4.5 thick; the
                // pommel disc sits 3 units along.
                float gu = hx + ux * 14, gv = hy + uy * 14;
                Seg(gu - px * 9, gv - py * 9, gu + px * 9, gv + py * 9, 4.5f);
                Disc(hx + ux * 3, hy + uy * 3, 3.6f);
            }

            /// <summary>
            /// Coverage callback in master units; values outside 0..1 are clamped by Draw.
            /// </summary>
            private delegate float Cover(float x, float y);
        }
    }
}
