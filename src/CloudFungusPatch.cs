/*
 * Four Harmony patches drive the cloud fungus previews. The Update prefix shows a marker at a
 * CloudFungus that sits on the ground, is owned by this client and has a recorded thrower, and
 * clears it otherwise. A Break prefix clears that marker. A Break postfix logs the real break
 * position, velocity and timers so they can be compared with predictions. The DoDropping postfix
 * stores the charge force and look direction of the local player on every call, exposing them to
 * other code. While a throw charges, it simulates the flight with sphere casts, bounces and
 * friction, and stops where the fungus break condition (alive long enough and falling fast enough)
 * would first be met.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace CloudFungusPrediction
{
    /// <summary>
    /// Hook CloudFungus.Update(): 物品被本地玩家抛出后处于 Ground 状态时，
    /// 每frame在当前位置更新预览，否则清除预览。
    /// </summary>
    [HarmonyPatch(typeof(CloudFungus), "Update")]
    public static class CloudFungusGroundPreviewPatch
    {
        /// <summary>
        /// Private field read by reflection. If it is missing, the null-conditional read yields
        /// null, and the preview is always cleared.
        /// </summary>
        private static readonly FieldInfo _lastThrownCharacterField = typeof(Item).GetField("lastThrownCharacter", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Prefix(CloudFungus __instance, Item ___item)
        {
            if (Plugin.EnableGroundPreview == null || !Plugin.EnableGroundPreview.Value) return;
            if (__instance == null || ___item == null) return;
            // Only a grounded fungus that this client's photon view owns and that has a recorded
            // thrower gets the ground marker.
            if (___item.itemState != ItemState.Ground || !___item.photonView.IsMine || _lastThrownCharacterField?.GetValue(___item) == null)
            {
                CloudPreviewRenderer.ClearGroundPreview(__instance);
                return;
            }
            CloudPreviewRenderer.ShowOrUpdateGroundPreview(__instance, __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(CloudFungus), "Break")]
    public static class CloudFungusBreakPatch
    {
        /// <summary>
        /// Runs before Break whatever the config switches are, so the ground marker never outlives
        /// the fungus.
        /// </summary>
        public static void Prefix(CloudFungus __instance)
        {
            CloudPreviewRenderer.ClearGroundPreview(__instance);
        }
    }

    /// <summary>
    /// 实际破裂瞬间诊断：记录真实pos/vel/timeAlive，与预测对比
    /// </summary>
    [HarmonyPatch(typeof(CloudFungus), "Break")]
    public static class CloudFungusBreakDebugPatch
    {
        /// <summary>
        /// Private and public fields are looked up once. Any that are missing read back as the
        /// defaults below (0, 0.5 and -1).
        /// </summary>
        private static readonly FieldInfo _itemField = typeof(CloudFungus).GetField("item", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo _timeAliveField = typeof(CloudFungus).GetField("timeAlive", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo _timeAliveNeededField = typeof(CloudFungus).GetField("timeAliveNeeded", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo _yVelocityNeededField = typeof(CloudFungus).GetField("yVelocityNeeded", BindingFlags.Instance | BindingFlags.Public);

        public static void Postfix(CloudFungus __instance)
        {
            if (Plugin.EnablePrediction == null || !Plugin.EnablePrediction.Value) return;
            if (__instance == null) return;
            Item item = _itemField?.GetValue(__instance) as Item;
            // Only the owning client logs, which matches the owner-only prediction.
            if (item == null || !item.photonView.IsMine) return;

            Vector3 pos = __instance.transform.position;
            Vector3 vel = item.rig != null ? item.rig.linearVelocity : Vector3.zero;
            float timeAlive = (float)(_timeAliveField?.GetValue(__instance) ?? 0f);
            float timeNeeded = (float)(_timeAliveNeededField?.GetValue(__instance) ?? 0.5f);
            float yVelNeeded = (float)(_yVelocityNeededField?.GetValue(__instance) ?? -1f);

            Plugin.Log.LogInfo(
                $"[CFDebug] 实际破裂: pos={pos:F3} vel={vel:F3} timeAlive={timeAlive:F3} " +
                $"timeNeeded={timeNeeded:F3} yVelNeeded={yVelNeeded:F3}");
        }
    }

    [HarmonyPatch(typeof(CharacterItems), "DoDropping")]
    public static class CloudFungusPredictionPatch
    {
        private static int _diagFrame;
        private static bool _collidersLogged;
        /// <summary>
        /// Limits the compute-failure message to one per Dispose cycle.
        /// </summary>
        private static bool _loggedComputeFail;
        /// <summary>
        /// Throw force from the most recent DoDropping call. It stays -1 until the first capture.
        /// </summary>
        private static float _currentChargeForce = -1f;

        private static readonly FieldInfo _timeAliveNeededField =
            typeof(CloudFungus).GetField("timeAliveNeeded", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo _yVelocityNeededField =
            typeof(CloudFungus).GetField("yVelocityNeeded", BindingFlags.Instance | BindingFlags.Public);
        private static readonly MethodInfo _lookToDirectionMethod =
            typeof(HelperFunctions).GetMethod("LookToDirection", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Read-only view of the charge force for code outside this patch.
        /// </summary>
        public static float CurrentChargeForce => _currentChargeForce;

        /// <summary>
        /// 当前 DoDropping 调用时 LookToDirection(look,forward) 的方向，每帧由 Postfix 保存。
        /// </summary>
        public static Vector3 CurrentLookDir { get; private set; } = Vector3.forward;

        private static LayerMask PredictionLayerMask => LayerMask.GetMask("Terrain", "Map", "Default");

        public static void Postfix(CharacterItems __instance, Character ___character)
        {
            // Harmony injects ___character from the private character field. Remote characters are
            // ignored.
            if (__instance == null || ___character == null || !___character.IsLocal) return;

            // Force and direction are stored before the enable check, so both stay current even
            // with prediction turned off.
            CaptureChargeForce(__instance);
            // 每帧记下本地玩家当前的投掷方向。
            CurrentLookDir = LookDirectionOf(___character);
            if (Plugin.EnablePrediction == null || !Plugin.EnablePrediction.Value) return;

            Item currentItem = ___character.data != null ? ___character.data.currentItem : null;
            CloudFungus fungus = currentItem != null ? currentItem.GetComponent<CloudFungus>() : null;

            if (currentItem == null || fungus == null)
            {
                CloudPreviewRenderer.ClearPrediction();
                return;
            }

            // The charge has to pass 0.01 while drop is held, and the separate instant-prediction
            // switch has to be on.
            bool charging = ___character.input != null && ___character.input.dropIsPressed && __instance.throwChargeLevel > 0.01f;
            if (!charging || Plugin.EnableInstantPrediction == null || !Plugin.EnableInstantPrediction.Value)
            {
                CloudPreviewRenderer.ClearPrediction();
                return;
            }
            // PhysicsGhostPreview 抑制时不显示蓄力预测影子。
            if (PhysicsGhostPreview.IsSuppressingInstant)
            {
                CloudPreviewRenderer.ClearPrediction();
                return;
            }

            Vector3 impactPoint;
            // On failure it returns without clearing, so any marker already shown stays in place.
            if (!ComputeImpact(currentItem, ___character, fungus, CurrentLookDir, out impactPoint))
            {
                if (!_loggedComputeFail)
                {
                    _loggedComputeFail = true;
                    Plugin.Log.LogInfo("[CFDebug] 蓄力预测失败（无法计算落点），不显示预览");
                }
                return;
            }

            CloudPreviewRenderer.ShowPrediction(impactPoint, fungus);
        }

        /// <summary>
        /// Resets the stored force and log state and clears both the charge prediction and the
        /// ghost prediction.
        /// </summary>
        public static void Dispose()
        {
            _currentChargeForce = -1f;
            _diagFrame = 0;
            _loggedComputeFail = false;
            CloudPreviewRenderer.ClearPrediction();
            CloudPreviewRenderer.ClearGhostPrediction();
        }

        /// <summary>
        /// 当前玩家的投掷朝向（归一化；无法计算时为 forward）。
        /// </summary>
        internal static Vector3 LookDirectionOf(Character character)
        {
            // Returns forward for a missing character, missing data, or a near-zero direction that
            // cannot be normalized.
            if (character == null || character.data == null) return Vector3.forward;
            Vector3 dir = LookToDirection(character.data.lookValues, Vector3.forward);
            if (dir.sqrMagnitude < 1e-6f) return Vector3.forward;
            dir.Normalize();
            return dir;
        }

        /// <summary>
        /// Steps the throw as BounceFungusPreviewPatch does, but sweeps a sphere of the item's
        /// radius and bounces off surfaces instead of stopping. It returns true with the point
        /// where the break rule first holds, where the item comes to rest on ground, or the eighth
        /// bounce point. It returns false when the throw falls out of range or runs out of frames.
        /// </summary>
        public static bool ComputeImpact(Item item, Character owner, CloudFungus fungus, Vector3 lookDir, out Vector3 impactPoint)
        {
            impactPoint = Vector3.zero;

            // Missing fields fall back to 0.5 and -1. With these values the break rule means more
            // than 0.5 s alive and falling faster than 1 unit/s.
            float timeAliveNeeded = (float)(_timeAliveNeededField?.GetValue(fungus) ?? 0.5f);
            float yVelocityNeeded = (float)(_yVelocityNeededField?.GetValue(fungus) ?? -1f);

            Vector3 origin = item.transform.position;
            // Uses the force stored by the last Postfix call, so the result follows the charge of
            // the current frame.
            Vector3 velocity = lookDir * _currentChargeForce * 0.5f * item.throwForceMultiplier;
            if (item.rig != null) velocity += item.rig.linearVelocity;
            if (velocity.sqrMagnitude < 0.0001f) return false;

            LayerMask mask = PredictionLayerMask;
            Vector3 pos = origin;
            float physDt = Time.fixedDeltaTime;
            float frameDt = Time.deltaTime;
            Vector3 gravity = Physics.gravity;
            float damping = item.rig != null ? item.rig.linearDamping : 0f;
            float elapsed = 0f;
            float accumulator = 0f;
            const int maxSteps = 300;
            int bounceCount = 0;

            const int maxBounceCount = 8;

            _diagFrame++;
            // Detailed trace goes to the log only on every 60th call. LogColliders writes its list
            // just once.
            bool doLog = _diagFrame % 60 == 0;
            LogColliders(item);
            if (doLog)
            {
                Plugin.Log.LogInfo(
                    $"[CFDebug] 预测参数: origin={origin:F3} lookDir={lookDir:F3} chargeForce={_currentChargeForce:F3} throwMult={item.throwForceMultiplier:F3} " +
                    $"heldVel={item.rig?.linearVelocity:F3} initVel={velocity:F3} damping={damping:F3} breakTime={timeAliveNeeded:F3} breakYVel={yVelocityNeeded:F3} " +
                    $"gravity={gravity:F3} physDt={physDt:F4} frameDt={frameDt:F4} " +
                    $"itemBounce={GetItemBounciness(item):F3} itemFriction={GetItemFriction(item):F3} itemRadius={GetItemRadius(item):F3}");
            }

            for (int i = 0; i < maxSteps; i++)
            {
                elapsed += frameDt;
                accumulator += frameDt;

                while (accumulator >= physDt)
                {
                    Vector3 prevPos = pos;
                    velocity += gravity * physDt;
                    velocity *= 1f / (1f + damping * physDt);
                    pos += velocity * physDt;
                    accumulator -= physDt;

                    Vector3 travel = pos - prevPos;
                    if (travel.sqrMagnitude <= 1e-8f) continue;

                    // The radius is recalculated for each step, so changes to the collider take
                    // effect mid-path.
                    float itemRadius = GetItemRadius(item);
                    // The cast reaches 0.05 beyond the step and ignores triggers, so thin surfaces
                    // are still caught.
                    if (Physics.SphereCast(prevPos, itemRadius, travel.normalized, out RaycastHit hit, travel.magnitude + 0.05f, mask, QueryTriggerInteraction.Ignore))
                    {
                        // Hits on the item itself or on the thrower are ignored. The step keeps
                        // its advanced position, so the path passes through them.
                        if (IsSelfCollider(hit.collider, item, owner)) continue;

                        // With a unit normal, a y above 0.5 means the surface is tilted less than
                        // 60° from flat.
                        bool landedOnGround = hit.normal.y > 0.5f;
                        // Contact is checked first: if the fungus would already break here, the
                        // hit point is the result and no bounce happens.
                        if (elapsed > timeAliveNeeded && velocity.y < yVelocityNeeded)
                        {
                            impactPoint = hit.point;
                            if (doLog) Plugin.Log.LogInfo($"[CFDebug] 预测破裂(接触): impact={impactPoint:F3} elapsed={elapsed:F3} vel={velocity:F3} steps={i} hit={DescribeHit(hit)}");
                            return true;
                        }

                        Vector3 velBefore = velocity;
                        // Material values are averaged. Example: item bounce 0 and surface bounce
                        // 0.4 give a restitution of 0.2.
                        float restitution = (GetItemBounciness(item) + GetHitBounciness(hit.collider)) * 0.5f;
                        float friction = (GetItemFriction(item) + GetHitFriction(hit.collider)) * 0.5f;
                        float normalSpeed = Vector3.Dot(velocity, hit.normal);
                        Vector3 normalVel = normalSpeed * hit.normal;
                        Vector3 tangentialVel = velocity - normalVel;
                        float tangentialSpeed = tangentialVel.magnitude;
                        if (tangentialSpeed > 0.0001f)
                        {
                            // Example: normalSpeed -4 with e 0.2 gives an impact speed of 4.8.
                            // With mu 0.6 the loss is 2.88, which turns a tangential speed of 5
                            // into 2.12. The Min keeps the loss from reversing the slide.
                            float impactSpeed = (1f + restitution) * Mathf.Max(0f, -normalSpeed);
                            float tangentialLoss = Mathf.Min(friction * impactSpeed, tangentialSpeed);
                            tangentialVel -= tangentialVel / tangentialSpeed * tangentialLoss;
                        }

                        // The normal part is reversed and scaled by restitution, while the part
                        // along the surface keeps what friction left.
                        velocity = tangentialVel - restitution * normalVel;
                        // The position is moved off the surface by the radius plus 0.02, so the
                        // next cast does not start inside the collider.
                        pos = hit.point + hit.normal * (itemRadius + 0.02f);
                        bounceCount++;
                        if (doLog)
                            Plugin.Log.LogInfo($"[CFDebug] 预测空中碰撞#{bounceCount}: point={hit.point:F3} normal={hit.normal:F3} e={restitution:F3} mu={friction:F3} radius={itemRadius:F3} velBefore={velBefore:F3} velAfter={velocity:F3} hit={DescribeHit(hit)}");

                        // The item counts as at rest on ground once its speed after the bounce
                        // drops below 0.5 (squared 0.25).
                        if (landedOnGround && velocity.sqrMagnitude < 0.25f)
                        {
                            impactPoint = pos;
                            if (doLog) Plugin.Log.LogInfo($"[CFDebug] 预测停在地面: impact={impactPoint:F3} elapsed={elapsed:F3} steps={i}");
                            return true;
                        }
                        // Caps the simulated bounces at maxBounceCount and returns the last
                        // contact point.
                        if (bounceCount >= maxBounceCount)
                        {
                            impactPoint = hit.point;
                            return true;
                        }
                        continue;
                    }
                }

                // The break rule is checked again after each frame, so a break in mid-air returns
                // the current position.
                if (elapsed > timeAliveNeeded && velocity.y < yVelocityNeeded)
                {
                    impactPoint = pos;
                    if (doLog) Plugin.Log.LogInfo($"[CFDebug] 预测破裂: impact={impactPoint:F3} elapsed={elapsed:F3} vel={velocity:F3} steps={i} bounces={bounceCount}");
                    return true;
                }
                if (pos.y < origin.y - 200f)
                {
                    if (doLog) Plugin.Log.LogInfo($"[CFDebug] 预测超出范围: pos={pos:F3} elapsed={elapsed:F3} steps={i}");
                    return false;
                }
            }

            // Running through all 300 frames without a result gives false.
            if (doLog) Plugin.Log.LogInfo($"[CFDebug] 预测达到最大步数: pos={pos:F3} elapsed={elapsed:F3} vel={velocity:F3}");
            return false;
        }

        private static float GetItemBounciness(Item item)
        {
            return GetItemMaterialValue(item, true);
        }

        private static float GetItemFriction(Item item)
        {
            return GetItemMaterialValue(item, false);
        }

        /// <summary>
        /// Takes the largest value among colliders that have a physics material. Bounciness is
        /// clamped to 0..1 and friction to 0..2. With no material it returns 0 for bounce and 0.6
        /// for friction.
        /// </summary>
        private static float GetItemMaterialValue(Item item, bool bounciness)
        {
            float defaultValue = bounciness ? 0f : 0.6f;
            if (item == null || item.colliders == null) return defaultValue;

            bool found = false;
            float value = 0f;
            for (int i = 0; i < item.colliders.Length; i++)
            {
                Collider col = item.colliders[i];
                if (col == null || col.sharedMaterial == null) continue;
                float candidate = bounciness ? col.sharedMaterial.bounciness : col.sharedMaterial.dynamicFriction;
                if (!found || candidate > value) value = candidate;
                found = true;
            }

            if (!found) return defaultValue;
            return bounciness ? Mathf.Clamp01(value) : Mathf.Clamp(value, 0f, 2f);
        }

        private static float GetHitBounciness(Collider col)
        {
            // A surface without a material counts as non-bouncy, matching the default for the
            // item.
            if (col != null && col.sharedMaterial != null) return Mathf.Clamp01(col.sharedMaterial.bounciness);
            return 0f;
        }

        private static float GetHitFriction(Collider col)
        {
            if (col != null && col.sharedMaterial != null) return Mathf.Clamp(col.sharedMaterial.dynamicFriction, 0f, 2f);
            return 0.6f;
        }

        /// <summary>
        /// Estimates a sweep radius for each enabled solid collider. Sphere and capsule use radius
        /// times the largest absolute scale, and box uses half its smallest side times that scale.
        /// Other shapes use the smallest world-bounds extent. The largest estimate wins. Example:
        /// box (0.4, 0.2, 0.6) at scale 1 gives 0.1. Below 0.02 it becomes 0.12, and the result is
        /// clamped to 0.05..0.3.
        /// </summary>
        private static float GetItemRadius(Item item)
        {
            float radius = 0f;
            if (item != null && item.colliders != null)
            {
                for (int i = 0; i < item.colliders.Length; i++)
                {
                    Collider col = item.colliders[i];
                    if (col == null || col.isTrigger || !col.enabled) continue;

                    Vector3 scale = col.transform.lossyScale;
                    float maxScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                    float candidate;
                    if (col is SphereCollider sphere)
                        candidate = sphere.radius * maxScale;
                    else if (col is CapsuleCollider capsule)
                        candidate = capsule.radius * maxScale;
                    else if (col is BoxCollider box)
                        candidate = Mathf.Min(box.size.x, Mathf.Min(box.size.y, box.size.z)) * 0.5f * maxScale;
                    else
                    {
                        Vector3 extents = col.bounds.extents;
                        candidate = Mathf.Min(extents.x, Mathf.Min(extents.y, extents.z));
                    }

                    if (candidate > radius) radius = candidate;
                }
            }

            if (radius < 0.02f) radius = 0.12f;
            return Mathf.Clamp(radius, 0.05f, 0.3f);
        }

        private static void LogColliders(Item item)
        {
            // The flag is set before logging, so only the first item that gets here is listed.
            if (_collidersLogged || item == null || item.colliders == null) return;
            _collidersLogged = true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"[CFDebug] 物品 {item.name} 碰撞体共 {item.colliders.Length} 个:");
            for (int i = 0; i < item.colliders.Length; i++)
            {
                Collider col = item.colliders[i];
                if (col == null) { sb.Append(" [null]"); continue; }
                string type;
                if (col is SphereCollider s) type = $"Sphere(r={s.radius:F3})";
                else if (col is CapsuleCollider c) type = $"Capsule(r={c.radius:F3},h={c.height:F3},dir={c.direction})";
                else if (col is BoxCollider b) type = $"Box({b.size:F3})";
                else type = col.GetType().Name;
                sb.Append($" #{i}:{col.name}/{type}/trigger={col.isTrigger}/enabled={col.enabled}/scale={col.transform.lossyScale:F3}/extents={col.bounds.extents:F3}");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private static string DescribeHit(RaycastHit hit)
        {
            Collider col = hit.collider;
            if (col == null) return "null";
            PhysicsMaterial mat = col.sharedMaterial;
            float bounce = mat != null ? mat.bounciness : 0f;
            // Material defaults match the fallbacks used in the bounce calculation.
            float friction = mat != null ? mat.dynamicFriction : 0.6f;
            string layer = LayerMask.LayerToName(col.gameObject.layer);
            return $"{col.name}(layer={layer},trigger={col.isTrigger},bounce={bounce:F2},friction={friction:F2})";
        }

        private static bool IsSelfCollider(Collider collider, Item item, Character owner)
        {
            // A null collider is treated as self, so the caller skips it.
            if (collider == null) return true;
            Transform tr = collider.transform;

            if (item != null && (tr == item.transform || tr.IsChildOf(item.transform)))
                return true;
            if (owner != null && (tr == owner.transform || tr.IsChildOf(owner.transform)))
                return true;

            return false;
        }

        private static void CaptureChargeForce(CharacterItems ci)
        {
            if (ci == null) return;
            // Same linear mix of min and max force as in BounceFungusPreviewPatch. Example: min
            // 10, max 30 and charge 0.25 give 15.
            _currentChargeForce = ci.minThrowForce + (ci.maxThrowForce - ci.minThrowForce) * ci.throwChargeLevel;
        }

        private static Vector3 LookToDirection(Vector3 look, Vector3 targetDir)
        {
            if (_lookToDirectionMethod != null)
            {
                object r = _lookToDirectionMethod.Invoke(null, new object[] { look, targetDir });
                if (r is Vector3 v) return v;
            }
            return targetDir;
        }

    }
}
