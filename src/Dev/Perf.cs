/*
 * Times sections of a frame and reports them as milliseconds per second of wall time. Callers wrap
 * a section with Begin and End, which add raw Stopwatch ticks into one of the four named totals or
 * a Part slot. Frame, once per frame, counts frames, tracks the slowest one and starts the first
 * window. Report turns the accumulated ticks into averages over the window, adds the gen-0
 * collection count and the Mono heap size, then zeroes every counter and starts a new window at
 * that moment.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;
using Debug = UnityEngine.Debug;

namespace TorvoNex.Dev {
	/// <summary>Measures where a frame's time goes while a run is going and reports it per second of the
	/// window since the last report.</summary>
	internal static class Perf {
		internal static long Brain, Executor, Ui, Flow;
		/// <summary>
		/// Indexed by the Part constants; PartNames must keep the same order for the report labels
		/// to match.
		/// </summary>
		internal static readonly long[] Part = new long[8];

		internal const int PartOverlay = 0, PartMinimap = 1, PartRoster = 2, PartCommand = 3,
			PartTopBar = 4, PartPick = 5, PartOrders = 6, PartOther = 7;
		static readonly string[] PartNames = { "overlay", "minimap", "roster", "command", "topbar", "pick", "orders", "other" };

		static int frames;
		/// <summary>
		/// A windowStart of -1 means no window has started yet; Frame sets it on its first call.
		/// </summary>
		static float windowStart = -1f, worstFrame;
		static int gcStart;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static long Begin() { return Stopwatch.GetTimestamp(); }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static void End(ref long bucket, long started) { bucket += Stopwatch.GetTimestamp() - started; }

		/// <summary>Called once per rendered frame.</summary>
		internal static void Frame() {
			if (windowStart < 0f) { windowStart = Time.unscaledTime; gcStart = System.GC.CollectionCount(0); }
			frames++;
			if (Time.unscaledDeltaTime > worstFrame) worstFrame = Time.unscaledDeltaTime;
		}

		internal static string Report() {
			float window = Mathf.Max(0.001f, Time.unscaledTime - windowStart);
			// Ticks divided by Frequency give seconds, and times 1000 give milliseconds; dividing
			// by the window gives a per-second figure. For example, 500 ms of ticks over a 2 s
			// window reports 250 ms.
			double toMs = 1000.0 / Stopwatch.Frequency / window;
			int gc = System.GC.CollectionCount(0) - gcStart;
			long heap = Profiler.GetMonoUsedSizeLong();
			// Max(1, frames) keeps the ms/frame figure finite when no frame was counted.
			string result = $"hc_perf: window {window:0.0}s, {frames / window:0} fps = {1000f * window / Mathf.Max(1, frames):0.00} ms/frame "
				+ $"(worst frame {worstFrame * 1000f:0} ms) | gc0 x{gc}, mono {heap / 1048576f:0.0} MB | per second: "
				+ $"brains {Brain * toMs:0.00} ms, executors {Executor * toMs:0.00} ms, ui {Ui * toMs:0.00} ms, flow {Flow * toMs:0.00} ms";

			StringBuilder parts = new StringBuilder(" | parts:");
			for (int i = 0; i < Part.Length; i++) {
				parts.Append(' ').Append(PartNames[i]).Append(' ').Append((Part[i] * toMs).ToString("0.00"));
				Part[i] = 0;
			}
			result += parts.ToString();
			Flow = Ui = Executor = Brain = 0; frames = 0; worstFrame = 0f;
			// The new window starts at the report, so each report covers exactly the time since
			// the previous one.
			windowStart = Time.unscaledTime;
			gcStart = System.GC.CollectionCount(0);
			return result;
		}
	}
}
