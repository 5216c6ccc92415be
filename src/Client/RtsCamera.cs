using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TorvoNex;
using TorvoNex.Army;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;

namespace TorvoNex.Client;

// The commander's camera when the RTS scheme is active. Orbited by middle-mouse drag or the rotate
// and tilt keys, panned by the movement keys at speeds that grow as the camera zooms out, and zoomed
// by the scroll wheel.
//
// Control is taken from the vanilla camera rig by installing itself as an override camera rig state
// and turning the owning rig's own spectate input off. The rig still owns the audio listener, which
// has to follow the view it shows, so we move that listener with the camera.
internal sealed class RtsCamera : MonoBehaviour, ICameraStateProvider
{
    private const float ZoomTiltRange = 30f;
    private const float LowPitch = 16f;
    private const float StartYaw = 25f;
    private const float StartDistance = 48f;
    internal static RtsCamera Instance { get; private set; }
    internal CameraRigController Rig { get; private set; }
    // The camera that renders the scene. Picks must use this (it holds this scheme's projection) and
    // not Camera.main, which the engine leaves pointing at the previous scheme's camera afterwards.
    internal Camera SceneCam => Rig ? Rig.sceneCam : null;

    private Vector2 focusXZ; // commander focus on the battlefield
    private float yaw = StartYaw;
    private float distance = StartDistance;
    private float pitch;
    // The pitch the player chose. The zoom tilt eases `pitch` away from this as you zoom in and
    // back to it as you zoom out, so a change of the settings value is followed toward 'chosen'
    // rather than jumping back over an in-progress tilt.
    private float chosenPitch;
    private bool pitchReady; // Settings.CameraPitch.Value has already been taken over
    private float configPitch;

    private const float MinPitch = 2f;
    private const float MaxPitch = 90f;  // straight down

    // Smoothed commander states the camera actually renders from.
    private Vector2 smoothXZ;
    private Vector2 xzVelocity;
    private float heightVelocity;
    private Vector3 smoothFocus;
    private float smoothYaw;
    private float yawVelocity;
    private float smoothDistance;
    private float distanceVelocity;
    private float smoothPitch;
    private float pitchVelocity;

    private const float HeightBlur = 0.3f;
    private const float MaxHeightSigma = 64f;
    private const float AnchorReach = 24f;
    private const float MaxAnchorOffset = 60f;
    private Vector2 anchorXZ;
    private float anchorOffset;
    private bool hasAnchor;

    private bool initialised;
    private bool rotating;
    private Vector2 lastMouse;
    private GameObject listenerProxy;
    private float level;
    private const float ClimbRate = 40f;
    private const float MaxClimb = 80f;
    private const float LookUp = 1f;
    private const float HideHold = 0.5f;

    internal Func<Vector3?> FollowTarget;
    private bool sweeping;
    private CameraRigController silencedRig;
    private float axisPixels = 10f;
    private int poseFrame = -1;

    /// <summary>
    /// 0 turns ground lift off; any other value leaves it on.
    /// </summary>
    internal static int LiftMode = 1;
    private static readonly RaycastHit[] CastBuffer = new RaycastHit[64];
    private static readonly List<Renderer> Occluders = new List<Renderer>(32);
    private static readonly List<Vector3> Spots = new List<Vector3>(6);

    // Where live smoothed values settle between frames.
    internal Vector3 Focus => smoothFocus;
    internal float Yaw => smoothYaw;
    /// <summary>
    /// The lift is added on top of the view pitch, and the sum is capped at straight down.
    /// </summary>
    internal float Pitch => Mathf.Min(MaxPitch, ViewPitch() + liftPitch);
    internal float Distance => smoothDistance;

    // The pitch the view wants: the smoothed chosen pitch, zoom tilt own, before ground lift.
    private float ViewPitch()
        => pitchReady ? smoothPitch : Settings.CameraPitch.Value;
    // How deep into the zoom range a distance is zoomed, 0 at the farthest, 1 at the nearest, as a
    // smooth step so neither the first nor the last part of the motion lands with a jerk.
    private static float ZoomTiltShare(float atDistance)
    {
        // t is 0 at 30 m or more beyond the nearest distance and 1 at the nearest. At 15 m beyond,
        // the smooth step gives 0.5; at 7.5 m beyond, about 0.84.
        float t = 1f - Mathf.Clamp01((atDistance - Settings.CameraMinDistance.Value) / ZoomTiltRange);
        return t * t * (3f - 2f * t);
    }

    // Applied after a zoom: zooming in eases the pitch down toward the low angle, zooming out back to
    // the chosen one, each by the share of the range the distance has gone through.
    private void ZoomTilt(float before, float after)
    {
        if (!Settings.ZoomTilt.Value) return;
        float fromShare = ZoomTiltShare(before), toShare = ZoomTiltShare(after);
        if (toShare > fromShare)
        {
            // A pitch already at or below the low angle is never raised by zooming in. The step is
            // the share of the remaining tilt range crossed, so at share 1 the pitch lands on 16°,
            // and going from share 0 to 0.5 moves it halfway.
            if (pitch > LowPitch && fromShare < 0.999f)
                pitch = Mathf.Lerp(pitch, LowPitch, (toShare - fromShare) / (1f - fromShare));
            return;
        }
        // Zooming out returns toward the chosen pitch by the share of the tilt given up, and
        // reaches it at share 0. The 0.999 and 0.001 guards keep both divisions away from zero.
        if (toShare < fromShare && fromShare > 0.001f)
            pitch = Mathf.Lerp(pitch, chosenPitch, (fromShare - toShare) / fromShare);
    }

    private float climbTo = float.NaN;
    private void OnEnable() { Instance = this; }
    private void OnDisable()
    {
        // Clears the static only if no other camera has taken it since.
        if (Instance == this) Instance = null;
        if (listenerProxy) Destroy(listenerProxy);
        ReleaseRigs();
    }

    private void ReleaseRigs()
    {
        try
        {
            var rigs = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < rigs.Count; i++)
            {
                var rig = rigs[i];
                // The override is removed only where this camera holds it, but every rig gets its
                // spectate input and listener back.
                if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, 0f);
                if (rig)
                {
                    // Give the rig its own spectate input and audio listener back.
                    var controls = rig.GetComponent<CameraRigControllerSpectateControls>();
                    if (controls) controls.enabled = true;
                    var listener = rig.sceneCam ? rig.sceneCam.GetComponent<AkAudioListener>() : null;
                    if (listener) listener.enabled = true;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"RtsCamera: could not release the camera rig: {e.Message}"); }
        Rig = null;
        silencedRig = null;
        ShowAllHidden();
    }

    // Puts the camera at a battlefield point.
    internal void FocusOn(Vector3 worldPoint, bool snap = false)
    {
        focusXZ = ClampXZ(new Vector2(worldPoint.x, worldPoint.z));
        SetLevel(worldPoint.y);
        SetAnchor(worldPoint);
        // Also snaps before the first initialisation, since there is no smoothed state yet to ease
        // from.
        if (snap || !initialised) Snap();
    }

    // Moves the wanted focus to a point, levelled on the ground beneath it unless told not to.
    internal void PanTo(Vector3 worldPoint, bool relevel = true)
    {
        focusXZ = ClampXZ(new Vector2(worldPoint.x, worldPoint.z));
        if (relevel) LevelOnGround(focusXZ);
        if (!initialised) Snap();
    }

    // Jumps the rendered state straight to the wanted focus.
    private void Snap()
    {
        smoothXZ = focusXZ;
        xzVelocity = Vector2.zero;
        // Free: the level the rig was left at; followed: on the ground underneath where the view is
        // centred.
        smoothHeight = FreeCamera ? level : HeightAt(smoothXZ, smoothDistance);
        heightVelocity = 0f;
        smoothFocus = new Vector3(smoothXZ.x, smoothHeight, smoothXZ.y);
        initialised = true;
    }

    // Free unless the settings ask the view to follow the ground.
    private static bool FreeCamera => !Settings.FollowGround.Value;

    // Keyboard panning keeps the level it is at, so the focus flies a straight line over buildings and
    // rivers instead of walking up and down the ground.
    private void SetLevel(float y)
    {
        level = y;
        climbTo = float.NaN;
    }

    // Levels the focus on the ground directly beneath a point, for when the view was re-centred and
    // the point it is staring at moved with it.
    private void LevelOnGround(Vector2 xz, float fromY)
    {
        // Falls back from the baked ground to the walk height, then to a world raycast, and
        // finally keeps the current level.
        float baked = CameraGround.GroundAt(new Vector3(xz.x, fromY, xz.y));
        if (float.IsNaN(baked)) baked = CameraGround.WalkHeight(xz);
        if (float.IsNaN(baked)) baked = GroundHeight(new Vector3(xz.x, fromY, xz.y), level);
        SetLevel(baked);
    }

    private void LevelOnGround(Vector2 xz)
    {
        float baked = CameraGround.WalkHeight(xz);
        // Probes from 2 m above the walk height, or above the current level when there is none.
        LevelOnGround(xz, (float.IsNaN(baked) ? level : baked) + 2f);
    }

    // Free only: the focus climbs to the baked ground when it sits inside it, the rise is within reach,
    // that ground is walkable and the camera behind the focus is buried too. It stops once it is level
    // with it. Nothing descends here.
    private void StepUp(float dt)
    {
        Vector3 foot = new Vector3(focusXZ.x, level + LookUp, focusXZ.y);
        if (CameraGround.Inside(foot, out float under) && under - level <= MaxClimb
            && Walkable(new Vector3(foot.x, under, foot.z)))
        {
            Quaternion look = Quaternion.Euler(Mathf.Min(MaxPitch, ViewPitch()), smoothYaw, 0f);
            // The climb also needs the camera position behind the focus to be buried; the focus
            // alone sitting in ground is not enough.
            if (CameraGround.Inside(foot - look * Vector3.forward * Mathf.Max(0.01f, smoothDistance), out float behind))
                climbTo = float.IsNaN(climbTo) ? under : Mathf.Max(climbTo, under);
        }
        if (float.IsNaN(climbTo)) return;
        // At 40 m/s the largest allowed rise of 80 m takes 2 s. The climb ends within 0.01 m of
        // its target.
        level = Mathf.MoveTowards(level, climbTo, ClimbRate * dt);
        if (level >= climbTo - 0.01f) climbTo = float.NaN;
    }

    // True while the camera has been told to follow a target.
    internal bool IsFollowing => FollowTarget != null;

    // Out-of-range values are clamped.
    internal void SetDistance(float meters)
        => distance = Mathf.Clamp(meters, Settings.CameraMinDistance.Value, Settings.CameraMaxDistance.Value);

    // The wanted state, for the debug panel. The live values settle behind it.
    internal string DebugWanted()
        => $"wanted: distance={distance:0.0} pitch={pitch:0.0} yaw={yaw:0} smoothPitch={smoothPitch:0.0}"
           + $" lift={liftPitch:0.0} "
           + (FreeCamera ? $"free level={level:0.0}{(float.IsNaN(climbTo) ? "" : $" climbing to {climbTo:0.0}")} "
                         : "follows ground ")
           + $"anchor={(hasAnchor ? $"{anchorOffset:+0.0;-0.0} m, weight {AnchorWeight(smoothXZ):0.00}" : "none")}";

    // Sets the orbit from outside. Rendering settles toward it smoothly, like every other kind of
    // moving. A missing value keeps the current one.
    internal void SetAngles(float? newYaw, float? newPitch)
    {
        if (newYaw.HasValue) yaw = newYaw.Value;
        // A pitch set from outside also becomes the chosen one, so the zoom tilt returns to it.
        if (newPitch.HasValue) pitch = chosenPitch = Mathf.Clamp(newPitch.Value, MinPitch, MaxPitch);
    }

    // Sweeps the focus from one ground point to another over a number of seconds, for checking that
    // the level stays level; logs how fast the rendered height climbed while it did.
    internal void Sweep(Vector3 from, Vector3 to, float seconds)
    {
        sweepFrom = new Vector2(from.x, from.z);
        sweepTo = new Vector2(to.x, to.z);
        sweepTime = 0f;
        sweepLogAt = 0f;
        // A sweep lasts at least half a second.
        sweepSeconds = Mathf.Max(0.5f, seconds);
        sweeping = true;
        FollowTarget = null; // being swept is not following a body
        PanTo(from, relevel: false);
    }

    private Vector2 sweepFrom, sweepTo;
    private float sweepTime, sweepSeconds, sweepLogAt;
    private float sweepClimb, sweepTurn, sweepLift, sweepLowY = float.MaxValue, sweepHighY = float.MinValue;
    private void AdvanceSweep(float dt)
    {
        sweepTime += dt;
        float t = Mathf.Clamp01(sweepTime / sweepSeconds);
        focusXZ = ClampXZ(Vector2.Lerp(sweepFrom, sweepTo, t));
        if (sweepTime >= sweepLogAt)
        {
            // Logs every 0.4 s of sweep time.
            sweepLogAt += 0.4f;
            float fineHeight = CameraGround.Height(smoothXZ, CameraGround.FineSigma);
            Plugin.Log.LogInfo($"RtsCamera sweep t={sweepTime:0.0} xz=({smoothXZ.x:0},{smoothXZ.y:0})"
                + $" wantedY={(FreeCamera ? level : HeightAt(smoothXZ, smoothDistance)):0.0}"
                + $" shownY={smoothFocus.y:0.0} fineY={fineHeight:0.0}"
                + $" anchor={(hasAnchor ? AnchorWeight(smoothXZ) : 0f):0.00}"
                + $" lift={liftPitch:0} hidden={hidden.Count}");
        }
        if (t >= 1f)
        {
            sweeping = false;
            Plugin.Log.LogInfo($"RtsCamera sweep done: camera height speed max {sweepClimb:0.0} m/s,"
                + $" tilt speed max {sweepTurn:0.0} deg/s, lift max {sweepLift:0.0} deg,"
                + $" focus height {sweepLowY:0.0}..{sweepHighY:0.0}");
            // Resets the maxima so the next sweep measures from scratch.
            sweepClimb = sweepTurn = sweepLift = 0f;
            sweepLowY = float.MaxValue;
            sweepHighY = float.MinValue;
        }
    }

    private void MeasureSweep(float dt, float shownPitch)
    {
        if (!sweeping) return;
        // The first 0.3 s stay out of the maxima, so the jump from the pose before the sweep does
        // not count.
        if (sweepTime > HeightBlur)
        {
            sweepClimb = Mathf.Max(sweepClimb, Mathf.Abs(posePosition.y - lastPosePosition.y) / dt);
            sweepTurn = Mathf.Max(sweepTurn, Mathf.Abs(shownPitch - lastPosePitch) / dt);
            sweepLift = Mathf.Max(sweepLift, liftPitch);
            sweepLowY = Mathf.Min(sweepLowY, smoothFocus.y);
            sweepHighY = Mathf.Max(sweepHighY, smoothFocus.y);
        }
        lastPosePosition = posePosition;
        lastPosePitch = shownPitch;
    }
    private Vector3 lastPosePosition;
    private float lastPosePitch;

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        if (dt <= 0f) return;

        Vector2 mouse = ClientInput.Mouse;
        Vector2 mouseMotion = MouseMotion(mouse - lastMouse, mouse);
        lastMouse = mouse;
        // The mouse is tracked before this return, so the first frame after initialising sees no
        // stale jump in motion.
        if (!initialised) return;
        rotating = ClientInput.MouseHeld(2) && !PauseManager.isPaused;

        // --- horizontal movement: wanted focus ---
        Vector2 pan = Vector2.zero;
        if (ClientInput.Key(Settings.KeyUp.Value)) pan.y += 1f;
        if (ClientInput.Key(Settings.KeyDown.Value)) pan.y -= 1f;
        if (ClientInput.Key(Settings.KeyRight.Value)) pan.x += 1f;
        if (ClientInput.Key(Settings.KeyLeft.Value)) pan.x -= 1f;
        // Edge scrolling pauses while rotating and while the left button is held over UI.
        if (Settings.EdgeScroll.Value && ClientInput.PointerInWindow && !ClientInput.MouseBlocked && !rotating
            && !(ClientInput.MouseHeld(0) && ClientInput.PointerOverUi))
        {
            int band = Settings.EdgeScrollPixels.Value;
            // The band is inclusive at both edges, and each axis is pushed only one way.
            if (mouse.x <= band) pan.x -= 1f; else if (mouse.x >= Screen.width - 1 - band) pan.x += 1f;
            if (mouse.y <= band) pan.y -= 1f; else if (mouse.y >= Screen.height - 1 - band) pan.y += 1f;
        }

        if (sweeping) AdvanceSweep(dt);

        if (FollowTarget != null)
        {
            // Any deliberate movement input takes the camera back off the target.
            if (pan.sqrMagnitude > 0.0001f) FollowTarget = null;
            else
            {
                Vector3? follow = FollowTarget();
                // A target that yields no position leaves the focus where it is, and following
                // continues.
                if (follow.HasValue)
                {
                    focusXZ = ClampXZ(new Vector2(follow.Value.x, follow.Value.z));
                    SetLevel(follow.Value.y);
                    SetAnchor(follow.Value);
                }
            }
        }
        if (pan.sqrMagnitude > 0.0001f)
        {
            // Keeps diagonal input from moving faster than a single key. A single key already has
            // length 1 and is left alone.
            if (pan.sqrMagnitude > 1f) pan.Normalize();
            // At pan speed 1 this is 38 m/s at 45 m and 76 m/s at 90 m. It never drops under 13.3
            // m/s, the 0.35 floor, which is reached below 15.75 m. The fast key multiplies it by
            // 2.2.
            float metersPerSecond = 38f * Settings.CameraPanSpeed.Value * Mathf.Max(0.35f, distance / 45f);
            if (ClientInput.Key(Settings.KeyFastCamera.Value)) metersPerSecond *= 2.2f;
            Quaternion flat = Quaternion.Euler(0f, yaw, 0f);
            Vector3 step = (flat * Vector3.right * pan.x + flat * Vector3.forward * pan.y)
                           * (metersPerSecond * dt);
            focusXZ = ClampXZ(focusXZ + new Vector2(step.x, step.z));
        }

        // --- zoom ---
        float scroll = ClientInput.PointerOverUi || ClientInput.KeyboardBlocked ? 0f : ClientInput.Scroll;
        if (Mathf.Abs(scroll) > 0.01f)
        {
            // At zoom speed 1 each wheel notch multiplies the distance by 0.88 (48 m becomes 42.24
            // m), and a negative scroll divides by it. Scaling by a factor makes a notch feel the
            // same near and far.
            float zoomFactor = Mathf.Pow(0.88f, scroll * Settings.CameraZoomSpeed.Value);
            float before = distance;
            distance = Mathf.Clamp(distance * zoomFactor,
                                   Settings.CameraMinDistance.Value, Settings.CameraMaxDistance.Value);
            ZoomTilt(before, distance);

            if (FreeCamera)
            {
                if (FollowTarget == null && ZoomPoint(mouse, out Vector3 anchor))
                {
                    Vector3 focusPoint = new Vector3(focusXZ.x, level + LookUp, focusXZ.y);
                    Vector3 offset = anchor - focusPoint;
                    // A pick more than twice the farthest distance away is ignored rather than
                    // dragging the focus across the map.
                    if (offset.magnitude < Settings.CameraMaxDistance.Value * 2f)
                    {
                        // Moving the focus by the same share of its offset as the distance shrank
                        // scales the view about the zoom point, so that point holds still on
                        // screen. With a factor of 0.88 the focus moves 12% of the way toward it.
                        Vector3 shift = offset * (1f - distance / before);
                        focusXZ = ClampXZ(focusXZ + new Vector2(shift.x, shift.z));
                        // The focus climbs or falls by how much it moved up, so the zoom point stands
                        // still on the screen.
                        SetLevel(level + shift.y);
                    }
                }
            }
            else if (Settings.ZoomToCursor.Value && FollowTarget == null && ClientInput.PointerInWindow
                     && WorldPicker.GroundPoint(mouse, out Vector3 point))
            {
                Vector2 toward = new Vector2(point.x, point.z) - focusXZ;
                if (toward.magnitude < Settings.CameraMaxDistance.Value * 2f)
                {
                    // Shift the focus by the same share of the horizontal offset as the camera moved,
                    // so zooming in approaches the point straight away.
                    focusXZ = ClampXZ(focusXZ + toward * (1f - distance / before));
                    // Zooming in over a walkable point above the ground anchors the view to it.
                    if (distance < before && Walkable(point)) SetAnchor(point);
                }
            }
        }

        // --- presets ---
        if (ClientInput.KeyDown(Settings.KeyResetCamera.Value))
        {
            yaw = StartYaw;
            pitch = chosenPitch = Settings.CameraPitch.Value;
            distance = Mathf.Clamp(StartDistance,
                Settings.CameraMinDistance.Value, Settings.CameraMaxDistance.Value);
            // Re-levels from just above the current look point.
            if (FreeCamera) LevelOnGround(focusXZ, level + LookUp + 0.5f);
        }

        // --- orbit: middle drag, tilt keys ---
        float rotate = Settings.CameraRotateSpeed.Value;
        float tiltSpeed = Settings.CameraTiltSpeed.Value;
        float beforeTilt = pitch;
        if (rotating)
        {
            yaw += mouseMotion.x * 0.22f * rotate;
            float tiltSign = Settings.InvertTilt.Value ? +1f : -1f;
            pitch += mouseMotion.y * 0.20f * tiltSpeed * tiltSign;
        }
        if (ClientInput.Key(Settings.KeyRotateLeft.Value)) yaw -= 90f * rotate * dt;
        if (ClientInput.Key(Settings.KeyRotateRight.Value)) yaw += 90f * rotate * dt;
        if (ClientInput.Key(Settings.KeyTiltUp.Value)) pitch -= 45f * tiltSpeed * dt;
        if (ClientInput.Key(Settings.KeyTiltDown.Value)) pitch += 45f * tiltSpeed * dt;
        pitch = Mathf.Clamp(pitch, MinPitch, MaxPitch);
        // beforeTilt was captured after the zoom tilt, so only the rotate drag and the tilt keys
        // count as a choice. A pitch moved by zooming is never remembered as chosen.
        if (pitch != beforeTilt) chosenPitch = pitch;

        float configured = Settings.CameraPitch.Value;
        // Runs on the first frame and whenever the settings value changes, and either case
        // overrides any chosen or tilted pitch. The smoothed pitch snaps only on the first frame,
        // so a later change eases over.
        if (!pitchReady || !Mathf.Approximately(configured, configPitch))
        {
            configPitch = configured;
            pitch = chosenPitch = configured;
            if (!pitchReady) smoothPitch = configured; // a new battle opens where the settings say
            pitchReady = true;
        }
        // The settings value is not range-checked, so the result is clamped again after the
        // takeover.
        pitch = Mathf.Clamp(pitch, MinPitch, MaxPitch);

        // --- render state eases toward the wanted state ---
        // One speed for every kind of movement, so panning, orbiting and zooming all settle in the
        // same time. At 0 the render state is the wanted state.
        float smoothing = Settings.CameraSmoothing.Value;
        if (smoothing <= 0.001f)
        {
            smoothXZ = focusXZ;
            smoothYaw = yaw;
            smoothDistance = distance;
            smoothPitch = pitch;
        }
        else
        {
            // Passing the unscaled dt keeps the easing at the same pace when the game's time scale
            // is slowed or stopped. SmoothDampAngle takes the short way round, so yaw may grow
            // past 360 without the view spinning.
            smoothXZ = Vector2.SmoothDamp(smoothXZ, focusXZ, ref xzVelocity, smoothing, float.PositiveInfinity, dt);
            smoothYaw = Mathf.SmoothDampAngle(smoothYaw, yaw, ref yawVelocity, smoothing, float.PositiveInfinity, dt);
            smoothDistance = Mathf.SmoothDamp(smoothDistance, distance, ref distanceVelocity, smoothing, float.PositiveInfinity, dt);
            smoothPitch = Mathf.SmoothDamp(smoothPitch, pitch, ref pitchVelocity, smoothing, float.PositiveInfinity, dt);
        }

        // --- the view's height ---
        // Free: it eases toward the level the rig is staring at, which stepping up and the wheel
        // decide, at the shared smoothing. Followed: it eases toward the ground under the smoothed xz,
        // taking twice the smoothing and at least a fifth of a second.
        float wanted;
        float seconds;
        if (FreeCamera)
        {
            StepUp(dt);
            wanted = level;
            seconds = smoothing;
        }
        else
        {
            // Leaving the area the anchor was set over dissolves it, so the bump is not dragged along
            // behind an army that has marched off.
            if (hasAnchor && FollowTarget == null
                && (smoothXZ - anchorXZ).sqrMagnitude > 72f * 72f)
                hasAnchor = false;
            wanted = HeightAt(smoothXZ, smoothDistance);
            // A smoothing of 0.05 gives 0.2 s, and 0.3 gives 0.6 s.
            seconds = Mathf.Max(0.2f, smoothing * 2f);
        }
        smoothHeight = smoothing <= 0.001f
            ? wanted
            : Mathf.SmoothDamp(smoothHeight, wanted, ref heightVelocity, seconds, float.PositiveInfinity, dt);

        smoothFocus = new Vector3(smoothXZ.x, smoothHeight, smoothXZ.y);
    }

    // --- mouse ---
    // The rotate drag reads raw mouse motion. At a screen edge the pointer position stops changing,
    // so the raw axis, scaled by a learned pixels-per-unit factor, substitutes for it.
    private Vector2 MouseMotion(Vector2 moved, Vector2 at)
    {
        // NaN marks the raw axis as unavailable for the rest of the session. Synthetic input keeps
        // the position difference.
        if (ClientInput.Synthetic || float.IsNaN(axisPixels)) return moved;
        float raw;
        float rawY;
        try
        {
            raw = Input.GetAxisRaw("Mouse X");
            rawY = Input.GetAxisRaw("Mouse Y");
        }
        catch (ArgumentException) // old input system: stop asking for the rest of
        {                         // the session (the error spam would be huge).
            axisPixels = float.NaN;
            return moved;
        }
        bool edgeX = at.x <= 0f || at.x >= Screen.width - 1;
        bool edgeY = at.y <= 0f || at.y >= Screen.height - 1;
        // Learn how many pixels one axis unit is, but only away from the screen edge, where the
        // pointer position still moves with the mouse.
        if (!edgeX && Mathf.Abs(raw) > 0.05f && Mathf.Abs(moved.x) > 1f && Mathf.Sign(raw) == Mathf.Sign(moved.x))
            axisPixels = Mathf.Clamp(Mathf.Lerp(axisPixels, moved.x / raw, 0.1f), 1f, 200f);
        // Substitutes only while the pointer is pinned at that edge and its position did not move.
        if (Mathf.Abs(moved.x) < 0.5f && Mathf.Abs(raw) > 0.001f && edgeX) moved.x = raw * axisPixels;
        if (Mathf.Abs(moved.y) < 0.5f && Mathf.Abs(rawY) > 0.001f && edgeY) moved.y = rawY * axisPixels;
        return moved;
    }

    // Where a mouse zoom should try to land: the ground under the cursor, or the middle of the screen
    // when zoom-to-cursor is off.
    private bool ZoomPoint(Vector2 mouse, out Vector3 point)
    {
        point = default;
        if (Settings.ZoomToCursor.Value)
            return ClientInput.PointerInWindow && WorldPicker.GroundPoint(mouse, out point);
        return WorldPicker.GroundPoint(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), out point);
    }

    // The level the view centres on when following the ground: the baked ground height, blurred wider
    // with distance, or a raycast when nothing is baked there, plus an anchor's bump weighted by how
    // near it is.
    private float HeightAt(Vector2 xz, float atDistance)
    {
        // The blur widens by 0.3 per metre of distance: 14.4 at 48 m, capped at 64 from about 213
        // m, and never finer than FineSigma.
        float baked = CameraGround.Height(xz, Mathf.Clamp(atDistance * HeightBlur, CameraGround.FineSigma, MaxHeightSigma));
        if (float.IsNaN(baked))
        {
            // Before the first snap there is no smoothed height, so the raycast starts at 0 and 0
            // is the fallback.
            float carried = initialised ? smoothHeight : 0f;
            baked = GroundHeight(new Vector3(xz.x, carried, xz.y), carried);
        }
        // The bump fades with distance: full at the anchor, about 61% at 24 m, and about 1% at 72
        // m, where Update dissolves it.
        if (hasAnchor) baked += anchorOffset * AnchorWeight(xz);
        return baked;
    }

    // How strongly what was picked up still counts here: full at the pick, falling off with distance.
    private float AnchorWeight(Vector2 xz)
        => Mathf.Exp(-(xz - anchorXZ).sqrMagnitude / (2f * AnchorReach * AnchorReach));

    private void SetAnchor(Vector3 point)
    {
        float baked = CameraGround.Height(new Vector2(point.x, point.z), CameraGround.FineSigma);
        // Without baked ground at the point nothing changes, and any earlier anchor stays as it
        // was.
        if (float.IsNaN(baked)) return;
        anchorXZ = new Vector2(point.x, point.z);
        // The bump is the point's height over the fine baked ground, limited to ±60 m.
        anchorOffset = Mathf.Clamp(point.y - baked, -MaxAnchorOffset, MaxAnchorOffset);
        hasAnchor = true;
    }

    private static readonly List<float> NearWalk = new List<float>(64);

    private static bool Walkable(Vector3 p)
    {
        NearWalk.Clear();
        MapInfo.WalkableHeightsNear(p, 8f, NearWalk);
        for (int i = 0; i < NearWalk.Count; i++)
            if (Mathf.Abs(NearWalk[i] - p.y) < 4f) return true;
        return false;
    }

    // --- render: state handed to the vanilla rig ---
    // The rig would reset it to the body every LateUpdate; installing as the override camera beats
    // that, and the spectate input is silenced so our keys can move the camera. The audio listener
    // belongs to the rig and would report the hero's position for sounds taken in this view, so a
    // proxy holds the listener while the rig owns the camera.
    private float smoothHeight;
    private void LateUpdate()
    {
        var rigs = CameraRigController.readOnlyInstancesList;
        for (int i = 0; i < rigs.Count; i++)
        {
            var rig = rigs[i];
            if (!rig || !rig.sceneCam || rig.localUserViewer == null) continue;
            // Stays installed and silenced on every local rig with a scene camera.
            if (!rig.IsOverrideCam(this)) rig.SetOverrideCam(this, 0f);
            if (rig != silencedRig) { SilenceSpectateControls(rig); silencedRig = rig; }
            if (Rig != rig) { Rig = rig; OnRigChanged(); }
        }
        // A disabled rig is dropped so that SceneCam no longer reads through it.
        if (Rig && !Rig.isActiveAndEnabled) Rig = null;
        UpdateListener();
    }

    // Turns off the rig's spectate input and removes any drone picker panels left on screen.
    private void SilenceSpectateControls(CameraRigController rig)
    {
        var controls = rig.GetComponent<CameraRigControllerSpectateControls>();
        // Returns once the controls are already off, so the panel search runs only on the frame
        // the input is turned off.
        if (!controls || !controls.enabled) return;
        controls.enabled = false;
        foreach (var panel in UnityEngine.Object.FindObjectsOfType<RoR2.UI.RemoteOperationDronePickerPanel>())
            if (panel) Destroy(panel.gameObject);
    }

    private void OnRigChanged()
    {
        Plugin.Log.LogInfo("RtsCamera: took over camera rig.");
        ShowAllHidden(); // what the rig that hid them owned is gone with it
        LevelPieces.Clear();
        hasAnchor = false;
        // Without the setting, the rig's own listener stays on and no proxy is made.
        if (!Settings.ListenerAtFocus.Value || !Rig || !Rig.sceneCam) return;
        try
        {
            var listener = Rig.sceneCam.GetComponent<AkAudioListener>();
            if (listener) listener.enabled = false;
            // The proxy survives scene loads and is reused by later rigs; OnDisable destroys it.
            if (!listenerProxy)
            {
                listenerProxy = new GameObject("TorvoNex.AudioListener");
                UnityEngine.Object.DontDestroyOnLoad(listenerProxy);
                listenerProxy.AddComponent<AkGameObj>();
                listenerProxy.AddComponent<AkAudioListener>();
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"RtsCamera: audio listener proxy not created: {e.Message}"); }
    }

    private void UpdateListener()
    {
        if (!listenerProxy) return;
        // Sounds are heard from 3 m above the rendered focus.
        listenerProxy.transform.position = smoothFocus + Vector3.up * 3f;
    }

    public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
    {
        if (!initialised) return;
        // Any further request in the same frame reuses the pose, so the lift easing, the sweep
        // measurement and the occluder hiding advance only once per frame. The dt floor keeps
        // MeasureSweep from dividing by zero.
        if (poseFrame != Time.frameCount)
        {
            poseFrame = Time.frameCount;
            PlaceCamera(Mathf.Max(0.0001f, Time.unscaledDeltaTime));
        }
        cameraState.position = posePosition;
        cameraState.rotation = poseRotation;
        cameraState.fov = Settings.CameraFov.Value;
    }

    public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;

    public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;

    public bool IsHudAllowed(CameraRigController cameraRigController) => false;

    // --- the pose the rig is handed and the listener is kept at ---
    private Vector3 posePosition;
    private Quaternion poseRotation;
    private void PlaceCamera(float dt)
    {
        Vector3 lookAt = smoothFocus + Vector3.up * LookUp;
        float basePitch = ViewPitch();
        float length = Mathf.Max(0.01f, smoothDistance);
        // What the level under the focus adds, computed once per frame so everything reading the
        // camera's position agrees on it.
        float wanted = FreeCamera ? 0f : GroundLift(lookAt, basePitch, smoothYaw, length);
        // Rising lift eases in quickly, falling lift more slowly.
        liftPitch = Mathf.SmoothDamp(liftPitch, wanted, ref liftVelocity,
                                     wanted > liftPitch ? LiftUpTime : LiftDownTime,
                                     float.PositiveInfinity, dt);
        // Lift is never negative and never more than straight down.
        liftPitch = Mathf.Clamp(liftPitch, 0f, MaxPitch);
        float shownPitch = Mathf.Min(MaxPitch, basePitch + liftPitch);
        poseRotation = Quaternion.Euler(shownPitch, smoothYaw, 0f);
        posePosition = lookAt - poseRotation * Vector3.forward * length;
        MeasureSweep(dt, shownPitch);
        // What sits between the heroes and the camera gets hidden; the ray stops short of each hero.
        Occluders.Clear();
        CollectHeroCovers(posePosition);
        HideOccluders();
    }

    private const float SteepestPitch = 90f, LiftUpTime = 0.25f, LiftDownTime = 0.6f, ProbeRadius = 0.6f;
    private float liftPitch, liftVelocity;

    private const float MostLiftLow = 36f, MostLiftHigh = 8f, LowViewPitch = 16f, HighViewPitch = 50f;

    // How much further toward the ground to tilt so that the camera and the ground a probe radius
    // around it stay clear. The pitch is raised step by step, at most six times; if the camera is
    // still buried then, no lift is given.
    private static float GroundLift(Vector3 lookAt, float basePitch, float yaw, float length)
    {
        if (!CameraGround.Valid || LiftMode == 0) return 0f;
        // How much lift the chosen pitch may take, widest at the low view.
        float most = Mathf.Lerp(MostLiftLow, MostLiftHigh,
            Mathf.InverseLerp(LowViewPitch, HighViewPitch, basePitch));
        float pitch = basePitch;
        for (int i = 0; i < 6; i++)
        {
            Quaternion rotation = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 position = lookAt - rotation * Vector3.forward * length;
            float needed = FreeHeightAround(position);
            // Clear at this pitch. The lift is capped at the allowance, so a large need may be met
            // only in part.
            if (needed <= position.y + 0.01f) return Mathf.Min(pitch - basePitch, most);
            if (pitch >= SteepestPitch) break;
            // Solves for the pitch that lifts the camera exactly to the needed height. The camera
            // sits length·sin(pitch) above the look-at point, so pitch = asin((needed − lookAt.y)
            // / length). For a length of 31 m and a need 15.5 m above the look-at point that is
            // asin(0.5) = 30°. A drop of 1 or more can only be met by looking straight down.
            float drop = (needed - lookAt.y) / length;
            float asked = drop >= 1f ? SteepestPitch : Mathf.Asin(Mathf.Max(-1f, drop)) * Mathf.Rad2Deg;
            // Each try raises the pitch by at least a quarter degree, so a need the asin would not
            // lift past the current pitch still moves forward.
            pitch = Mathf.Min(SteepestPitch, Mathf.Max(asked, pitch + 0.25f));
        }
        return 0f; // the raised ray still collided (two walls, a ceiling): the plain pitch stands
    }

    // The highest free height at a point and a probe radius around it along both axes.
    private static float FreeHeightAround(Vector3 p)
        => Mathf.Max(Mathf.Max(Mathf.Max(Mathf.Max(CameraGround.FreeHeight(p),
                CameraGround.FreeHeight(p + new Vector3(ProbeRadius, 0f, 0f))),
                CameraGround.FreeHeight(p - new Vector3(ProbeRadius, 0f, 0f))),
                CameraGround.FreeHeight(p + new Vector3(0f, 0f, ProbeRadius))),
                CameraGround.FreeHeight(p - new Vector3(0f, 0f, ProbeRadius)));

    // Which heroes sit behind undraped scenery between them and the camera, and which level pieces
    // cover heroes and should be hidden.
    private readonly HashSet<Hero> behindGround = new HashSet<Hero>();
    private void CollectHeroCovers(Vector3 cameraPosition)
    {
        behindGround.Clear();
        var state = HcState.Instance;
        if (state == null) return;
        var cam = SceneCam;
        var heroes = state.Heroes;
        for (int i = 0; i < heroes.Count; i++)
        {
            var hero = heroes[i];
            var body = hero?.Body;
            if (!body || !hero.IsAlive) continue;
            // Only a body the camera could actually be looking at gets one: behind or beside it the
            // whole line to it would read as a cover and every hero would get hidden at once.
            Vector3 point = body.corePosition;
            if (cam)
            {
                var onScreen = cam.WorldToViewportPoint(point);
                // Viewport coordinates with a 5% margin; a z at or below 0 is behind the camera.
                if (onScreen.z <= 0f || onScreen.x < -0.05f || onScreen.x > 1.05f || onScreen.y < -0.05f || onScreen.y > 1.05f)
                    continue;
            }
            Vector3 offset = point - cameraPosition;
            float toHero = offset.magnitude;
            if (toHero < 1.5f) continue;                 // the camera is already on the hero
            if (toHero > 160f) continue;
            Vector3 towardHero = offset / toHero;
            // A thick volume rather than a thin ray, stopping a metre short of the hero.
            int hits = Physics.SphereCastNonAlloc(cameraPosition, 0.25f, towardHero, CastBuffer,
                                                  toHero - 1f, RoR2.LayerIndex.world.mask,
                                                  QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits; k++)
            {
                Collider hit = CastBuffer[k].collider;
                // null means the collider is not a level piece and is ignored. An empty array
                // means scenery without pieces, which can only mark the hero as behind ground.
                var parts = LevelPieces.Of(hit);
                if (parts == null) continue;
                if (parts.Length == 0)
                {
                    // Undraped scenery between the hero and the camera.
                    if (CastBuffer[k].distance < toHero - 2.5f)
                        behindGround.Add(hero);
                    continue;
                }
                if (Underfoot(hit.bounds, body.footPosition)) continue; // a floor within reach of a foot is not a cover
                Occluders.AddRange(parts);
            }
        }
    }

    // Whether the part is the platform the hero stands on.
    private static bool Underfoot(Bounds box, Vector3 foot)
        => foot.x >= box.min.x && foot.x <= box.max.x
           && foot.z >= box.min.z && foot.z <= box.max.z && box.max.y < foot.y + 1f;

    // Whether undraped scenery stood between the camera and the hero on the last frame.
    internal bool IsBehindGround(Hero hero) => hero != null && behindGround.Contains(hero);

    private readonly Dictionary<Renderer, float> hidden = new Dictionary<Renderer, float>();
    private readonly List<Renderer> comeBack = new List<Renderer>(16);

    // Hides this frame's occluders and keeps them hidden a short while after they stop covering,
    // then shows them again.
    private void HideOccluders()
    {
        float now = Time.unscaledTime;
        for (int i = 0; i < Occluders.Count; i++)
        {
            Renderer renderer = Occluders[i];
            if (!renderer) continue;
            if (hidden.ContainsKey(renderer) || renderer.enabled)
            {
                // Only a renderer already hidden here, or one still enabled, is taken, so a
                // renderer something else disabled is left alone. forceRenderingOff leaves the
                // renderer's own enabled flag untouched. Each covering frame pushes its return 0.5
                // s further out.
                hidden[renderer] = now + HideHold;
                if (!renderer.forceRenderingOff) renderer.forceRenderingOff = true;
            }
        }
        // Collected first and removed afterwards, because the dictionary cannot change while it is
        // enumerated. Destroyed renderers are dropped here as well.
        comeBack.Clear();
        foreach (var entry in hidden)
            if (!entry.Key || entry.Value < now) comeBack.Add(entry.Key);
        for (int i = 0; i < comeBack.Count; i++)
        {
            if (comeBack[i]) comeBack[i].forceRenderingOff = false;
            hidden.Remove(comeBack[i]);
        }
    }

    private void ShowAllHidden()
    {
        foreach (var entry in hidden)
            if (entry.Key) entry.Key.forceRenderingOff = false;
        hidden.Clear();
    }

    private static Vector2 ClampXZ(Vector2 p)
    {
        // Without map data the point is left unclamped. The vector's y holds world z.
        if (!MapInfo.Valid) return p;
        Bounds bounds = MapInfo.Bounds;
        p.x = Mathf.Clamp(p.x, bounds.min.x, bounds.max.x);
        p.y = Mathf.Clamp(p.y, bounds.min.z, bounds.max.z);
        return p;
    }

    // Walks 32 lines across the map, checking how the followed height behaves where heroes walk and
    // whether the lowest and the usual view end up inside rock; remembers a few bad spots.
    internal string AuditHeights()
    {
        if (!MapInfo.Valid || !CameraGround.Valid) return "no map data";
        bool keptAnchor = hasAnchor;
        // The anchor is switched off so HeightAt measures the ground alone; it is restored at the
        // end.
        hasAnchor = false;
        var slopes = new List<float>(8192);
        var walkable = new List<float>(64);
        int walkPoints = 0, above = 0, below = 0;
        int lowViews = 0, lowTilted = 0, lowThrough = 0;
        int elsewhereViews = 0, elsewhereLowThrough = 0, elsewhereUsualThrough = 0;
        int usualViews = 0, usualTilted = 0, usualThrough = 0;
        int notes = 0, spotCounter = 0;
        float lowLiftSum = 0f, usualLiftSum = 0f, usualDepthSum = 0f, worstSlope = 0f;
        Spots.Clear();
        Vector3 worstAt = Vector3.zero;
        var details = new StringBuilder();
        Bounds bounds = MapInfo.Bounds;
        for (int line = 0; line < 32; line++)
        {
            float across = (line % 8 + 0.5f) / 8f;
            bool alongX = line < 16;
            bool reversed = line / 8 % 2 == 1;
            Vector2 start = alongX
                ? new Vector2(bounds.min.x, Mathf.Lerp(bounds.min.z, bounds.max.z, across))
                : new Vector2(Mathf.Lerp(bounds.min.x, bounds.max.x, across), bounds.min.z);
            Vector2 end = alongX ? new Vector2(bounds.max.x, start.y) : new Vector2(start.x, bounds.max.z);
            if (reversed)
            {
                Vector2 swap = start;
                start = end;
                end = swap;
            }
            // Samples roughly every 2 m along a line.
            int steps = Mathf.CeilToInt(Vector2.Distance(start, end) / 2f);
            float stepLength = Vector2.Distance(start, end) / steps;
            float previous = float.NaN;
            for (int step = 0; step <= steps; step++)
            {
                Vector2 xz = Vector2.Lerp(start, end, (float)step / steps);
                float height = HeightAt(xz, 31f);
                walkable.Clear();
                MapInfo.WalkableHeightsNear(new Vector3(xz.x, height, xz.y), 10f, walkable);
                bool nearWalk = walkable.Count > 0;
                if (!float.IsNaN(previous) && nearWalk)
                {
                    // A slope is counted only between consecutive samples where the current one is
                    // near walkable ground.
                    float slope = Mathf.Abs(height - previous) / stepLength;
                    slopes.Add(slope);
                    if (slope > worstSlope)
                    {
                        worstSlope = slope;
                        worstAt = new Vector3(xz.x, height, xz.y);
                    }
                }
                previous = height;
                if (nearWalk)
                {
                    walkPoints++;
                    float highest = float.MinValue, lowest = float.MaxValue;
                    for (int w = 0; w < walkable.Count; w++)
                    {
                        highest = Mathf.Max(highest, walkable[w]);
                        lowest = Mathf.Min(lowest, walkable[w]);
                    }
                    if (height > highest + 10f) above++;
                    if (height < lowest - 10f) below++;
                }
                // Views are checked at every fourth sample, about 8 m apart, at four yaws 90°
                // apart starting at 25°.
                if (step % 4 != 0) continue;

                for (int turn = 0; turn < 4; turn++)
                {
                    float viewYaw = turn * 90f + StartYaw;
                    float nearest = Settings.CameraMinDistance.Value;
                    Vector3 lowFocus = new Vector3(xz.x, HeightAt(xz, nearest) + LookUp, xz.y);
                    float lowLift = GroundLift(lowFocus, MinPitch, viewYaw, nearest);
                    Vector3 lowCamera = lowFocus
                        - Quaternion.Euler(Mathf.Min(MaxPitch, MinPitch + lowLift), viewYaw, 0f) * Vector3.forward * nearest;
                    bool lowBlocked = FreeHeightAround(lowCamera) > lowCamera.y + 0.05f;

                    Vector3 usualFocus = new Vector3(xz.x, height + LookUp, xz.y);
                    if (!nearWalk)
                    {
                        elsewhereViews++;
                        if (lowBlocked) elsewhereLowThrough++;
                        // The usual view uses the settings pitch at 31 m; the lowest view uses the
                        // minimum pitch at the nearest distance.
                        float lift = GroundLift(usualFocus, Settings.CameraPitch.Value, viewYaw, 31f);
                        Vector3 camera = usualFocus
                            - Quaternion.Euler(Mathf.Min(MaxPitch, Settings.CameraPitch.Value + lift), viewYaw, 0f) * Vector3.forward * 31f;
                        if (FreeHeightAround(camera) > camera.y + 0.05f) elsewhereUsualThrough++;
                        continue;
                    }

                    lowViews++;
                    if (lowLift > 0.01f)
                    {
                        lowTilted++;
                        lowLiftSum += lowLift;
                    }
                    if (lowBlocked)
                    {
                        lowThrough++;
                        // The notes share one counter: low views are noted only among the first
                        // four notes, usual views until eight.
                        if (notes++ < 4)
                            details.Append($" [low {lowCamera.x:0},{lowCamera.y:0.0},{lowCamera.z:0} focus {lowFocus.y - LookUp:0.0} {CameraGround.DescribeColumn(lowCamera)}]");
                    }
                    float usualLift = GroundLift(usualFocus, Settings.CameraPitch.Value, viewYaw, 31f);
                    Vector3 usualCamera = usualFocus
                        - Quaternion.Euler(Mathf.Min(MaxPitch, Settings.CameraPitch.Value + usualLift), viewYaw, 0f) * Vector3.forward * 31f;
                    usualViews++;
                    if (usualLift > 0.01f)
                    {
                        usualTilted++;
                        usualLiftSum += usualLift;
                    }
                    float depth = FreeHeightAround(usualCamera) - usualCamera.y;
                    if (depth > 0.05f)
                    {
                        usualThrough++;
                        usualDepthSum += depth;
                        // Remembers every seventh bad usual view, up to six. The y component holds
                        // the view's yaw, not a height.
                        if (Spots.Count < 6 && spotCounter++ % 7 == 0)
                            Spots.Add(new Vector3(xz.x, viewYaw, xz.y));
                        if (notes++ < 8)
                            details.Append($" [usual {usualCamera.x:0},{usualCamera.y:0.0},{usualCamera.z:0} focus {height:0.0} {CameraGround.DescribeColumn(usualCamera)}]");
                    }
                }
            }
        }
        hasAnchor = keptAnchor;
        slopes.Sort();
        // Percentile by index: with 101 slopes this takes the one at index 95.
        float p95 = slopes.Count > 0 ? slopes[(int)(0.95f * (slopes.Count - 1))] : 0f;
        return $"where heroes walk: {walkPoints} points, height slope p95 {p95:0.00} worst {worstSlope:0.00}"
            + $" (at {worstAt.x:0},{worstAt.y:0},{worstAt.z:0}), "
            + $"{above} more than 10 m above / {below} below all walkable ground near; "
            + $"usual view: {usualViews}, {usualTilted} tilted up (mean {(usualTilted > 0 ? usualLiftSum / usualTilted : 0f):0.0} deg), "
            + $"{usualThrough} look through rock (mean {(usualThrough > 0 ? usualDepthSum / usualThrough : 0f):0} m deep); "
            + $"lowest view: {lowViews}, {lowTilted} tilted up (mean {(lowTilted > 0 ? lowLiftSum / lowTilted : 0f):0} deg), {lowThrough} look through rock; "
            + $"elsewhere: usual view through rock {elsewhereUsualThrough}, lowest {elsewhereLowThrough} of {elsewhereViews}; lift mode {LiftMode}, "
            + $"field {CameraGround.Describe()}; spots {Spots.Count};{details} "
            + $"walkable heights {MapInfo.LowestWalkable:0}..{MapInfo.HighestWalkable:0}";
    }

    // Puts the camera at one of the spots the last audit remembered, at the usual view.
    internal string GoToSpot(int index)
    {
        if (index < 0 || index >= Spots.Count)
            return $"no spot {index} (the last audit found {Spots.Count})";
        Vector3 spot = Spots[index];
        FollowTarget = null;
        hasAnchor = false;
        // The spot's y holds the yaw. The smoothed values are set too, so the view jumps there
        // instead of easing.
        yaw = smoothYaw = spot.y;
        pitch = smoothPitch = chosenPitch = Settings.CameraPitch.Value;
        distance = smoothDistance = 31f;
        focusXZ = ClampXZ(new Vector2(spot.x, spot.z));
        LevelOnGround(focusXZ);
        Snap();
        return $"spot {index}: {spot.x:0},{spot.z:0} yaw {spot.y:0}, focus height {smoothFocus.y:0.0}";
    }

    // The world ground under a point: first a short cast from just above it, then one from above the
    // whole map; the fallback when neither hits.
    internal static float GroundHeight(Vector3 p, float fallback)
    {
        int mask = LayerIndex.world.mask;
        // The first cast starts 14 m above the point and reaches 200 m down.
        if (Physics.Raycast(new Vector3(p.x, p.y + 14f, p.z), Vector3.down, out RaycastHit hit, 200f, mask,
                            QueryTriggerInteraction.Ignore))
            return hit.point.y;
        // Without map data, the second cast starts 60 m above the point and reaches 660 m down.
        // With map data, it runs from 60 m above the map's top to 200 m below its bottom.
        float top = (MapInfo.Valid ? MapInfo.Bounds.max.y : p.y) + 60f;
        float bottom = MapInfo.Valid ? MapInfo.Bounds.min.y : p.y - 400f;
        if (Physics.Raycast(new Vector3(p.x, top, p.z), Vector3.down, out hit, top - bottom + 200f, mask,
                            QueryTriggerInteraction.Ignore))
            return hit.point.y;
        return fallback;
    }
}
