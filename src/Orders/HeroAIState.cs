/*
 * Runs a hero's character AI while it follows orders from a HeroBrain, switching between
 * travelling to a goal, fighting the brain's enemy, and aiming and pressing a single cast.
 * FixedUpdate keeps the navigation agent's position current and, every UpdateInterval seconds or
 * as soon as the brain's intent version changes, calls UpdateAI. UpdateAI rebuilds the per-update
 * fields: move vector, dominant driver, whether that driver will fire, sprint and path-jump flags.
 * GenerateBodyInputs then turns those fields, plus cast and escape counters that last across
 * calls, into button presses and an aim direction. A handler on the AI's onBeginSkillDriver event,
 * subscribed in OnEnter and removed in OnExit, replaces any driver the SkillGate forbids.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using EntityStates;
using EntityStates.AI;
using BaseAI = RoR2.CharacterAI.BaseAI;

namespace TorvoNex.Orders
{
    /// <summary>
    /// The AI state a hero runs while under orders, driven by its HeroBrain.
    ///
    /// Division of labor:
    ///   Targeting      — brain.Enemy.
    ///   Driver pick    — the AI's own skill driver evaluation, but
    ///                    onBeginSkillDriver is intercepted: if the driver it
    ///                    picked is not allowed we pick again with that driver
    ///                    excluded.
    ///   Move intent    — the driver's aim + (in fight) the CombatMover's plan.
    ///   Sprint/jump    — the driver's shouldSprint / shouldJump, else our own
    ///                    distance rule.
    ///   Equipment      — EquipmentUser.
    ///   Putting it in  — BaseAIState.AimInDirection/AimAt.
    ///
    /// The AI is updated every UpdateInterval seconds, or at once when the
    /// brain's intent changes.
    /// </summary>
    public class HeroAIState : BaseAIState
    {
        /// <summary>
        /// Besides spacing updates, this is also the dt handed to the local navigator, since it
        /// only steps on update ticks.
        /// </summary>
        private const float UpdateInterval = 0.1f;
        private const float GoalMovedReplan = 2f;     // metres the intent may drift before we re-path
        /// <summary>
        /// Stuck recovery is told there is still ground to cover only while the horizontal distance
        /// to the goal exceeds this.
        /// </summary>
        private const float ArrivedSlack = 1.5f;
        /// <summary>
        /// A stuck recovery direction becomes a steer point this many metres from the feet.
        /// </summary>
        private const float SidestepLength = 4f;
        /// <summary>
        /// In a fight, a chosen point closer than this horizontally leaves the move vector at zero.
        /// </summary>
        private const float StopDistance = 0.75f;
        private const float MeleeFallbackReach = 5f;
        private const int FallbackPulseFrames = 8;     // 6 on / 2 off
        /// <summary>
        /// With frameCount % 8 &lt; 6, frames 0 to 5 of each group of eight press primary and
        /// frames 6 and 7 release it.
        /// </summary>
        private const int FallbackHeldFrames = 6;
        private const float DirectGoal = 12f;          // within this (and see-to it) -> steer straight at it
        private const float DirectGoalClimb = 2.5f;    // ...only when it is about level with us; genuine height changes go by the mesh
        private const float SprintToFarTarget = 10f;   // sprint only to targets we are well clear of
        /// <summary>
        /// The first escape press sets this counter to 3 and the next three calls keep pressing, so
        /// the key is held for four input calls in a row.
        /// </summary>
        private const int EscapeFrames = 3;
        private const float CastAimSeconds = 0.2f;     // seconds of aiming before firing
        /// <summary>
        /// Number of consecutive input calls a skill button is held in a cast before the brain is
        /// told the cast went out.
        /// </summary>
        private const int CastFrames = 4;
        private const int StubGraphNodes = 20;

        private HeroBrain brain;
        /// <summary>
        /// Created on first use and cleared after every re-pick, so it never carries data from one
        /// re-pick into the next.
        /// </summary>
        private BaseAI.SkillDriverEvaluationContext evalContext;
        /// <summary>
        /// Kept so that OnExit removes the same delegate instance that OnEnter added.
        /// </summary>
        private BaseAI.OnBeginSkillDriverDelegate onBeginDriver;
        private readonly CombatMover mover = new CombatMover();
        private readonly SkillGate gate = new SkillGate();
        private readonly StuckRecovery stuck = new StuckRecovery();
        private readonly EquipmentUser equipment = new EquipmentUser();

        /// <summary>
        /// Starts at -1, so unless the brain reports version -1, the first update sees its intent
        /// as new.
        /// </summary>
        private int seenIntent = -1;
        /// <summary>
        /// Starts at zero, so the first FixedUpdate runs a full update.
        /// </summary>
        private float updateTimer;
        private Vector3 footPosition;
        /// <summary>
        /// lastGoal, lastEnemy and lastMode are the values OnNewIntent compares against to decide
        /// whether the path must be rebuilt.
        /// </summary>
        private Vector3 lastGoal;
        private CharacterBody lastEnemy;
        private BrainMode lastMode;

        /// <summary>
        /// Per-update fight and travel results: UpdateAI resets these, UpdateFight or UpdateGo fill
        /// them, and GenerateBodyInputs reads them.
        /// </summary>
        private AISkillDriver dominantDriver;
        private SkillSlot driverSlot = SkillSlot.None;
        private bool driverMeetsConditions;
        private bool aimConfirmationNeeded;
        /// <summary>
        /// These two flags describe the current driver only; UpdateFight clears both when
        /// freshDriver is set.
        /// </summary>
        private bool hasSkillButtonBeenUnheld;
        private bool hasSkillButtonBeenHeld;
        private bool freshDriver;
        private bool sprintInFight;
        private bool pathJumps;
        private bool fallbackFire;
        private float castPressTime = -1f;   // when the press may begin (Time.time); -1 = not aiming
        private int castFrames;
        private int escapeFrames;            // held frames left on the escape key

        public override void OnEnter()
        {
            base.OnEnter();
            // brain can stay null; every mode-dependent path either checks it or reaches it only
            // through CurrentMode, which reports Idle without a brain.
            brain = characterMaster ? characterMaster.GetComponent<HeroBrain>() : null;
            if (ai)
            {
                // Drops any path the AI held before this state began, so the first update plans
                // from scratch.
                ai.broadNavigationAgent.InvalidatePath();
                onBeginDriver = OnAiBeginSkillDriver;
                ai.onBeginSkillDriver += onBeginDriver;
            }
            if (body)
            {
                // Starts stuck tracking from where the body stands now.
                stuck.Reset(body.footPosition);
            }
        }

        public override void OnExit()
        {
            // Unsubscribes only when OnEnter actually subscribed.
            if (ai != null && onBeginDriver != null)
            {
                ai.onBeginSkillDriver -= onBeginDriver;
            }
            if (brain)
            {
                // Keeps the stuck flag from outliving this state.
                brain.Stuck = false;
            }
            base.OnExit();
        }

        private void OnAiBeginSkillDriver(in BaseAI.SkillDriverEvaluation evaluation)
        {
            // Set for every driver the AI begins, allowed or not, so the next fight update
            // restarts its press tracking.
            freshDriver = true;
            AISkillDriver dominant = evaluation.dominantSkillDriver;
            // With no driver, no brain, or an allowed driver, the AI's own choice stands.
            if (!dominant || !brain || DriverAllowed(dominant))
            {
                return;
            }
            try
            {
                // A failure here is logged and the AI keeps whatever evaluation it already had.
                ChooseAllowedDriver(dominant);   // pick again, with the forbidden driver excluded
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"{characterMaster.name}: driver re-selection failed: {e}");
            }
        }

        /// <summary>
        /// Walks ai.skillDrivers in list order. The first enabled, allowed driver other than the
        /// forbidden one whose single evaluation returns a value replaces the AI's evaluation and
        /// selected name. If none qualifies, the AI gets an empty evaluation.
        /// </summary>
        private void ChooseAllowedDriver(AISkillDriver forbidden)
        {
            if (evalContext == null)
            {
                evalContext = new BaseAI.SkillDriverEvaluationContext();
            }
            // Re-read from the AI on every call, so the context reflects its current state.
            evalContext.InitializeFromBaseAI(ai);
            try
            {
                foreach (AISkillDriver driver in ai.skillDrivers)
                {
                    if (!driver || !driver.enabled || driver == forbidden || !DriverAllowed(driver))
                    {
                        continue;
                    }
                    BaseAI.SkillDriverEvaluation? eval = ai.EvaluateSingleSkillDriver(driver, evalContext);
                    if (eval.HasValue)
                    {
                        ai.skillDriverEvaluation = eval.Value;
                        ai.selectedSkilldriverName = driver.customName;
                        // Lets the chosen driver run its own selection hook, as though the AI had
                        // picked it.
                        driver.OnSelected();
                        return;
                    }
                }
                // Nothing usable: hand out a null evaluation.
                ai.skillDriverEvaluation = default(BaseAI.SkillDriverEvaluation);
                // An empty name goes with the empty evaluation written just above.
                ai.selectedSkilldriverName = "";
            }
            finally
            {
                // Runs on a normal return, on the fall-through and on an exception alike.
                evalContext.Clear();
            }
        }

        /// <summary>
        /// The controller is the single gate on every skill this body might
        /// spend through a driver.
        /// </summary>
        private bool DriverAllowed(AISkillDriver d)
        {
            if (d.skillSlot != SkillSlot.None)
            {
                // The slot is passed as its integer, the same numbering that SetPress and GetSkill
                // use.
                return gate.Allows(brain, (int)d.skillSlot, d, body);
            }
            // A driver touching no skill at all is allowed only if it stands still.
            return d.movementType == AISkillDriver.MovementType.Stop;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!ai || !body)
            {
                return;
            }

            // The countdown advances on every physics step, even on steps that skip the update.
            float dt = GetDeltaTime();
            updateTimer -= dt;
            footPosition = body.temporaryPathfindingFootpositionDoNotUseWillBePatchedOut;
            BroadNavigationSystem.Agent agent = ai.broadNavigationAgent;
            // The agent's position is refreshed on every step, not only on update ticks.
            agent.currentPosition = footPosition;

            bool newIntent = brain && brain.IntentVersion != seenIntent;
            // With 0.02 s steps, for example, five steps pass between updates unless a new intent
            // arrives sooner.
            if (updateTimer > 0f && !newIntent)
            {
                return;
            }
            updateTimer = UpdateInterval;
            if (newIntent)
            {
                OnNewIntent(agent);
            }

            // Repeated on every update, so a stub graph assigned to the agent later is also
            // removed.
            DropStubNodeGraph(agent);

            long perfStart = TorvoNex.Dev.Perf.Begin();
            // The fixed interval is passed even when a new intent cuts the wait short.
            UpdateAI(UpdateInterval);
            TorvoNex.Dev.Perf.End(ref TorvoNex.Dev.Perf.Executor, perfStart);
        }

        private void OnNewIntent(BroadNavigationSystem.Agent agent)
        {
            seenIntent = brain.IntentVersion;
            // A mode change alone is enough to rebuild the path.
            bool modeChanged = brain.Mode != lastMode;
            lastMode = brain.Mode;
            if (brain.Mode == BrainMode.Go)
            {
                // The comparison is against the goal from the last replan, not the last intent, so
                // small moves add up. Two 1.5 m moves in the same direction leave the goal 3 m
                // from lastGoal, and 9 > 4 triggers a replan.
                if ((brain.Goal - lastGoal).sqrMagnitude > GoalMovedReplan * GoalMovedReplan)
                {
                    lastGoal = brain.Goal;
                    modeChanged = true;
                }
            }
            // A different enemy forces a new path only in Fight mode.
            if (brain.Mode == BrainMode.Fight && brain.Enemy != lastEnemy)
            {
                modeChanged = true;
            }
            // Recorded in every mode, so an enemy picked up while travelling is not treated as new
            // when Fight begins.
            lastEnemy = brain.Enemy;
            if (modeChanged)
            {
                agent.InvalidatePath();
            }
        }

        /// <summary>
        /// Drops a node graph with fewer than StubGraphNodes nodes (a stub)
        /// from the agent.
        /// </summary>
        private static void DropStubNodeGraph(BroadNavigationSystem.Agent agent)
        {
            if (!(agent.system is NodeGraphNavigationSystem))
            {
                return;
            }
            // Wraps the same agent to reach its node-graph field.
            NodeGraphNavigationSystem.Agent nodeAgent = new NodeGraphNavigationSystem.Agent(agent);
            NodeGraph nodeGraph = nodeAgent.nodeGraph;
            if (nodeGraph && nodeGraph.GetNodeCount() < StubGraphNodes)
            {
                nodeAgent.nodeGraph = null;
            }
        }

        // ---- AI update ----

        private BrainMode CurrentMode => brain ? brain.Mode : BrainMode.Idle;

        /// <summary>
        /// Clearing every field first keeps values from an earlier mode out of GenerateBodyInputs.
        /// Cast and Idle fall through the switch, so they leave the move vector at zero.
        /// </summary>
        private void UpdateAI(float dt)
        {
            bodyInputs.moveVector = Vector3.zero;
            dominantDriver = null;
            driverMeetsConditions = false;
            driverSlot = SkillSlot.None;
            aimConfirmationNeeded = false;
            sprintInFight = false;
            pathJumps = false;
            fallbackFire = false;

            if (!body || !bodyInputBank)
            {
                return;
            }
            // The gate is updated before any mode logic asks it whether a skill is allowed.
            gate.Track(bodySkillLocator);

            switch (CurrentMode)
            {
                case BrainMode.Fight:
                    UpdateFight(dt);
                    break;
                case BrainMode.Go:
                    UpdateGo(dt);
                    break;
            }
            // Outside Go, stuck tracking restarts from the current position and the brain's stuck
            // flag is cleared.
            if (CurrentMode != BrainMode.Go)
            {
                stuck.Reset(footPosition);
                if (brain)
                {
                    brain.Stuck = false;
                }
            }
            // Cast/Idle: no movement at all.
        }

        private void UpdateGo(float dt)
        {
            // brain is not null here, because CurrentMode only returns Go when a brain exists.
            Vector3 goal = brain.Goal;
            ai.SetGoalPosition(goal);
            bool fleeing = brain.Fleeing;

            // This is the agent's output from its latest path step.
            BroadNavigationSystem.AgentOutput output = ai.broadNavigationAgent.output;
            Vector3 steerPoint = footPosition;
            // When not fleeing and the agent has neither a next point nor a reachable target, we
            // head straight for the goal.
            bool noPath = !fleeing && !output.nextPosition.HasValue && !output.targetReachable;
            if (output.nextPosition is Vector3 next)
            {
                steerPoint = next;
            }
            else if (noPath)
            {
                steerPoint = goal;
            }

            Vector3 toGoal = goal - footPosition;
            toGoal.y = 0f;
            // For example, a goal 10 m away, 1 m higher and visible is steered at directly, while
            // one 3 m higher goes by the mesh. Sight is tested from 1 m above the feet to 1 m
            // above the goal.
            bool directGoal = toGoal.sqrMagnitude < DirectGoal * DirectGoal && Mathf.Abs(goal.y - footPosition.y) < DirectGoalClimb
                && Perception.HasLineOfSight(footPosition + Vector3.up, goal + Vector3.up);
            if (directGoal)
            {
                steerPoint = goal;   // clear line: steer straight at it
            }

            // A recovery direction, when returned, overrides every other steer point.
            Vector3? recoveryDir = stuck.Update(footPosition, goal, toGoal.sqrMagnitude > ArrivedSlack * ArrivedSlack,
                ai, body, characterMaster.name);
            brain.Stuck = stuck.Stuck;
            if (recoveryDir != null)
            {
                steerPoint = footPosition + recoveryDir.Value * SidestepLength;
            }

            // Path points are at the feet; the navigator works from the body's position.
            ai.localNavigator.targetPosition = steerPoint + (bodyTransform.position - footPosition);
            // Walking off a ledge only while following the mesh path.
            ai.localNavigator.allowWalkOffCliff = !fleeing && !noPath && !directGoal && recoveryDir == null;
            // The navigator is stepped with UpdateInterval, matching how often this runs.
            ai.localNavigator.Update(dt);
            bodyInputs.moveVector = ai.localNavigator.moveVector;
            // Jump help is used only while following a mesh path, not for straight-line steering,
            // no-path steering or sidesteps.
            pathJumps = recoveryDir == null && !directGoal && !noPath;
        }

        private void UpdateFight(float dt)
        {
            // Driver state is read before the enemy check, so GenerateFightInputs still has the
            // driver's aim and press settings when the brain has no enemy.
            CharacterBody enemy = brain.Enemy;

            BaseAI.SkillDriverEvaluation eval = ai.skillDriverEvaluation;
            dominantDriver = eval.dominantSkillDriver;
            BaseAI.Target aimTarget = eval.target;
            if (freshDriver)
            {
                freshDriver = false;
                hasSkillButtonBeenUnheld = false;
                hasSkillButtonBeenHeld = false;
            }

            if (dominantDriver)
            {
                driverSlot = dominantDriver.skillSlot;
                // The driver's aim damping and speed overrides are copied onto the AI for as long
                // as it stays dominant.
                ai.aimVectorDampTimeOverride = dominantDriver.aimVectorDampTimeOverride;
                ai.aimVectorMaxSpeedOverride = dominantDriver.aimVectorMaxSpeedOverride;
                // Also sets aimConfirmationNeeded as a side effect of ActivationConditionsMet.
                driverMeetsConditions = aimTarget != null && aimTarget.gameObject && ActivationConditionsMet(eval);
            }
            else
            {
                // Without a driver, -1 is written so that an earlier driver's overrides do not
                // linger.
                ai.aimVectorDampTimeOverride = -1f;
                ai.aimVectorMaxSpeedOverride = -1f;
            }

            if (!enemy)
            {
                return;
            }

            BaseAI.Target engineTarget = ai.currentEnemy;
            // When the brain's enemy is also the engine's current target, the engine's Target
            // object is used for the goal and its cached line of sight.
            bool isEngineEnemy = engineTarget.gameObject == enemy.gameObject;
            if (isEngineEnemy)
            {
                ai.SetGoalPosition(engineTarget);
            }
            else
            {
                ai.SetGoalPosition(enemy.footPosition);
            }

            // Otherwise, sight is tested freshly from the aim origin to the enemy's core.
            bool aimLoS = isEngineEnemy ? engineTarget.hasLoS : Perception.HasLineOfSight(bodyInputBank.aimOrigin, enemy.corePosition);

            bool driverWillFire = dominantDriver && driverMeetsConditions && DriverAllowed(dominantDriver);
            // The primary pulse is considered only when the dominant driver will not fire.
            fallbackFire = !driverWillFire && WantsFallbackFire(enemy);

            BroadNavigationSystem.AgentOutput output = ai.broadNavigationAgent.output;

            CombatMover.Plan plan = mover.Decide(brain, body, footPosition, enemy, aimLoS, output, dominantDriver, driverWillFire);
            if (plan.Stand)
            {
                // Returning here leaves the move vector at zero and sprintInFight false.
                return;   // the mover says stand
            }

            // Steer at the chosen fight point, offset from the feet to the body's position as in travel.
            Vector3 steerDelta = plan.Point - footPosition;
            steerDelta.y = 0f;
            if (steerDelta.sqrMagnitude < StopDistance * StopDistance)
            {
                return;
            }
            pathJumps = plan.FollowsPath;
            ai.localNavigator.targetPosition = plan.Point + (bodyTransform.position - footPosition);
            ai.localNavigator.allowWalkOffCliff = plan.AllowWalkOffCliff;
            ai.localNavigator.Update(dt);
            // The mover is told about obstruction so it can change its plan.
            if (ai.localNavigator.wasObstructedLastUpdate)
            {
                mover.ObstacleHit();
            }
            bodyInputs.moveVector = ai.localNavigator.moveVector;
            // Without a driver, sprinting needs more than 10 m: an enemy 12 m away gives 144 > 100
            // and sprints, while one 8 m away does not.
            sprintInFight = plan.Approaching && (dominantDriver ? dominantDriver.shouldSprint : (enemy.footPosition - footPosition).sqrMagnitude > SprintToFarTarget * SprintToFarTarget);
        }

        /// <summary>
        /// The pulsed left click when no driver will fire: only with the
        /// primary on auto and allowed, not while a standing driver meets its
        /// conditions, and only with the enemy in reach and in sight.
        /// </summary>
        private bool WantsFallbackFire(CharacterBody enemy)
        {
            // Slot 0 is the primary, and it must be both on auto and allowed by the gate.
            if (!brain.AutoSlot[0] || !gate.Allows(brain, 0, null, body))
            {
                return false;
            }
            if (dominantDriver && dominantDriver.movementType == AISkillDriver.MovementType.Stop && driverMeetsConditions)
            {
                return false;
            }
            // Melee heroes use the fixed 5 m reach, and others use the brain's attack range.
            float reach = brain.Melee ? MeleeFallbackReach : brain.AttackRange;
            return Perception.DriverDistance(body, enemy) <= reach
                && Perception.HasLineOfSight(bodyInputBank.aimOrigin, enemy.corePosition);
        }

        /// <summary>
        /// Mirror of the condition block inside
        /// BaseAI.ApplyDriverInputsAndCheckForFiring.
        /// </summary>
        private bool ActivationConditionsMet(BaseAI.SkillDriverEvaluation eval)
        {
            bool requireTargetLoS = dominantDriver.activationRequiresTargetLoS;
            bool requireAimLoS = dominantDriver.activationRequiresAimTargetLoS;
            // Recorded for GenerateFightInputs, which withholds the press until the AI reports aim
            // confirmation.
            aimConfirmationNeeded = dominantDriver.activationRequiresAimConfirmation;
            // When the target and aim target are the same and both checks are required, one sight
            // test covers both.
            if (eval.target == eval.aimTarget && requireTargetLoS && requireAimLoS)
            {
                requireAimLoS = false;
            }
            if (requireTargetLoS && !eval.target.TestLOSNow())
            {
                return false;
            }
            if (requireAimLoS && eval.aimTarget != null && !eval.aimTarget.TestLOSNow())
            {
                return false;
            }
            return true;
        }

        // ---- Body inputs ----

        public override BaseAI.BodyInputs GenerateBodyInputs(in BaseAI.BodyInputs previous)
        {
            BrainMode mode = CurrentMode;

            // Leaving Cast mode partway through drops the aim timer and the press count.
            if (mode != BrainMode.Cast && (castPressTime >= 0f || castFrames != 0))
            {
                castPressTime = -1f;   // a broken cast does not resume
                castFrames = 0;
            }
            if (mode != BrainMode.Go)
            {
                escapeFrames = 0;
            }
            // Presses and aim are rebuilt on every call, but the move vector set by UpdateAI is
            // kept.
            bodyInputs.pressSkill1 = false;
            bodyInputs.pressSkill2 = false;
            bodyInputs.pressSkill3 = false;
            bodyInputs.pressSkill4 = false;
            bodyInputs.pressSprint = false;
            bodyInputs.pressJump = false;
            bodyInputs.pressActivateEquipment = false;
            bodyInputs.desiredAimDirection = Vector3.zero;

            switch (mode)
            {
                case BrainMode.Fight:
                    GenerateFightInputs(previous);
                    break;
                case BrainMode.Go:
                    GenerateTravelInputs();
                    break;
                case BrainMode.Cast:
                    GenerateCastInputs(previous);
                    break;
            }

            // Equipment may add its own press on top of the fight or travel inputs, but never
            // during Cast or Idle.
            if (mode == BrainMode.Fight || mode == BrainMode.Go)
            {
                if (body && bodyInputBank)
                {
                    equipment.Apply(brain, body, bodyInputBank.aimOrigin, bodyInputBank.aimDirection, previous, ref bodyInputs);
                }
            }
            if (pathJumps)
            {
                ModifyInputsForJumpIfNeccessary(ref bodyInputs);
            }
            else
            {
                // Leaving path following clears any jump the base helper had started.
                isInJump = false;
            }
            if (stuck.WantsJump)
            {
                // This is applied last, so it holds even when no path jump was wanted.
                bodyInputs.pressJump = true;   // stuck recovery asks for a hop
            }
            return bodyInputs;
        }

        /// <summary>
        /// Travel sprints while the brain says to and aims along the move.
        /// Also where an escape skill comes out when enemies are near while
        /// escaping.
        /// </summary>
        private void GenerateTravelInputs()
        {
            bodyInputs.pressSprint = brain && brain.Sprint;
            // Aim follows movement only while the hero is actually moving.
            if (bodyInputs.moveVector != Vector3.zero)
            {
                AimInDirection(ref bodyInputs, bodyInputs.moveVector);
            }
            TryEscapeSkill();
        }

        private void TryEscapeSkill()
        {
            if (!brain)
            {
                escapeFrames = 0;
                return;
            }
            // Only slots 0 to 3 that the brain has on auto can serve as an escape.
            int slot = brain.Profile.fleeSlot;
            if (slot < 0 || slot > 3 || !brain.AutoSlot[slot])
            {
                escapeFrames = 0;
                return;
            }
            // Once started, the press is held for the remaining frames without checking readiness
            // again.
            if (escapeFrames > 0)
            {
                escapeFrames--;
                SetPress(slot, true);
                return;
            }
            // A new escape starts only while escaping, with enemies near and the hero moving.
            if (!brain.Escaping || brain.EnemiesNear == 0 || bodyInputs.moveVector == Vector3.zero)
            {
                return;
            }
            GenericSkill skill = GetSkill(slot);
            if (!skill || !skill.IsReady())
            {
                return;
            }
            escapeFrames = EscapeFrames;
            SetPress(slot, true);
            if (Settings.VerboseLog.Value)
            {
                Plugin.Log.LogInfo($"{characterMaster.name}: escape skill {skill.skillDef.skillName} ({brain.EnemiesNear} enemies near)");
            }
        }

        private void GenerateFightInputs(BaseAI.BodyInputs previous)
        {
            // Reads whether the driver's slot was pressed on the previous input call, to detect
            // press edges.
            bool driverSlotWasDown = false;
            switch (driverSlot)
            {
                case SkillSlot.Primary:   driverSlotWasDown = previous.pressSkill1; break;
                case SkillSlot.Secondary: driverSlotWasDown = previous.pressSkill2; break;
                case SkillSlot.Utility:   driverSlotWasDown = previous.pressSkill3; break;
                case SkillSlot.Special:   driverSlotWasDown = previous.pressSkill4; break;
            }
            // Once the button has been seen released, this stays true until a new driver begins.
            hasSkillButtonBeenUnheld |= !driverSlotWasDown;

            bool fireDriverSkill = false;
            if (dominantDriver)
            {
                fireDriverSkill = driverMeetsConditions && DriverAllowed(dominantDriver);
                if (aimConfirmationNeeded && !ai.hasAimConfirmation)
                {
                    fireDriverSkill = false;
                }
                switch (dominantDriver.buttonPressType)
                {
                    case AISkillDriver.ButtonPressType.Abstain:
                        fireDriverSkill = false;
                        break;
                    case AISkillDriver.ButtonPressType.TapContinuous:
                        // The press goes through only if the button was up last call, so a held
                        // fire alternates on and off on each call.
                        fireDriverSkill = fireDriverSkill && !driverSlotWasDown;
                        break;
                    case (AISkillDriver.ButtonPressType)3:
                        // After one press since the driver began, this type never presses again
                        // until a new driver resets the flag.
                        fireDriverSkill &= !hasSkillButtonBeenHeld;   // fire once, ever
                        break;
                }
                if (dominantDriver.buttonEnsureReleasedForOneSample)
                {
                    // Requires the button to have been seen released at least once since the
                    // driver began.
                    fireDriverSkill &= hasSkillButtonBeenUnheld;
                }
            }
            hasSkillButtonBeenHeld |= fireDriverSkill;

            if (driverSlot != SkillSlot.None)
            {
                // Writes false as well, so a driver that will not fire releases its button.
                SetPress((int)driverSlot, fireDriverSkill);
            }

            bodyInputs.pressSprint = sprintInFight;

            if (dominantDriver)
            {
                // Jump presses only on an edge, never two calls in a row.
                bodyInputs.pressJump |= dominantDriver.shouldJump && !previous.pressJump;
                BaseAI.Target aimTarget = ai.skillDriverEvaluation.aimTarget;
                if (dominantDriver.aimType == AISkillDriver.AimType.MoveDirection)
                {
                    // When the driver also has an aim target, AimAt below replaces this direction.
                    AimInDirection(ref bodyInputs, bodyInputs.moveVector);
                }
                if (aimTarget != null)
                {
                    AimAt(ref bodyInputs, aimTarget);
                }
            }
            else if (brain && brain.Enemy)
            {
                Vector3 dir = brain.Enemy.corePosition - bodyInputBank.aimOrigin;
                if (dir.sqrMagnitude > 0.01f)
                {
                    bodyInputs.desiredAimDirection = dir.normalized;
                }
            }

            if (fallbackFire && !fireDriverSkill && brain && brain.Enemy)
            {
                Vector3 dir = brain.Enemy.corePosition - bodyInputBank.aimOrigin;
                if (dir.sqrMagnitude > 0.01f)
                {
                    bodyInputs.desiredAimDirection = dir.normalized;
                }
                // For example, frame 13 gives 13 % 8 = 5, which presses, and frame 14 gives 6,
                // which releases.
                bodyInputs.pressSkill1 = Time.frameCount % FallbackPulseFrames < FallbackHeldFrames;
                // Sprinting is turned off while the pulse is firing.
                bodyInputs.pressSprint = false;
            }
        }

        /// <summary>
        /// One cast order: aim at the target for CastAimSeconds, then press
        /// for CastFrames, then tell the brain the cast was pressed. CastSlot 4
        /// is the equipment fire button; a spell not ready (or missing)
        /// declines with one verbose line instead of forcing the press.
        /// </summary>
        private void GenerateCastInputs(BaseAI.BodyInputs previous)
        {
            if (!brain)
            {
                return;
            }
            // A cast target body takes priority over the fixed cast point.
            Vector3 point = brain.CastTarget ? brain.CastTarget.corePosition : brain.CastPoint;
            Vector3 dir = point - bodyInputBank.aimOrigin;
            if (dir.sqrMagnitude > 0.01f)
            {
                bodyInputs.desiredAimDirection = dir.normalized;
            }

            int slot = brain.CastSlot;
            if (slot == 4)
            {
                if (castPressTime < 0f)
                {
                    // The first call of a cast starts the aim timer.
                    castPressTime = Time.time + CastAimSeconds;
                }
                // If the button was down last call, this call waits so that the next press is a
                // fresh edge.
                if (Time.time < castPressTime || previous.pressActivateEquipment)
                {
                    return;   // still aiming, or the button is released first: the press edge is the fire
                }
                bodyInputs.pressActivateEquipment = true;
                castPressTime = -1f;
                brain.NotifyCastPressed();
                return;
            }
            GenericSkill skill = GetSkill(slot);
            if (!skill)
            {
                if (Settings.VerboseLog.Value)
                {
                    Plugin.Log.LogInfo($"{characterMaster.name}: cast slot {slot}: no such skill");
                }
                // The brain is notified even when the skill is missing, so the cast order does not
                // stall.
                brain.NotifyCastPressed();
                return;
            }
            if (castPressTime < 0f)
            {
                castPressTime = Time.time + CastAimSeconds;
            }
            if (Time.time < castPressTime)
            {
                return;   // still aiming
            }
            // Readiness is checked only before the first press, so spending stock during the press
            // does not cut the hold short.
            if (castFrames == 0 && !skill.IsReady())
            {
                if (Settings.VerboseLog.Value)
                {
                    Plugin.Log.LogInfo($"{characterMaster.name}: cast slot {slot}: not ready (stock {skill.stock}, cooldown {skill.cooldownRemaining:0.0})");
                }
                castPressTime = -1f;
                castFrames = 0;
                // A skill that is not ready ends the cast without pressing anything.
                brain.NotifyCastPressed();
                return;
            }
            if (castFrames == 0 && Settings.VerboseLog.Value)
            {
                Plugin.Log.LogInfo($"{characterMaster.name}: casting slot {slot} ({skill.skillDef.skillName}) at {point:0}");
            }
            SetPress(slot, true);
            castFrames++;
            // After the fourth pressed call, the counters reset and the brain is told the cast
            // went out.
            if (castFrames >= CastFrames)
            {
                castPressTime = -1f;
                castFrames = 0;
                brain.NotifyCastPressed();
            }
        }

        private void SetPress(int slot, bool value)
        {
            // Slot numbers outside 0 to 3 change nothing.
            switch (slot)
            {
                case 0: bodyInputs.pressSkill1 = value; break;
                case 1: bodyInputs.pressSkill2 = value; break;
                case 2: bodyInputs.pressSkill3 = value; break;
                case 3: bodyInputs.pressSkill4 = value; break;
            }
        }

        private GenericSkill GetSkill(int slot)
        {
            if (!bodySkillLocator)
            {
                return null;
            }
            // Out-of-range slots, including the equipment slot 4, return null.
            switch (slot)
            {
                case 0: return bodySkillLocator.primary;
                case 1: return bodySkillLocator.secondary;
                case 2: return bodySkillLocator.utility;
                case 3: return bodySkillLocator.special;
            }
            return null;
        }
    }
}
