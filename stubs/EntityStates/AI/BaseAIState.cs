// Stand-in for Risk of Rain 2 (EntityStates.AI): the base of the AI's entity states.
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace EntityStates.AI
{
    public partial class BaseAIState : EntityState
    {
        protected CharacterMaster characterMaster { get; private set; }
        protected BaseAI ai { get; private set; }
        protected CharacterBody body => ai ? ai.body : null;
        protected Transform bodyTransform => ai ? ai.bodyTransform : null;
        protected InputBankTest bodyInputBank => ai ? ai.bodyInputBank : null;
        protected SkillLocator bodySkillLocator => ai ? ai.bodySkillLocator : null;
        protected BaseAI.BodyInputs bodyInputs;
        protected bool isInJump;

        public override void OnEnter() {
            base.OnEnter();
            characterMaster = GetComponent<CharacterMaster>();
            ai = GetComponent<BaseAI>();
        }

        public override void OnExit() {
            base.OnExit();
        }

        public override void FixedUpdate() {
            base.FixedUpdate();
        }

        public virtual BaseAI.BodyInputs GenerateBodyInputs(in BaseAI.BodyInputs previousBodyInputs) {
            return bodyInputs;
        }

        protected void AimAt(ref BaseAI.BodyInputs dest, BaseAI.Target aimTarget) {
            if (aimTarget == null || !bodyInputBank) return;
            if (aimTarget.GetBullseyePosition(out Vector3 position)) {
                Vector3 direction = position - bodyInputBank.aimOrigin;
                if (direction.sqrMagnitude > 0.0001f) dest.desiredAimDirection = direction.normalized;
            }
        }

        protected void AimInDirection(ref BaseAI.BodyInputs dest, Vector3 aimDirection) {
            if (aimDirection != Vector3.zero) dest.desiredAimDirection = aimDirection.normalized;
        }

        protected void ModifyInputsForJumpIfNeccessary(ref BaseAI.BodyInputs bodyInputs) {
            // This stub only clears isInJump and never sets a jump input, unlike the game, which
            // decides from the path whether to jump.
            isInJump = false;
        }
    }
}
