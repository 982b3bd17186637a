using System.Collections.Generic;
using HarmonyLib;
using OptiHouse.Configuration;
using UnityEngine;

namespace OptiHouse.Modules
{
    /// <summary>
    /// Live Level of Detail (LOD) management for tamed animals.
    /// Strictly limited to tamed animals only; completely skips wild animals and monsters.
    /// Applies Animator CullingMode and skips heavy UpdateAI AI evaluations when player is far away.
    /// </summary>
    public class TamedAnimalOptimizer : MonoBehaviour
    {
        public static TamedAnimalOptimizer Instance { get; private set; }

        // Track total count and LOD state for performance reporting
        public static int TotalTamedAnimals { get; private set; }
        public static int CulledTamedAnimals { get; private set; }

        /// <summary>
        /// Animator LOD is evaluated about three times a second rather than every frame.
        /// </summary>
        private const float UpdateInterval = 0.35f;
        private const float HysteresisMargin = 2.5f;
        private float _timer = 0.0f;
        private bool _wasActive = true;

        // CWT caches to safeguard against GC
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, Animator> _animatorCache = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Animator>();
        /// <summary>
        /// Both caches hold their keys weakly, so entries disappear with the collected Character or
        /// BaseAI.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BaseAI, Character> _characterCache = new System.Runtime.CompilerServices.ConditionalWeakTable<BaseAI, Character>();
        /// <summary>
        /// Each animator switched here, with the mode it had, which is what it gets back.
        /// </summary>
        private static readonly Dictionary<Animator, AnimatorCullingMode> _modifiedAnimators = new Dictionary<Animator, AnimatorCullingMode>();

        // Private field accessor for timeSinceHurt to preserve natural taming behavior on mid-combat retaliation
        private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurtRef = AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");

        // Track time since last AI update execution per BaseAI instance for safe throttling
        public class AIThrottleState
        {
            public float AccumulatedDt = 0.0f;
            public float LastUpdateTime = 0.0f;
        }

        /// <summary>
        /// Weak keys let throttle state vanish with its BaseAI without cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BaseAI, AIThrottleState> _aiThrottleStates = new System.Runtime.CompilerServices.ConditionalWeakTable<BaseAI, AIThrottleState>();

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            RestoreAllAnimators();
            TotalTamedAnimals = 0;
            CulledTamedAnimals = 0;
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableTamedAnimalLod == null || !ModConfig.EnableTamedAnimalLod.Value)
            {
                if (_wasActive)
                {
                    _wasActive = false;
                    // Runs once on the switch to inactive, then later frames return early.
                    RestoreAllAnimators();
                    CulledTamedAnimals = 0;
                }
                return;
            }

            _wasActive = true;
            _timer += Time.deltaTime;
            if (_timer < UpdateInterval)
            {
                return;
            }
            // Overshoot past 0.35 s is discarded, so evaluations drift with frame time.
            _timer = 0.0f;

            EvaluateTamedAnimals();
        }

        private void EvaluateTamedAnimals()
        {
            List<Character> chars = Character.GetAllCharacters();
            if (chars == null || chars.Count == 0)
            {
                TotalTamedAnimals = 0;
                CulledTamedAnimals = 0;
                return;
            }

            Vector3 playerPos = Vector3.zero;
            bool hasPlayer = false;
            if (Player.m_localPlayer != null)
            {
                playerPos = Player.m_localPlayer.transform.position;
                hasPlayer = true;
            }
            else if (Camera.main != null)
            {
                playerPos = Camera.main.transform.position;
                hasPlayer = true;
            }

            if (!hasPlayer)
            {
                return;
            }

            // The distance is floored at 5 m. With the default 15 m, animators cull beyond 15 m
            // (squared 225) and get back the mode they had inside 12.5 m (squared 156.25). Between
            // the two the current mode is kept.
            float cullDistance = ModConfig.TamedAnimalLodDistance != null ? Mathf.Max(5.0f, ModConfig.TamedAnimalLodDistance.Value) : 15.0f;
            float sqrCull = cullDistance * cullDistance;
            float restoreDistance = Mathf.Max(0.0f, cullDistance - HysteresisMargin);
            float sqrRestoreThreshold = restoreDistance * restoreDistance;

            int tamed = 0;
            int culled = 0;

            for (int i = 0; i < chars.Count; i++)
            {
                Character ch = chars[i];
                if (ch == null || ch.IsDead() || ch.IsPlayer())
                {
                    continue;
                }

                if (!ch.IsTamed())
                {
                    continue;
                }

                // Counted before the animator lookup, so tamed animals without an Animator still
                // add to the total.
                tamed++;

                Animator anim = GetAnimator(ch);
                if (anim == null)
                {
                    continue;
                }

                float sqrDist = (ch.transform.position - playerPos).sqrMagnitude;
                if (sqrDist > sqrCull)
                {
                    // culled counts animals beyond the line plus, below, those in the band that
                    // stay culled, so the figure matches the modes actually set.
                    culled++;
                    if (anim.cullingMode != AnimatorCullingMode.CullUpdateTransforms)
                    {
                        // Only animators switched here are recorded, which limits
                        // RestoreAllAnimators to what this class changed.
                        _modifiedAnimators[anim] = anim.cullingMode;
                        anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    }
                }
                else if (sqrDist < sqrRestoreThreshold)
                {
                    if (_modifiedAnimators.TryGetValue(anim, out AnimatorCullingMode original))
                    {
                        anim.cullingMode = original;
                        _modifiedAnimators.Remove(anim);
                    }
                }
                else
                {
                    // Within hysteresis dead zone: maintain existing state
                    if (anim.cullingMode == AnimatorCullingMode.CullUpdateTransforms)
                    {
                        culled++;
                    }
                }
            }

            TotalTamedAnimals = tamed;
            CulledTamedAnimals = culled;

            // Unity's null comparison is true for destroyed objects, so animators of despawned
            // animals drop out of the record.
            foreach (Animator gone in new List<Animator>(_modifiedAnimators.Keys))
            {
                if (gone == null)
                {
                    _modifiedAnimators.Remove(gone);
                }
            }
        }

        public static Animator GetAnimator(Character character)
        {
            if (character == null) return null;
            // Only found animators are cached, so a character without one is searched again on
            // every call.
            if (_animatorCache.TryGetValue(character, out Animator anim))
            {
                return anim;
            }

            Animator found = null;
            // The visual child is searched first, then the whole hierarchy.
            GameObject visual = character.GetVisual();
            if (visual != null)
            {
                found = visual.GetComponentInChildren<Animator>();
            }
            if (found == null)
            {
                // Fallback: check root and standard transform setup
                found = character.GetComponentInChildren<Animator>();
            }

            if (found != null)
            {
                // TryGetValue just missed for this key, which Add needs because it throws on an
                // existing key.
                _animatorCache.Add(character, found);
            }
            return found;
        }

        public static Character GetAICharacter(BaseAI ai)
        {
            if (ai == null) return null;
            if (_characterCache.TryGetValue(ai, out Character ch))
            {
                return ch;
            }

            Character found = ai.GetComponent<Character>();
            if (found != null)
            {
                _characterCache.Add(ai, found);
            }
            return found;
        }

        public static void RestoreAllAnimators()
        {
            foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in _modifiedAnimators)
            {
                if (pair.Key != null)
                {
                    pair.Key.cullingMode = pair.Value;
                }
            }
            _modifiedAnimators.Clear();
        }

        // Shared logic to determine if AI should be skipped or not
        public static bool ShouldExecuteAI(BaseAI ai, ref float dt, ref bool __result)
        {
            // Returns true to let the original UpdateAI run, and false to skip it with __result
            // set to false. Every check before the throttle returns true.
            if (!OptiHousePlugin.IsOptimizationActive || ModConfig.EnableTamedAnimalLod == null || !ModConfig.EnableTamedAnimalLod.Value)
            {
                return true;
            }

            if (ai == null)
            {
                return true;
            }

            Character ch = GetAICharacter(ai);
            if (ch == null || ch.IsDead() || ch.IsPlayer())
            {
                return true;
            }

            if (!ch.IsTamed())
            {
                return true;
            }

            // 1. State check: If alerted or hunting a target, always run normal AI
            if (ai.IsAlerted() || ai.HaveTarget())
            {
                return true;
            }

            // 2. Hurt check: if hurt recently (taming reset state), run normally
            try
            {
                // Within 4 s of being hurt, the animal runs normally. The catch discards any
                // accessor failure and falls through to the distance check.
                if (TimeSinceHurtRef(ai) < 4.0f)
                {
                    return true;
                }
            }
            catch { }

            // 3. Proximity check: if player is far away
            Player player = Player.m_localPlayer;
            // Unlike EvaluateTamedAnimals, there is no camera fallback here: without a local
            // player the AI always runs.
            if (player == null)
            {
                return true;
            }

            float cullDistance = ModConfig.TamedAnimalLodDistance != null ? Mathf.Max(5.0f, ModConfig.TamedAnimalLodDistance.Value) : 15.0f;
            float sqrDist = (ai.transform.position - player.transform.position).sqrMagnitude;
            // This is a single line at the LOD distance with no hysteresis band. The animator and
            // AI decisions are made independently of each other.
            if (sqrDist <= cullDistance * cullDistance)
            {
                return true;
            }

            // All conditions met: Safe accumulation throttle
            AIThrottleState throttle = _aiThrottleStates.GetOrCreateValue(ai);
            float time = Time.time;
            // Far, idle tamed animals run UpdateAI at most every 0.5 s of game time.
            if (time - throttle.LastUpdateTime < 0.5f)
            {
                // Throttle skip execution: accumulate delta time and skip vanilla UpdateAI
                throttle.AccumulatedDt += dt;
                __result = false;
                return false;
            }

            // Accrued time threshold met: pass accumulated delta time to vanilla AI
            dt += throttle.AccumulatedDt;
            throttle.AccumulatedDt = 0.0f;
            throttle.LastUpdateTime = time;

            return true;
        }
    }

    [HarmonyPatch(typeof(OptiHousePlugin), "Awake")]
    public static class TamedAnimalOptimizer_Plugin_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(OptiHousePlugin __instance)
        {
            // The component check prevents a second optimizer on the same object.
            if (__instance != null && __instance.gameObject.GetComponent<TamedAnimalOptimizer>() == null)
            {
                __instance.gameObject.AddComponent<TamedAnimalOptimizer>();
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class MonsterAI_UpdateAI_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(MonsterAI __instance, ref float dt, ref bool __result)
        {
            // dt is passed by ref, so the accumulated value reaches the original method.
            return TamedAnimalOptimizer.ShouldExecuteAI(__instance, ref dt, ref __result);
        }
    }

    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    public static class AnimalAI_UpdateAI_Patch
    {
        [HarmonyPrefix]
        public static bool Prefix(AnimalAI __instance, ref float dt, ref bool __result)
        {
            return TamedAnimalOptimizer.ShouldExecuteAI(__instance, ref dt, ref __result);
        }
    }
}
