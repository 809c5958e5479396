/*
 * Clones the held fungus item's prefab into a rigidbody with no network components, throws it with
 * the player's charge, and watches it frame by frame to find where it would break or come to rest.
 * That point is handed to CloudPreviewRenderer. StartGhost reuses or builds the clone through
 * EnsureGhost and CreateGhost, reads the break thresholds from the source CloudFungus by
 * reflection, then calls Launch. Tick must then run every frame with the key state: it advances
 * flight time, extends the trail and calls Finish once a break, rest, fall or timeout condition
 * holds. All state is static and shared, and Clear resets it; if no prefab can be found,
 * _unavailable latches and StartGhost keeps returning false until Dispose.
 */
using System;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using System.Linq;

namespace CloudFungusPrediction
{
    /// <summary>
    /// 物理幽灵预览：克隆蘑菇成为真实刚体（不影响网络），模拟它真实的飞行轨迹，
    /// 在它破裂或最终落地时显示预览。
    /// 松开预览键时：幽灵在 <see cref="Plugin.RemoveGhostDelay"/> 秒后移除，
    /// 即时解析预览在 <see cref="Plugin.RestoreInstantDelay"/> 秒后恢复。
    /// </summary>
    internal static class PhysicsGhostPreview
    {
        /// <summary>
        /// Seconds of flight after which Tick gives up and finishes without showing a preview.
        /// </summary>
        private const float MaxFlightTime = 8f;
        /// <summary>
        /// Speed below which the ghost counts as resting; Tick compares it squared (0.36) against
        /// the velocity's sqrMagnitude.
        /// </summary>
        private const float RestSpeed = 0.6f;
        /// <summary>
        /// Seconds the ghost must stay continuously below RestSpeed, after the break time has
        /// passed, before its position is used as the landing point.
        /// </summary>
        private const float RestHoldTime = 0.3f;
        /// <summary>
        /// Cap on LineRenderer positions. Once it is reached, every second point is dropped to make
        /// room, so the trail still reaches the finish point.
        /// </summary>
        private const int MaxTrailPoints = 512;

        /// <summary>
        /// Used for the LineRenderer's start and end colors and also as the material tint.
        /// </summary>
        private static readonly Color TrailColor = new Color(0.35f, 0.90f, 1f, 0.9f);

        /// <summary>
        /// Null when CloudFungus has no such public instance field, in which case StartGhost falls
        /// back to 0.5 seconds.
        /// </summary>
        private static readonly FieldInfo _timeAliveNeededField =
            typeof(CloudFungus).GetField("timeAliveNeeded",
                BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Null when the field is missing, in which case StartGhost falls back to -1.
        /// </summary>
        private static readonly FieldInfo _yVelocityNeededField =
            typeof(CloudFungus).GetField("yVelocityNeeded",
                BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// The cloned object; null means no ghost exists, which IsActive and Tick both check.
        /// </summary>
        private static GameObject _ghost;
        private static Rigidbody _rig;
        private static Item _sourceItem;
        private static CloudFungus _sourceFungus;
        /// <summary>
        /// Break prefab and thresholds are copied from the fungus on every StartGhost, and Clear
        /// puts the thresholds back to 0.5 and -1.
        /// </summary>
        private static GameObject _breakPrefab;
        private static float _breakTime = 0.5f;
        private static float _breakYVel = -1f;
        /// <summary>
        /// Launch height, used by Tick to detect a ghost that has fallen 1500 units below where it
        /// was thrown.
        /// </summary>
        private static float _launchOriginY;
        private static float _flightTime;
        /// <summary>
        /// Accumulates time spent below RestSpeed and drops back to zero as soon as the ghost
        /// speeds up again.
        /// </summary>
        private static float _restTime;
        /// <summary>
        /// Set by Finish so that Tick stops advancing the ghost, and cleared again by the next
        /// Launch.
        /// </summary>
        private static bool _finished;
        private static bool _unavailable;
        private static bool _unavailableLogged;
        /// <summary>
        /// Counts Tick frames since the last StartGhost so that the state is logged only every 15th
        /// frame.
        /// </summary>
        private static int _diagFrame;
        /// <summary>
        /// Reset only by Dispose; it limits which launches are logged and whether CreateGhost logs
        /// its summary.
        /// </summary>
        private static int _launchCount;
        private static LineRenderer _trail;
        /// <summary>
        /// Number of trail points in use, kept equal to the LineRenderer's positionCount while a
        /// trail is shown.
        /// </summary>
        private static int _trailPoints;

        /// <summary>幽灵当前是否存在（飞行中，或飞行/静止结束后仍等待延迟移除）。供补丁避免重置计时起点。</summary>
        public static bool IsActive => _ghost != null;

        /// <summary>幽灵当前是否处于活动预览期，即持键中或松开后在 <see cref="Plugin.RestoreInstantDelay"/> 延迟内。供补丁抑制即时解析预览。</summary>
        public static bool IsSuppressingInstant
        {
            // Checks in order: no ghost gives false, a disabled or unbound option gives false, a
            // held key gives true, and otherwise the result depends on elapsed release time. For
            // example, with a delay of 2 and release at t=10, it suppresses until t reaches 12.
            get
            {
                if (_ghost == null)
                {
                    return false;
                }
                if (Plugin.HideInstantWhilePreviewing == null || !Plugin.HideInstantWhilePreviewing.Value)
                {
                    return false;
                }
                if (_releaseTime < 0f)
                {
                    return true; // 仍按住预览键
                }
                return Time.time - _releaseTime < RestoreInstantDelayValue;
            }
        }

        // 松开预览键后计时起算时间，负值=持键中尚未松开；
        // Remove Ghost Delay 超时后移除幽灵，Restore Instant Delay 超时后恢复即时解析预览。
        private static float _releaseTime = -1f;

        /// <summary>
        /// Negative config values are clamped to 0, and 0 is also used when the config entry has
        /// not been bound yet.
        /// </summary>
        private static float RemoveGhostDelayValue =>
            Plugin.RemoveGhostDelay == null ? 0f : Mathf.Max(0f, Plugin.RemoveGhostDelay.Value);

        private static float RestoreInstantDelayValue =>
            Plugin.RestoreInstantDelay == null ? 0f : Mathf.Max(0f, Plugin.RestoreInstantDelay.Value);

        /// <summary>按住预览键时，启动物理幽灵预览。</summary>
        public static bool StartGhost(Item item, CloudFungus fungus, Vector3 lookDir, float chargeForce)
        {
            // After a failed prefab lookup, no further attempt is made until Dispose clears the
            // latch.
            if (_unavailable)
            {
                return false;
            }
            if (item == null || fungus == null)
            {
                return false;
            }
            // The existing clone is kept for the same item and fungus; a different item or fungus
            // rebuilds it from scratch.
            if (!EnsureGhost(item, fungus))
            {
                return false;
            }
            if (_ghost == null || _rig == null)
            {
                return false;
            }

            // Read fresh on each start, so every launch uses the current values of that fungus
            // instance.
            _breakPrefab = fungus.instantiateOnBreak;
            _breakTime = (float)(_timeAliveNeededField?.GetValue(fungus) ?? 0.5f);
            _breakYVel = (float)(_yVelocityNeededField?.GetValue(fungus) ?? -1f);

            // Normalizing lets chargeForce alone set the speed; Launch restarts the flight even if
            // the ghost is already in the air.
            lookDir.Normalize();
            _diagFrame = 0;
            Launch(item, lookDir, chargeForce);
            return true;
        }

        /// <summary>每帧检查预览键状态并推进幽灵。</summary>
        public static void Tick(bool keyHeld)
        {
            if (_ghost == null || _rig == null)
            {
                return;
            }

            // Releasing the key does not stop the ghost at once; it stays until RemoveGhostDelay
            // has passed since the first released frame.
            if (!keyHeld)
            {
                // 第一次检测到松开时标记时间，让幽灵在延迟期间保持可见，延迟后再移除。
                if (_releaseTime < 0f)
                {
                    _releaseTime = Time.time;
                    Plugin.Log.LogInfo($"[CFGhost] 松开预览键: 已发射 {_launchCount} 次，本次飞行 {_flightTime:F2}s，{RemoveGhostDelayValue:F2}s 后移除幽灵");
                }
                // With a delay of 0, the ghost is removed on the very first frame the key is seen
                // released.
                if (Time.time - _releaseTime >= RemoveGhostDelayValue)
                {
                    StopGhost("松开预览键");
                }
                return;
            }
            // Pressing the key again within the delay cancels the pending removal, but it does not
            // relaunch the ghost.
            _releaseTime = -1f;

            // After Finish, the ghost stays where it stopped until the key is released.
            if (_finished)
            {
                return;
            }

            _diagFrame++;
            _flightTime += Time.deltaTime;

            // Each frame's position is added to the trail before any end condition is checked, so
            // the trail includes the final frame.
            var pos = _ghost.transform.position;
            var vel = _rig.linearVelocity;
            AppendTrail(pos);
            if (_diagFrame % 15 == 0)
            {
                Plugin.Log.LogInfo($"[CFGhost] 状态: t={_flightTime:F2}s pos={pos:F3} vel={vel:F3} active={_ghost.activeSelf} sleeping={_rig.IsSleeping()} rest={_restTime:F2}");
            }

            // 掉出世界兜底
            if (pos.y < _launchOriginY - 1500f)
            {
                // A ghost that has fallen more than 1500 units below its launch height is treated
                // as lost, and no preview is shown.
                Finish(pos, false);
                return;
            }

            // This gates both the break check and the rest check; with timeAliveNeeded 0.5, a
            // ghost that is already falling fast at t=0.4 does not break yet.
            bool pastBreakTime = _flightTime > _breakTime;

            // 破裂条件：过了 timeAliveNeeded 且向下速度大于 yVelocityNeeded。
            if (pastBreakTime && vel.y < _breakYVel)
            {
                // With the default threshold of -1, the ghost breaks once it moves downward faster
                // than 1 unit per second after the break time.
                Finish(pos, true);
                return;
            }

            // 落地兜底：速度足够低、静止一小段时间后直接作为预览落点。
            if (vel.sqrMagnitude < RestSpeed * RestSpeed)
            {
                // Rest time is only counted here, so a single faster frame resets it through the
                // else branch.
                _restTime += Time.deltaTime;

                if (pastBreakTime && _restTime >= RestHoldTime)
                {
                    Plugin.Log.LogInfo($"[CFGhost] 幽灵低速静止 {_restTime:F2}s 于 {pos:F3}，作为落点兜底（游戏里此处不会立刻破裂）");
                    Finish(pos, true);
                    return;
                }
            }
            else
            {
                _restTime = 0f;
            }

            // 飞行超时兜底
            if (_flightTime > MaxFlightTime)
            {
                // Reached only if neither the break nor the rest condition ended the flight
                // earlier in the same frame.
                Plugin.Log.LogInfo($"[CFGhost] 幽灵飞行超过 {MaxFlightTime:F0}s 仍未破裂，本次不给预览");
                Finish(pos, false);
            }
        }

        /// <summary>停止预览：销毁幽灵与轨迹（可重复安全调用）。</summary>
        public static void StopGhost(string reason = null)
        {
            // The log is written only when a ghost exists, but Clear and ClearGhostPrediction run
            // every time.
            if (_ghost != null)
            {
                Plugin.Log.LogInfo($"[CFGhost] 取消预览（{reason ?? "未说明"}）: 已发射 {_launchCount} 次，本次飞行 {_flightTime:F2}s");
            }
            Clear();
            CloudPreviewRenderer.ClearGhostPrediction();
        }

        /// <summary>插件卸载时释放资源。</summary>
        public static void Dispose()
        {
            // Clear only hides the trail, so Dispose also destroys its object; the latches and
            // counters are reset so that a later StartGhost tries the prefab again.
            StopGhost("插件卸载");
            if (_trail != null)
            {
                UnityEngine.Object.Destroy(_trail.gameObject);
                _trail = null;
            }
            _unavailable = false;
            _unavailableLogged = false;
            _launchCount = 0;
            _diagFrame = 0;
        }

        private static void Clear()
        {
            // The trail is hidden and emptied but kept for reuse. Resetting _releaseTime to -1
            // makes the next ghost start as if the key were held.
            EndTrail();
            if (_ghost != null)
            {
                UnityEngine.Object.Destroy(_ghost);
            }
            _ghost = null;
            _rig = null;
            _sourceItem = null;
            _sourceFungus = null;
            _breakPrefab = null;
            _breakTime = 0.5f;
            _breakYVel = -1f;
            _launchOriginY = 0f;
            _flightTime = 0f;
            _restTime = 0f;
            _finished = false;
            _releaseTime = -1f;
        }

        private static bool EnsureGhost(Item item, CloudFungus fungus)
        {
            // The ghost is matched to its source by reference for both the item and the fungus.
            if (_ghost != null && _sourceItem == item && _sourceFungus == fungus)
            {
                return true;
            }

            // Any previous ghost is destroyed before a new one is built.
            Clear();
            if (!CreateGhost(item, fungus))
            {
                return false;
            }

            _sourceItem = item;
            _sourceFungus = fungus;
            return true;
        }

        private static bool CreateGhost(Item item, CloudFungus fungus)
        {
            var prefab = FindPrefab(item);
            if (prefab == null)
            {
                return Unavailable("找不到物品 prefab（Resources.Load(\"0_Items/" + PrefabNameOf(item) + "\") 失败）");
            }

            // The clone is parented under the shared preview root.
            var go = UnityEngine.Object.Instantiate(prefab, CloudPreviewRoot.Root);
            if (go == null)
            {
                return Unavailable("克隆 prefab 失败");
            }
            go.name = "CloudFungusPhysicsGhost";

            // 移除所有 PhotonView，幽灵不参与网络同步。
            foreach (var pv in go.GetComponentsInChildren<PhotonView>(true))
            {
                // DestroyImmediate removes these components at once, so the
                // GetComponentsInChildren calls below no longer return them.
                UnityEngine.Object.DestroyImmediate(pv);
            }
            // 移除 Photon 清理助手。
            foreach (var helper in go.GetComponentsInChildren<Peak.PhotonCleanupHelper>(true))
            {
                UnityEngine.Object.DestroyImmediate(helper);
            }
            // 禁用所有 MonoBehaviour（CloudFungus / Item / SFX 等都不是预览需要的）。
            foreach (var comp in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (comp != null)
                {
                    // The remaining scripts on the clone, including the fungus and item behaviour,
                    // are disabled so that only physics moves it.
                    comp.enabled = false;
                }
            }

            // 保留碰撞器为可用状态。
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are forced on and made solid so that the clone bounces and lands
                // against geometry instead of passing through.
                col.enabled = true;
                col.isTrigger = false;
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
            }

            var rig = go.GetComponent<Rigidbody>();
            if (rig == null)
            {
                rig = go.AddComponent<Rigidbody>();
            }
            // Mass, and damping when the item has its own rigidbody, are copied so the clone
            // responds to forces like the real item.
            rig.mass = item.mass;
            rig.useGravity = true;
            // The rigidbody stays kinematic until Launch places the clone and releases it.
            rig.isKinematic = true; // 发射前保持运动学状态
            rig.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps a fast throw from tunnelling through thin
            // colliders between physics steps.
            rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (item.rig != null)
            {
                rig.linearDamping = item.rig.linearDamping;
                rig.angularDamping = item.rig.angularDamping;
                rig.maxAngularVelocity = item.rig.maxAngularVelocity;
                rig.centerOfMass = item.rig.centerOfMass;
            }
            // 只与 Terrain、Map、Default 层碰撞，排除其他所有层。
            var groundMask = LayerMask.GetMask("Terrain", "Map", "Default");
            rig.excludeLayers = ~groundMask;

            // The clone also stays inactive until Launch, so it is not seen at the prefab's spawn
            // position.
            go.transform.localScale = item.transform.localScale;
            go.SetActive(false);
            // A transparency of 0.85 is used when the config entry is not bound.
            CloudPreviewRenderer.ApplyTransparency(go, Plugin.GhostTransparency != null ? Plugin.GhostTransparency.Value : 0.85f);

            _ghost = go;
            _rig = rig;

            // Logged only for a ghost built before any launch in this session.
            if (_launchCount == 0)
            {
                Plugin.Log.LogInfo($"[CFGhost] 已创建物理幽灵: prefab={prefab.name} mass={rig.mass:F3} colliders={go.GetComponentsInChildren<Collider>(true).Length} renderers={go.GetComponentsInChildren<Renderer>(true).Length} scale={go.transform.localScale} excludeLayers={(int)rig.excludeLayers}");
            }
            return true;
        }

        private static void Launch(Item item, Vector3 lookDir, float chargeForce)
        {
            if (_ghost == null || _rig == null)
            {
                return;
            }

            // The throw starts from the held item's current position and rotation.
            var origin = item.transform.position;
            var rot = item.transform.rotation;
            _launchOriginY = origin.y;

            _ghost.transform.SetPositionAndRotation(origin, rot);
            _ghost.SetActive(true);

            // Collisions are enabled and the body made non-kinematic before the velocities are
            // set, so they take effect in the simulation.
            _rig.isKinematic = false;
            _rig.detectCollisions = true; 
            _rig.WakeUp();
            // For example, lookDir (0,0,1), chargeForce 20, throwForceMultiplier 1 and a still
            // item give (0,0,10); the item's own velocity is added when it has a rigidbody.
            _rig.linearVelocity = lookDir * chargeForce * 0.5f * item.throwForceMultiplier
                + (item.rig != null ? item.rig.linearVelocity : Vector3.zero);
            // Spin is about the axis perpendicular to the look direction and up; lookDir (0,0,1)
            // with chargeForce 20 gives (-10,0,0), and looking straight up gives no spin.
            _rig.angularVelocity = Vector3.Cross(lookDir, Vector3.up) * chargeForce * 0.5f;

            _flightTime = 0f;
            _restTime = 0f;
            _finished = false;
            _launchCount++;

            // Any previous ghost prediction is dropped here, so a relaunch never shows a stale
            // landing point.
            BeginTrail(origin);
            // 发射时丢弃旧的幽灵预测
            CloudPreviewRenderer.ClearGhostPrediction();

            // Logs the first five launches and then every 30th launch.
            if (_launchCount <= 5 || _launchCount % 30 == 0)
            {
                Plugin.Log.LogInfo($"[CFGhost] 发射#{_launchCount}: origin={origin:F3} dir={lookDir:F3} force={chargeForce:F3} vel={_rig.linearVelocity:F3}");
            }
        }

        // 在终点停下幽灵；showPreview 为 true 时显示落点预览，否则隐藏幽灵。
        private static void Finish(Vector3 pos, bool showPreview)
        {
            // Setting _finished first stops Tick from processing later frames, and the end point
            // is added so the trail reaches it.
            _finished = true;
            AppendTrail(pos);
            if (_rig != null)
            {
                // Freezing the ghost and turning off collisions keeps it fixed at the end point
                // while it waits to be removed.
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
                _rig.isKinematic = true;
                _rig.detectCollisions = false;
            }

            if (showPreview)
            {
                if (_ghost != null)
                {
                    _ghost.transform.position = pos;
                }
                // The ghost's stop point and the fungus's break prefab are handed to the renderer
                // to draw the result.
                CloudPreviewRenderer.ShowGhostPrediction(pos, _breakPrefab);
                Plugin.Log.LogInfo($"[CFGhost] 幽灵破裂/落点: {pos:F3}（发射#{_launchCount}，飞行 {_flightTime:F3}s）");
            }
            else
            {
                if (_ghost != null)
                {
                    _ghost.SetActive(false); // 没有预览目标则隐藏幽灵，避免浮在空中
                }
            }
        }

        private static void BeginTrail(Vector3 origin)
        {
            EnsureTrail();
            if (_trail == null)
            {
                return;
            }
            _trail.gameObject.SetActive(true);
            // Restarts the trail with just the launch point, discarding any points from the
            // previous flight.
            _trail.positionCount = 1;
            _trail.SetPosition(0, origin);
            _trailPoints = 1;
        }

        private static void AppendTrail(Vector3 pos)
        {
            if (_trail == null || !_trail.gameObject.activeSelf)
            {
                return;
            }
            // At 512 points, the points at even indices 0, 2, …, 510 are moved to indices 0–255,
            // point 511 is dropped, and the count becomes 256. The start is kept, and the new
            // point then lands at index 256.
            if (_trailPoints >= MaxTrailPoints)
            {
                for (int i = 1; i < (_trailPoints + 1) / 2; i++) _trail.SetPosition(i, _trail.GetPosition(2 * i));
                _trailPoints = (_trailPoints + 1) / 2;
            }
            // positionCount must be raised before SetPosition can write to the new last index.
            _trail.positionCount = _trailPoints + 1;
            _trail.SetPosition(_trailPoints, pos);
            _trailPoints++;
        }

        private static void EndTrail()
        {
            if (_trail == null)
            {
                return;
            }
            // The trail is hidden and emptied without being destroyed, so EnsureTrail can reuse
            // it.
            _trail.gameObject.SetActive(false);
            _trail.positionCount = 0;
            _trailPoints = 0;
        }

        private static void EnsureTrail()
        {
            if (_trail != null)
            {
                return;
            }
            // Created once and reused for every later flight until Dispose destroys it.
            var go = new GameObject("CloudFungusGhostTrail");
            go.transform.SetParent(CloudPreviewRoot.Root, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 0;
            line.startWidth = 0.08f;
            line.endWidth = 0.08f;
            line.numCapVertices = 2;
            line.numCornerVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startColor = TrailColor;
            line.endColor = TrailColor;
            // View alignment turns the line's width toward the camera.
            line.alignment = LineAlignment.View;

            var material = CreateTrailMaterial();
            // When no candidate shader exists, the LineRenderer keeps its default material.
            if (material != null)
            {
                line.material = material;
            }

            go.SetActive(false);
            _trail = line;
            _trailPoints = 0;
        }

        private static Material CreateTrailMaterial()
        {
            // 按顺序尝试候选着色器，取第一个可用的。
            string[] candidates =
            {
                "Sprites/Default",
                "UI/Default",
                "Universal Render Pipeline/Unlit",
                "Unlit/Color",
                "Legacy Shaders/Particles/Alpha Blended Premultiply",
            };
            // Shader.Find returns null for shaders that are not available, so the first candidate
            // found is used.
            for (int i = 0; i < candidates.Length; i++)
            {
                var shader = Shader.Find(candidates[i]);
                if (shader == null)
                {
                    continue;
                }
                var material = new Material(shader);
                // Whichever color property the shader exposes is set: _Color for the built-in
                // shaders or _BaseColor for URP.
                if (material.HasProperty("_Color"))
                {
                    material.color = TrailColor;
                }
                if (material.HasProperty("_BaseColor"))
                {
                    material.SetColor("_BaseColor", TrailColor);
                }
                Plugin.Log.LogInfo($"[CFGhost] 轨迹线着色器: {candidates[i]}");
                return material;
            }
            Plugin.Log.LogWarning("[CFGhost] 找不到可用的轨迹线着色器，轨迹线可能看不见");
            return null;
        }

        /// <summary>
        /// Tries the "0_Items/" path first and then the bare name, rejecting any prefab without a
        /// CloudFungus component.
        /// </summary>
        private static GameObject FindPrefab(Item item)
        {
            var prefabName = PrefabNameOf(item);
            var prefab = Resources.Load<GameObject>("0_Items/" + prefabName);
            if (prefab != null && prefab.GetComponent<CloudFungus>() != null)
            {
                return prefab;
            }
            prefab = Resources.Load<GameObject>(prefabName);
            if (prefab != null && prefab.GetComponent<CloudFungus>() != null)
            {
                return prefab;
            }
            return null;
        }

        private static string PrefabNameOf(Item item)
        {
            if (item == null)
            {
                return null;
            }
            // Strips Unity's "(Clone)" suffix so the runtime instance name matches the resource
            // name.
            var name = item.gameObject.name;
            if (name.EndsWith("(Clone)"))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }
            return name;
        }

        /// <summary>
        /// The latch is set on every call, but the warning is logged only once until Dispose resets
        /// both flags.
        /// </summary>
        private static bool Unavailable(string reason)
        {
            _unavailable = true;
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                Plugin.Log.LogWarning($"[CFGhost] 物理幽灵不可用（{reason}），按键预览本次不生效");
            }
            return false;
        }
    }
}
