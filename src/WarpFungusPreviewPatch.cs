/*
 * Draws a predicted flight path while the local player charges a throw of a held item that has a
 * WarpOnThrow component. A Harmony postfix on CharacterItems.Update clears the shared renderer
 * whenever that case does not hold. When a throw is charging, the postfix stores the current throw
 * force in a static field. ComputeTrajectory reads that field, steps a simulated projectile
 * through fixed physics steps with a raycast on each step, and returns the path and any warp point
 * for WarpFungusPreviewRenderer to show.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace CloudFungusPrediction
{
    /// <summary>
    /// Harmony runs Postfix after each CharacterItems.Update call and fills ___character from the
    /// patched instance's private field named character.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), "Update")]
    public static class WarpFungusPreviewPatch
    {
        /// <summary>
        /// Written by Postfix on each charging frame just before ComputeTrajectory reads it, so the
        /// simulation uses this frame's charge; -1 until then and after Dispose.
        /// </summary>
        private static float _lastChargeForce = -1f;
        private static bool _loggedOnce;
        /// <summary>
        /// Resolved once in the static constructor; if it is null, LookToDirection returns its
        /// fallback direction.
        /// </summary>
        private static readonly MethodInfo _lookToDirectionMethod;

        private static LayerMask PredictionLayerMask
        {
            get
            {
                return LayerMask.GetMask("Terrain", "Map", "Default");
            }
        }

        public static void Postfix(CharacterItems __instance, Character ___character)
        {
            if (Plugin.EnableWarpFungusPreview == null || !Plugin.EnableWarpFungusPreview.Value)
            {
                return;
            }
            // While the ghost preview exists it owns the shared renderer, so this patch returns
            // without clearing or redrawing the ghost's line.
            if (WarpGhostPreview.IsActive)
            {
                return;
            }
            if (__instance == null || ___character == null)
            {
                return;
            }
            // Logs once until Dispose resets the flag; it sits before the IsLocal test, so any
            // character's update can trigger it.
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                Plugin.Log.LogInfo("[WFDiag] WarpFungusPreviewPatch Update Postfix 已激活");
            }
            // Remote characters return here without clearing, so they never touch the local
            // preview.
            if (!___character.IsLocal)
            {
                return;
            }
            Item currentItem =
                (___character.data != null) ? ___character.data.currentItem :
                null;
            if (currentItem == null)
            {
                WarpFungusPreviewRenderer.Clear();
                return;
            }
            WarpOnThrow warp = currentItem.GetComponent<WarpOnThrow>();
            if (warp == null)
            {
                WarpFungusPreviewRenderer.Clear();
                return;
            }

            // Charging needs the drop input held and a charge above 0.05, which filters out frames
            // where charging has barely begun.
            bool isCharging = ___character.input != null && ___character.input.dropIsPressed && __instance.throwChargeLevel > 0.05f;
            if (!isCharging)
            {
                WarpFungusPreviewRenderer.Clear();
                return;
            }

            // Linear interpolation by charge level; e.g. min 10, max 30 and charge 0.25 give 10 +
            // 20 × 0.25 = 15.
            _lastChargeForce = __instance.minThrowForce + (__instance.maxThrowForce - __instance.minThrowForce) * __instance.throwChargeLevel;

            List<Vector3> points;
            Vector3 warpPoint;
            bool canWarp;
            // The preview is hidden on null input, near-zero start speed, a fall of 200 units
            // below the origin, or fewer than two points.
            if (!ComputeTrajectory(currentItem, ___character, warp, out points, out warpPoint, out canWarp))
            {
                WarpFungusPreviewRenderer.Clear();
                return;
            }

            WarpFungusPreviewRenderer.Show(points, warpPoint, canWarp);
        }

        /// <summary>
        /// Resets the static state and hides the line; the renderer's objects are destroyed only by
        /// WarpFungusPreviewRenderer.Dispose.
        /// </summary>
        public static void Dispose()
        {
            _lastChargeForce = -1f;
            _loggedOnce = false;
            WarpFungusPreviewRenderer.Clear();
        }

        /// <summary>
        /// 单步积分模拟弹射体，复现 Unity 物理引擎的 rigidbody 积分步：
        /// newVelocity = (velocity + gravity·dt) / (1 + linearDamping·dt)
        /// newPosition = position + newVelocity·dt
        /// </summary>
        public static bool ComputeTrajectory(Item item, Character owner, WarpOnThrow warp, out List<Vector3> points, out Vector3 warpPoint, out bool canWarp)
        {
            // Outputs are set first, so every early return leaves points null and canWarp false.
            points = null;
            warpPoint = Vector3.zero;
            canWarp = false;

            if (item == null || owner == null || owner.data == null || warp == null)
                return false;

            // 初始状态：照搬 Throwable.SpawnThrowableItem + 真实投掷的速度链
            Vector3 pos = item.transform.position;
            Vector3 origin = pos;
            // Direction comes from the game helper via reflection, or plain world forward if that
            // method was not found.
            Vector3 lookDir = LookToDirection(owner.data.lookValues, Vector3.forward);
            lookDir.Normalize();

            // 投掷瞬间的初速度
            Vector3 velocity = lookDir * _lastChargeForce * 0.5f * item.throwForceMultiplier;
            // Start velocity is half the charged force along the look direction times the throw
            // multiplier, plus the rigidbody's current velocity; e.g. force 20 and multiplier 1.5
            // give 15 units/s before that velocity is added.
            if (item.rig != null)
            {
                velocity += item.rig.linearVelocity;
            }

            // A squared speed under 0.0001 means under 0.01 units/s, which leaves nothing to
            // simulate.
            if (velocity.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            // The start position is the first point, so a hit on the very first step still yields
            // a two-point line.
            List<Vector3> lineVecs = new List<Vector3>(128) { pos };
            LayerMask mask = PredictionLayerMask;

            // 物理参数：抛射体走 Rigidbody 积分
            float fixedDt = Time.fixedDeltaTime;
            // Render-frame time is banked and spent in fixedDeltaTime steps, so flightTime grows
            // per frame while position moves per physics step; e.g. dt 1/60 and fixedDt 0.02 run
            // zero steps on some frames and one on others.
            float dt = Time.deltaTime;
            Vector3 gravity = Physics.gravity;
            float linearDamping = (item.rig != null) ? item.rig.linearDamping : 0f;

            float flightTime = 0f;            // 飞行时间
            float accumulated = 0f;           // 累积的逻辑帧时间
            int sampleStep = 0;

            // At most 300 render frames are simulated, about 5 s at 60 fps.
            for (int frame = 0; frame < 300; frame++)
            {
                flightTime += dt;
                accumulated += dt;

                while (accumulated >= fixedDt)
                {
                    Vector3 prevPos = pos;

                    // 物理积分：重力 + 阻尼
                    velocity += gravity * fixedDt;
                    // Damping divides velocity after gravity is added; e.g. damping 0.5 and step
                    // 0.02 scale it by 1/1.01.
                    velocity *= 1f / (1f + linearDamping * fixedDt);
                    pos += velocity * fixedDt;

                    accumulated -= fixedDt;
                    // Only every third step adds a line point, but every step is still tested for
                    // a hit.
                    sampleStep++;
                    if (sampleStep % 3 == 0)
                    {
                        lineVecs.Add(pos);
                    }

                    // 本段扫掠检测
                    Vector3 segment = pos - prevPos;
                    // The ray spans this step plus 0.05 so a surface just past the new position is
                    // caught; a zero-length step has no direction and is skipped.
                    if (segment.sqrMagnitude > 1e-8f &&
                        Physics.Raycast(prevPos, segment.normalized, out RaycastHit hitInfo, segment.magnitude + 0.05f, mask))
                    {
                        // A warp is predicted only when the layer is in terrainMapMask, speed
                        // exceeds minVelocity and flight time lies strictly between minTime and
                        // maxTime.
                        bool isTerrain = hitInfo.collider != null &&
                             ((HelperFunctions.terrainMapMask & (1 << hitInfo.collider.gameObject.layer)) != 0);
                        bool velocityOk = velocity.magnitude > warp.minVelocity;
                        bool timeOk = flightTime > warp.minTime && flightTime < warp.maxTime;

                        if (isTerrain && velocityOk && timeOk)
                        {
                            // The landing spot is pushed off the surface along its normal; e.g. a
                            // floor hit at y 10 with distance 0.5 lands at y 10.5.
                            warpPoint = hitInfo.point + hitInfo.normal * warp.moveAwayFromWallDistance;
                            canWarp = true;
                            lineVecs.Add(warpPoint);
                        }
                        else
                        {
                            lineVecs.Add(hitInfo.point);
                        }

                        // The first hit ends the path whether or not it warps.
                        points = lineVecs;
                        return true;
                    }
                }

                // 落到投掷点下方过远时放弃预测
                if (pos.y < origin.y - 200f)
                {
                    // Falling 200 units below the throw origin abandons the prediction, so no line
                    // is drawn.
                    return false;
                }
            }

            // Reached when 300 frames pass with no hit.
            if (lineVecs.Count < 2)
            {
                return false;
            }

            points = lineVecs;
            return true;
        }

        /// <summary>
        /// Any missing method or a result that is not a Vector3 returns targetDir unchanged.
        /// </summary>
        private static Vector3 LookToDirection(Vector3 look, Vector3 targetDir)
        {
            if (_lookToDirectionMethod != null)
            {
                object result = _lookToDirectionMethod.Invoke(null, new object[] { look, targetDir });
                if (result is Vector3 direction)
                {
                    return direction;
                }
            }
            return targetDir;
        }

        /// <summary>
        /// Public and non-public static methods are searched, so the lookup succeeds whichever
        /// access the helper has.
        /// </summary>
        static WarpFungusPreviewPatch()
        {
            _lookToDirectionMethod = typeof(HelperFunctions).GetMethod("LookToDirection",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        }
    }
}
