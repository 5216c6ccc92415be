/*
 * Shows the game's own run UI, objective panel included, inside a fixed top-right anchor on this
 * HUD's canvas. `Tick` compares `Run.instance` with the run the UI was last built for and calls
 * `Rebuild` on any change, including a change to or from no run. `Rebuild` first calls `Release`,
 * which unregisters the old UI from its run and destroys it, then instantiates the new run's UI
 * and finds its `ObjectivePanelController`. While a panel exists, each tick points it at the loot
 * pool master. `Bottom` lets other panels lay themselves out below it. The constructor hooks
 * `ArmyObjectives` and `Destroy` unhooks it, so the two calls stay paired.
 */
using System;
using BepInEx.Logging;
using TorvoNex.Army;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace TorvoNex.UI;

// The run's own objective panel, built the way the game builds it for `Run.InstantiateUi`,
// anchored in the top-right corner.
internal sealed class RunPanel
{
    private static readonly Vector2 ClusterSize = new(128f, 51f);
    /// <summary>
    /// One four-slot buffer shared by every instance, so `Bottom` can call `GetWorldCorners`
    /// without allocating an array on each read.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private readonly RectTransform anchor;
    private readonly RectTransform canvasRect;
    private GameObject instance;
    private Run hostRun;
    private ObjectivePanelController objectives;
    private RectTransform objectiveRect;

    internal RunPanel(Transform parent)
    {
        // If the parent is not a `RectTransform`, this is null and `Bottom` always returns its
        // fallback.
        canvasRect = parent as RectTransform;
        anchor = UiKit.NewRect("RunPanel", parent);
        UiKit.Place(anchor, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-8, -8), ClusterSize);
        ArmyObjectives.Hook();
    }

    internal void SetVisible(bool visible)
    {
        if (anchor.gameObject.activeSelf != visible)
        {
            anchor.gameObject.SetActive(visible);
        }
    }

    internal bool ObjectivesContain(Vector2 screenPoint) =>
        objectiveRect && objectiveRect.gameObject.activeInHierarchy && UiKit.Contains(objectiveRect, screenPoint);

    // How far the objective panel's lowest edge sits below the top of the canvas, so the panels
    // below never collide with it.
    internal float Bottom
    {
        get
        {
            if (!objectiveRect || !objectiveRect.gameObject.activeInHierarchy || !canvasRect)
            {
                // Fallback distance used while there is no objective panel, while it is hidden, or
                // when there is no canvas.
                return 140f;
            }
            Vector3[] corners = Corners;
            objectiveRect.GetWorldCorners(corners);
            // `GetWorldCorners` puts the bottom-left corner first. Mapped into canvas space and
            // subtracted from the canvas top, it gives the depth: with `yMax` 540 and a low point
            // at 400, the result is 140.
            Vector3 low = canvasRect.InverseTransformPoint(corners[0]);
            return canvasRect.rect.yMax - low.y;
        }
    }

    internal void Tick()
    {
        if (!anchor.gameObject.activeInHierarchy)
        {
            return;
        }
        Run run = Run.instance;
        if (run != hostRun)
        {
            Rebuild(run);
        }
        if (objectives)
        {
            CharacterMaster pool = LootService.PoolMaster;
            if (pool)
            {
                // This is set again on every tick, not only once after a rebuild.
                objectives.SetCurrentMaster(pool);
            }
        }
    }

    private void Rebuild(Run run)
    {
        // `Release` clears `hostRun`, so the new run must be stored after it.
        Release();
        hostRun = run;
        if (!run)
        {
            return;
        }
        try
        {
            instance = run.InstantiateUi(anchor);
            if (!instance)
            {
                // `hostRun` stays set here, so a run whose UI comes back empty is not tried again.
                return;
            }
            objectives = instance.GetComponentInChildren<ObjectivePanelController>(true);
            objectiveRect = objectives ? (RectTransform)objectives.transform : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("RunPanel: the run's own panel could not be shown: " + ex);
            // `Release` also clears `hostRun`, so while a run is active the next `Tick` sees a
            // mismatch and tries `Rebuild` again.
            Release();
        }
    }

    private void Release()
    {
        // `UnregisterUi` is only called when both the run and the UI instance still exist.
        if (hostRun && instance)
        {
            hostRun.UnregisterUi(instance);
        }
        if (instance)
        {
            UnityEngine.Object.Destroy(instance);
        }
        instance = null;
        objectives = null;
        objectiveRect = null;
        hostRun = null;
    }

    internal void Destroy()
    {
        ArmyObjectives.Unhook();
        Release();
        if (anchor)
        {
            UnityEngine.Object.Destroy(anchor.gameObject);
        }
    }
}
