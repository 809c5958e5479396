/*
 * Draws a landing marker for a held item that carries a ShelfShroom set to break on collision and
 * spawn an object, shown while the local player charges a throw. Each frame the Update postfix
 * checks the config switch, the local character, the held item and the charge state. It stores the
 * current throw force in _lastChargeForce before ComputeImpact reads it. ComputeImpact then steps
 * the flight in fixed physics steps and raycasts each step. The marker is shown at the first
 * surface reached fast enough to break the item, and cleared in every other case.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace CloudFungusPrediction
{
    [HarmonyPatch(typeof(CharacterItems), "Update")]
    public static class BounceFungusPreviewPatch
    {
        /// <summary>
        /// Charge-scaled throw force that ComputeImpact reads. It is -1 until the first capture and
        /// again after Dispose, so CaptureChargeForce must run before ComputeImpact.
        /// </summary>
        private static float _lastChargeForce = -1f;
        private static bool _loggedOnce;
        /// <summary>
        /// Counts postfix calls that get past the item checks, so diagnostics are logged on every
        /// 60th one.
        /// </summary>
        private static int _diagFrame;

        /// <summary>
        /// Reflected once, public or not. If the method is not found the field is null and
        /// LookToDirection returns its fallback direction.
        /// </summary>
        private static readonly MethodInfo _lookToDirectionMethod =
            typeof(HelperFunctions).GetMethod("LookToDirection", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private static LayerMask PredictionLayerMask => LayerMask.GetMask("Terrain", "Map", "Default");

        /// <summary>
        /// Harmony fills ___character from the private field named character on the CharacterItems
        /// instance.
        /// </summary>
        public static void Postfix(CharacterItems __instance, Character ___character)
        {
            if (Plugin.EnableBounceFungusPreview == null || !Plugin.EnableBounceFungusPreview.Value) return;
            if (__instance == null || ___character == null) return;

            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Plugin.Log.LogInfo("[BFDiag] BounceFungusPreviewPatch Update Postfix 已激活");
            }

            if (!___character.IsLocal) return;
            // Null data is treated the same as holding nothing.
            Item currentItem = ___character.data != null ? ___character.data.currentItem : null;
            if (currentItem == null)
            {
                CloudPreviewRenderer.ClearBounceFungus();
                return;
            }
            // CharacterData currentItem 是 Item，GetComponent<ShelfShroom> 获取衍生脚本
            ShelfShroom shelfShroom = currentItem.GetComponent<ShelfShroom>();
            // Items that do not break on impact, or that spawn nothing when they break, get no
            // marker.
            if (shelfShroom == null || !shelfShroom.breakOnCollision || shelfShroom.instantiateOnBreak == null)
            {
                CloudPreviewRenderer.ClearBounceFungus();
                return;
            }

            // 蓄力条件：dropIsPressed + throwChargeLevel > threshold
            bool charging = ___character.input != null && ___character.input.dropIsPressed && __instance.throwChargeLevel > 0.05f;

            _diagFrame++;
            if (_diagFrame % 60 == 0)
            {
                Plugin.Log.LogInfo($"[BFDiag] item={currentItem.name} hasShelf={shelfShroom != null} breakOnCol={shelfShroom.breakOnCollision} minVel={shelfShroom.minBreakVelocity:F1} charge={__instance.throwChargeLevel:F3} charging={charging}");
            }

            if (!charging)
            {
                CloudPreviewRenderer.ClearBounceFungus();
                return;
            }

            // Must come before ComputeImpact, which builds the launch speed from the force stored
            // here.
            CaptureChargeForce(__instance);

            Vector3 impactPoint, impactNormal;
            // 无碰撞（OOR）时不显示。
            if (!ComputeImpact(currentItem, ___character, shelfShroom, out impactPoint, out impactNormal))
            {
                CloudPreviewRenderer.ClearBounceFungus();
                return;
            }

            CloudPreviewRenderer.ShowBounceFungus(shelfShroom, impactPoint, impactNormal);
        }

        public static void Dispose()
        {
            _lastChargeForce = -1f;
            _loggedOnce = false;
            CloudPreviewRenderer.ClearBounceFungus();
        }

        public static bool ComputeImpact(Item item, Character owner, ShelfShroom shelfShroom, out Vector3 impactPoint, out Vector3 impactNormal)
        {
            impactPoint = Vector3.zero;
            impactNormal = Vector3.up;
            Vector3 origin = item.transform.position;
            // lookValues are turned into a world direction through the reflected helper, with
            // forward as the fallback.
            Vector3 lookDir = LookToDirection(owner.data.lookValues, Vector3.forward);
            lookDir.Normalize();

            // Example: force 20 with a multiplier of 1 gives 10 along the look direction, plus
            // whatever velocity the held rigidbody already has.
            Vector3 velocity = lookDir * _lastChargeForce * 0.5f * item.throwForceMultiplier;
            if (item.rig != null) velocity += item.rig.linearVelocity;

            // A launch speed near zero cannot reach anything, so no marker is shown.
            if (velocity.sqrMagnitude < 0.0001f) return false;

            LayerMask mask = PredictionLayerMask;
            Vector3 pos = origin;
            float physDt = Time.fixedDeltaTime;
            float frameDt = Time.deltaTime;
            Vector3 gravity = Physics.gravity;
            float damping = item.rig != null ? item.rig.linearDamping : 0f;
            float elapsed = 0f;
            float accumulator = 0f;
            float minBreakVel = shelfShroom.minBreakVelocity;
            const int maxSteps = 300;
            // Each pass stands for one rendered frame. At 60 fps the 300 passes cover about 5
            // seconds of flight.
            for (int i = 0; i < maxSteps; i++)
            {
                elapsed += frameDt;
                accumulator += frameDt;
                // Example: with frameDt 0.0167 and physDt 0.02, the first pass runs no step. The
                // second pass reaches 0.033, runs one step and carries 0.013 forward.
                while (accumulator >= physDt)
                {
                    Vector3 prevPos = pos;
                    velocity += gravity * physDt;
                    // Example: damping 0.5 with dt 0.02 scales velocity by 1/1.01, about 0.990.
                    velocity *= 1f / (1f + damping * physDt);
                    pos += velocity * physDt;
                    accumulator -= physDt;

                    Vector3 travel = pos - prevPos;
                    // Steps that barely move are skipped, because they give no usable ray
                    // direction.
                    if (travel.sqrMagnitude <= 1e-8f) continue;

                    // 速度低于minBreakVelocity的碰撞不算弹射
                    if (Physics.Raycast(prevPos, travel.normalized, out RaycastHit hit, travel.magnitude + 0.05f, mask))
                    {
                        // The item stops unbroken on a surface it meets too slowly, so nothing
                        // further along the path is reached.
                        if (velocity.magnitude < minBreakVel) return false;
                        impactPoint = hit.point;
                        impactNormal = hit.normal;
                        return true;
                    }
                }
                // Ends a path that has fallen 200 units below the throw point without hitting
                // anything.
                if (pos.y < origin.y - 200f) return false; // runaway
            }
            return false; // 未碰撞（OOR），不显示弹射影子
        }

        private static void CaptureChargeForce(CharacterItems ci)
        {
            if (ci == null) return;
            // Interpolates linearly between the min and max force. Example: min 10, max 30 and
            // charge 0.5 give 20.
            _lastChargeForce = ci.minThrowForce + (ci.maxThrowForce - ci.minThrowForce) * ci.throwChargeLevel;
        }

        private static Vector3 LookToDirection(Vector3 look, Vector3 targetDir)
        {
            if (_lookToDirectionMethod != null)
            {
                object r = _lookToDirectionMethod.Invoke(null, new object[] { look, targetDir });
                // A null or non-Vector3 result falls through to targetDir.
                if (r is Vector3 v) return v;
            }
            return targetDir;
        }
    }
}
