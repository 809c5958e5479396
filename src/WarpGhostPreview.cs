/*
 * Runs a physical ghost preview: a copy of the item's prefab, with networking removed and scripts
 * disabled, flies under Unity physics, and its own collisions decide whether a warp would happen.
 * WarpGhostProbe on the ghost records contacts in a static list, which Tick drains each frame
 * while the warp window is open. StartGhost creates or reuses the ghost and launches it. Tick
 * records flight time and the path until a warp, rest, fall-out or timeout calls Finish, which
 * hands the path to WarpFungusPreviewRenderer. Releasing the key removes the ghost after a set
 * delay, and while the ghost exists IsActive keeps the charge-time patch from drawing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace CloudFungusPrediction
{
    /// <summary>
    /// 物理幽灵探头：贴在幽灵上，记录它的每一次碰撞，供传送判定使用。
    /// </summary>
    public class WarpGhostProbe : MonoBehaviour
    {
        /// <summary>
        /// One contact: the other object's layer (-1 without a GameObject), the first contact's
        /// point and normal, the relative speed, and Time.time.
        /// </summary>
        public struct Hit
        {
            public int Layer;
            public Vector3 Point;
            public Vector3 Normal;
            public float Speed;
            public float Time;
        }

        /// <summary>
        /// Static, so it acts as the current ghost's hit queue; it is emptied by TryConsumeWarp,
        /// Launch, Clear and OnDisable.
        /// </summary>
        public static readonly List<Hit> Hits = new List<Hit>(8);

        private void OnCollisionEnter(Collision collision)
        {
            if (collision == null)
            {
                return;
            }
            ContactPoint[] contacts = collision.contacts;
            if (contacts == null || contacts.Length == 0)
            {
                return;
            }
            // Capped at 64; later hits are dropped until the list is cleared.
            if (Hits.Count >= 64)
            {
                return;
            }
            // Only the first contact is kept; its timestamp is later compared with the launch
            // time.
            Hits.Add(new Hit
            {
                Layer = collision.gameObject != null ? collision.gameObject.layer : -1,
                Point = contacts[0].point,
                Normal = contacts[0].normal,
                Speed = collision.relativeVelocity.magnitude,
                Time = Time.time
            });
        }

        /// <summary>
        /// Runs when the ghost is hidden or destroyed, discarding stale contacts.
        /// </summary>
        private void OnDisable()
        {
            Hits.Clear();
        }
    }

    /// <summary>
    /// 按键预览：克隆真实菇生成一个物理幽灵（保留 Collider/Rigidbody/渲染，关闭脚本），
    /// 按真实投掷参数发射，由它自己的碰撞来判定传送；满足传送条件就在撞击点停下并标出落点
    /// （落点 = 撞击点 + 法线 × 外移距离），否则飞到静止或超时后结束；
    /// 松开预览键后延迟移除幽灵。轨迹实时画成线。
    /// </summary>
    internal static class WarpGhostPreview
    {
        // ---------- 运行时状态 ----------

        private static GameObject _ghost;
        /// <summary>
        /// The ghost's Rigidbody; set together with _ghost by CreateGhost and nulled together with
        /// it by Clear.
        /// </summary>
        private static Rigidbody _rig;
        /// <summary>幽灵取自的真实菇及其曲迁参数，用于换发时判断能否复用幽灵</summary>
        private static Item _sourceItem;
        private static WarpOnThrow _sourceWarp;
        /// <summary>
        /// Warp values copied from the WarpOnThrow on each StartGhost, so a reused ghost still
        /// tests against the current values.
        /// </summary>
        private static float _minVelocity;
        private static float _minTime;
        private static float _maxTime;
        private static float _moveAway;
        /// <summary>
        /// Launch height feeds the fall-out check; launch time turns hit timestamps into flight
        /// time.
        /// </summary>
        private static float _launchOriginY;
        private static float _launchTime;
        /// <summary>
        /// Sums Time.deltaTime only while Tick tracks the shot, so it can differ from the hit time
        /// minus _launchTime used by TryConsumeWarp.
        /// </summary>
        private static float _flightTime;
        /// <summary>
        /// Time spent in a row below RestSpeed; reset when the ghost speeds up.
        /// </summary>
        private static float _restTime;
        /// <summary>
        /// _finished halts tracking until the next Launch, _windowClosed stops warp tests past
        /// maxTime, _warped marks a predicted warp.
        /// </summary>
        private static bool _finished;
        private static bool _windowClosed;
        private static bool _warped;
        /// <summary>
        /// Set when the prefab cannot be found or cloned; blocks every StartGhost until Dispose,
        /// and _unavailableLogged keeps the warning to one line.
        /// </summary>
        private static bool _unavailable;
        private static bool _unavailableLogged;
        /// <summary>
        /// Used only for log throttling; _diagFrame resets per launch, _launchCount only in
        /// Dispose.
        /// </summary>
        private static int _diagFrame;
        private static int _launchCount;

        private static Vector3 _warpPoint;
        /// <summary>
        /// AppendPath thins the list before it passes MaxPathPoints, so it never holds more than
        /// that.
        /// </summary>
        private static readonly List<Vector3> _path = new List<Vector3>(MaxPathPoints);

        /// <summary>
        /// Stays true after a shot finishes, until the ghost is removed.
        /// </summary>
        public static bool IsActive
        {
            get { return _ghost != null; }
        }

        private static float RemoveGhostDelayValue
        {
            get
            {
                // A missing setting means no delay, and a negative value is clamped to zero.
                return Plugin.RemoveGhostDelay != null ? Mathf.Max(0f, Plugin.RemoveGhostDelay.Value) : 0f;
            }
        }

        // ---------- 生命周期 ----------

        /// <summary>开始/换发一发幽灵：创建（或复用）物理幽灵并立刻按真实参数发射。</summary>
        public static bool StartGhost(Item item, WarpOnThrow warp, Vector3 lookDir, float chargeForce)
        {
            if (_unavailable)
            {
                return false;
            }
            if (item == null || warp == null)
            {
                return false;
            }
            // The ghost is reused only for the same Item and WarpOnThrow; otherwise it is
            // destroyed and rebuilt.
            if (!EnsureGhost(item, warp))
            {
                return false;
            }
            if (_ghost == null || _rig == null)
            {
                return false;
            }

            _minVelocity = warp.minVelocity;
            _minTime = warp.minTime;
            _maxTime = warp.maxTime;
            _moveAway = warp.moveAwayFromWallDistance;
            // 每次换发都重置诊断计数
            lookDir.Normalize();
            _diagFrame = 0;
            // Launch resets position, velocity and per-shot state, so each StartGhost fires again
            // from the item.
            Launch(item, lookDir, chargeForce);
            return true;
        }

        /// <summary>每帧调用。keyHeld=true 表示预览键仍按着；松键后经过移除延迟即移除幽灵。</summary>
        public static void Tick(bool keyHeld)
        {
            if (_ghost == null || _rig == null)
            {
                return;
            }

            // The first released frame records the time, and the ghost is removed once the delay
            // passes; e.g. a 1.5 s delay keeps it shown 1.5 s after release.
            if (!keyHeld)
            {
                // 松开预览键：记录松开时刻，到达延迟后移除幽灵
                if (_releaseTime < 0f)
                {
                    _releaseTime = Time.time;
                    Plugin.Log.LogInfo(string.Format("[WFGhost] 松开预览键: 已发射 {0} 次，本次飞行 {1:F2}s，{2:F2}s 后移除幽灵",
                        _launchCount, _flightTime, RemoveGhostDelayValue));
                }
                if (Time.time - _releaseTime >= RemoveGhostDelayValue)
                {
                    StopGhost("松开预览键");
                }
                return;
            }

            // Holding the key again cancels a pending removal.
            _releaseTime = -1f;

            // After Finish, the ghost and line stay as they are until the next launch or release.
            if (_finished)
            {
                // 本次飞行已结束，等待下一次发射
                return;
            }

            // 幽灵由物理引擎驱动，这里只累计飞行时间并记录轨迹
            _diagFrame++;
            // Physics moves the ghost; here only frame time is summed and one path point is added
            // per frame.
            _flightTime += Time.deltaTime;
            Vector3 pos = _ghost.transform.position;
            Vector3 vel = _rig.linearVelocity;
            AppendPath(pos);
            // Logs state every 15 frames of the current shot.
            if (_diagFrame % 15 == 0)
            {
                Plugin.Log.LogInfo(string.Format("[WFGhost] 状态: t={0:F2}s pos={1:F3} vel={2:F3} 已判定传送={3}",
                    _flightTime, pos, vel, _warped));
            }

            // 兜底：飞出地图下方判失败
            if (pos.y < _launchOriginY - 1500f)
            {
                // A drop of 1500 units below the launch height ends the shot without a warp.
                Finish(false);
                return;
            }

            // Warp tests run only until maxTime; the ghost keeps flying afterward, so the line
            // shows where it ends up.
            if (!_windowClosed)
            {
                // 传送判定：地形层（terrainMapMask）+ 撞击速度 > minVelocity + 飞行时间 ∈ (minTime, maxTime)
                Vector3 warpDest;
                // Every hit recorded since the last frame is judged once and then dropped.
                if (TryConsumeWarp(out warpDest))
                {
                    _warpPoint = warpDest;
                    _warped = true;
                    Plugin.Log.LogInfo(string.Format("[WFGhost] 传送触发: 撞击点={0:F3} 传送落点={1:F3}（发射#{2}，飞行 {3:F3}s）",
                        pos, warpDest, _launchCount, _flightTime));
                    Finish(true);
                    return;
                }

                // 超过 maxTime 后不再判定传送
                if (_flightTime >= _maxTime)
                {
                    _windowClosed = true;
                    Plugin.Log.LogInfo(string.Format("[WFGhost] 已超过 maxTime={0:F2}s，本次投掷不会再传送；继续飞到停止，只显示轨迹",
                        _maxTime));
                }
            }

            // 速度持续低于阈值即视为静止
            if (vel.sqrMagnitude < RestSpeed * RestSpeed)
            {
                // Speed must stay under 0.6 for 0.3 s in a row; at 60 fps that is about 18 frames,
                // and one faster frame starts the count over.
                _restTime += Time.deltaTime;
                if (_restTime >= RestHoldTime)
                {
                    Plugin.Log.LogInfo(string.Format("[WFGhost] 幽灵静止于 {0:F3}，本次结束预览", pos));
                    Finish(false);
                    return;
                }
            }
            else
            {
                _restTime = 0f;
            }

            // 兜底：飞行超过上限
            if (_flightTime > MaxFlightTime)
            {
                // The 8 s cap ends a shot that neither warps nor comes to rest.
                Plugin.Log.LogInfo(string.Format("[WFGhost] 幽灵飞行超过 {0:F0}s，本次结束预览", MaxFlightTime));
                Finish(false);
            }
        }

        /// <summary>取消预览并清理。</summary>
        public static void StopGhost(string reason = null)
        {
            // The log needs a ghost, but the ghost state and the shared renderer are cleared
            // either way.
            if (_ghost != null)
            {
                Plugin.Log.LogInfo(string.Format("[WFGhost] 取消预览（{0}）: 已发射 {1} 次，本次飞行 {2:F2}s",
                    reason ?? "未说明", _launchCount, _flightTime));
            }
            Clear();
            WarpFungusPreviewRenderer.Clear();
        }

        public static void Dispose()
        {
            // Beyond StopGhost, this clears the unavailable flag and counters, so a later
            // StartGhost tries building again.
            StopGhost("插件卸载");
            _unavailable = false;
            _unavailableLogged = false;
            _launchCount = 0;
            _diagFrame = 0;
        }

        // ---------- 传送判定 ----------

        private static bool TryConsumeWarp(out Vector3 destination)
        {
            // Takes the first hit that passes every test, in arrival order; the list is emptied
            // either way.
            destination = Vector3.zero;
            List<WarpGhostProbe.Hit> hits = WarpGhostProbe.Hits;
            if (hits.Count == 0)
            {
                return false;
            }

            int terrainMask = HelperFunctions.terrainMapMask;
            for (int i = 0; i < hits.Count; i++)
            {
                WarpGhostProbe.Hit hit = hits[i];
                // Tests run in order: terrain layer, speed strictly above minVelocity, flight time
                // strictly inside (minTime, maxTime); e.g. with minTime 0.2 a hit at exactly 0.2 s
                // fails.
                if ((terrainMask & (1 << hit.Layer)) == 0)
                {
                    continue;
                }
                if (hit.Speed <= _minVelocity)
                {
                    continue;
                }
                // Flight time at impact comes from timestamps, not from _flightTime.
                float t = hit.Time - _launchTime;
                if (t <= _minTime || t >= _maxTime)
                {
                    continue;
                }
                // The same rule as the charge-time prediction: contact point pushed along the
                // normal.
                destination = hit.Point + hit.Normal * _moveAway;
                hits.Clear();
                return true;
            }

            hits.Clear();
            return false;
        }

        /// <summary>
        /// Destroy takes effect later in the frame, but the fields are nulled at once, so IsActive
        /// turns false immediately; _unavailable and the counters are kept.
        /// </summary>
        private static void Clear()
        {
            WarpGhostProbe.Hits.Clear();
            if (_ghost != null)
            {
                UnityEngine.Object.Destroy(_ghost);
            }
            _ghost = null;
            _rig = null;
            _sourceItem = null;
            _sourceWarp = null;
            _launchOriginY = 0f;
            _launchTime = 0f;
            _flightTime = 0f;
            _restTime = 0f;
            _finished = false;
            _windowClosed = false;
            _warped = false;
            _warpPoint = Vector3.zero;
            _path.Clear();
            _releaseTime = -1f;
        }

        // ---------- 幽灵构建 ----------

        private static bool EnsureGhost(Item item, WarpOnThrow warp)
        {
            // A failed build after Clear leaves no ghost at all.
            if (_ghost != null && _sourceItem == item && _sourceWarp == warp)
            {
                return true;
            }

            Clear();
            if (!CreateGhost(item, warp))
            {
                return false;
            }
            _sourceItem = item;
            _sourceWarp = warp;
            return true;
        }

        /// <summary>
        /// 从真实曲迁菇的 prefab 克隆一份物理幽灵：移除 PhotonView/PhotonCleanupHelper，
        /// 关掉全部 MonoBehaviour，挂上碰撞探头，保留 Collider、Rigidbody 和渲染，
        /// 只当一个会飞会碰的物体用。
        /// </summary>
        private static bool CreateGhost(Item item, WarpOnThrow warp)
        {
            GameObject prefab = FindPrefab(item);
            if (prefab == null)
            {
                // A missing prefab disables the ghost preview until Dispose.
                return Unavailable("找不到物品 prefab（Resources.Load(\"0_Items/" + PrefabNameOf(item) + "\") 失败）");
            }

            GameObject ghostGo = UnityEngine.Object.Instantiate<GameObject>(prefab, CloudPreviewRoot.Root);
            if (ghostGo == null)
            {
                return Unavailable("克隆 prefab 失败");
            }
            ghostGo.name = "WarpFungusPhysicsGhost";

            // 移除联机组件
            PhotonView[] photonViews = ghostGo.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < photonViews.Length; i++)
            {
                // DestroyImmediate removes each network component at once instead of at frame end.
                UnityEngine.Object.DestroyImmediate(photonViews[i]);
            }
            PhotonCleanupHelper[] cleanups = ghostGo.GetComponentsInChildren<PhotonCleanupHelper>(true);
            for (int i = 0; i < cleanups.Length; i++)
            {
                UnityEngine.Object.DestroyImmediate(cleanups[i]);
            }

            // 先关掉全部 MonoBehaviour，再挂探头
            MonoBehaviour[] scripts = ghostGo.GetComponentsInChildren<MonoBehaviour>(true);
            // Scripts on inactive children are disabled too; the probe is added afterward, so it
            // stays enabled.
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] != null)
                {
                    scripts[i].enabled = false;
                }
            }
            ghostGo.AddComponent<WarpGhostProbe>();

            // 碰撞体：实体碰撞，用于真实命中判定
            Collider[] cols = ghostGo.GetComponentsInChildren<Collider>(true);
            // Triggers are made solid so every collider reports through OnCollisionEnter.
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i].enabled = true;
                cols[i].isTrigger = false;
            }

            Renderer[] rends = ghostGo.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rends.Length; i++)
            {
                rends[i].enabled = true;
            }

            // 复用真实 Rigidbody 的物理质量设置
            Rigidbody rig = ghostGo.GetComponent<Rigidbody>();
            // The prefab's Rigidbody is used if present; its settings are then overwritten from
            // the held item.
            if (rig == null)
            {
                rig = ghostGo.AddComponent<Rigidbody>();
            }
            rig.mass = item.mass;
            rig.useGravity = true;
            rig.isKinematic = true; // 发射瞬间再解除
            rig.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps a fast ghost from passing through thin surfaces
            // between steps.
            rig.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (item.rig != null)
            {
                rig.linearDamping = item.rig.linearDamping;
                rig.angularDamping = item.rig.angularDamping;
                rig.maxAngularVelocity = item.rig.maxAngularVelocity;
                rig.centerOfMass = item.rig.centerOfMass;
            }

            // 幽灵只与地形、地图和默认层碰撞
            int allowedMask = LayerMask.GetMask("Terrain", "Map", "Default");
            // Inverting the allowed mask makes the ghost ignore every other layer.
            rig.excludeLayers = ~allowedMask;

            ghostGo.transform.localScale = item.transform.localScale;
            // Kept inactive until Launch places it.
            ghostGo.SetActive(false);

            CloudPreviewRenderer.ApplyTransparency(ghostGo, Plugin.GhostTransparency != null ? Plugin.GhostTransparency.Value : 0.85f);

            _ghost = ghostGo;
            _rig = rig;
            // Logged only before the first launch since Dispose.
            if (_launchCount == 0)
            {
                Plugin.Log.LogInfo(string.Format("[WFGhost] 已创建物理幽灵: prefab={0} mass={1:F3} colliders={2} renderers={3} scale={4} excludeLayers={5}",
                    prefab.name, rig.mass, cols.Length, rends.Length, ghostGo.transform.localScale, (int)rig.excludeLayers));
            }
            return true;
        }

        // ---------- 发射与参数复刻 ----------

        private static void Launch(Item item, Vector3 lookDir, float chargeForce)
        {
            if (_ghost == null || _rig == null)
            {
                return;
            }

            // Starts at the held item's pose, like the charge-time simulation.
            Vector3 pos = item.transform.position;
            Quaternion rot = item.transform.rotation;

            // Cleared before the new launch time is set, so old contacts cannot count for this
            // shot.
            WarpGhostProbe.Hits.Clear();
            _launchOriginY = pos.y;
            _launchTime = Time.time;
            _ghost.transform.SetPositionAndRotation(pos, rot);
            _ghost.SetActive(true);

            // 解除 kinematic 让物理接管，并设定投掷初速度
            _rig.isKinematic = false;
            _rig.detectCollisions = true;
            _rig.WakeUp();
            // Same velocity chain as ComputeTrajectory: half the force along the look direction
            // times the throw multiplier, plus the held item's velocity.
            _rig.linearVelocity = lookDir * chargeForce * 0.5f * item.throwForceMultiplier +
                                  (item.rig != null ? item.rig.linearVelocity : Vector3.zero);

            // Unless tagged NonAngular, the ghost spins about the axis across the look direction
            // and up at half the force; e.g. force 20 gives 10 rad/s before the Rigidbody's limit.
            bool isAngular = !item.itemTags.HasFlag(Item.ItemTags.NonAngular);
            if (isAngular)
            {
                _rig.angularVelocity = Vector3.Cross(lookDir, Vector3.up) * chargeForce * 0.5f;
            }

            _flightTime = 0f;
            _restTime = 0f;
            _finished = false;
            _windowClosed = false;
            _warped = false;
            _warpPoint = Vector3.zero;
            _path.Clear();
            _path.Add(pos);

            _launchCount++;
            // Hides the previous shot's line and marker while this one flies.
            WarpFungusPreviewRenderer.Clear();
            // Logs the first five launches, then every 30th.
            if (_launchCount <= 5 || _launchCount % 30 == 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "[WFGhost] 发射#{0}: origin={1:F3} dir={2:F3} force={3:F3} vel={4:F3} 判定参数(minVelocity={5:F2} minTime={6:F2} maxTime={7:F2} 法线外移={8:F2})",
                    _launchCount,
                    pos,
                    lookDir,
                    chargeForce,
                    _rig.linearVelocity,
                    _minVelocity,
                    _minTime,
                    _maxTime,
                    _moveAway));
            }
        }

        private static void Finish(bool warped)
        {
            // Stops tracking, then freezes the ghost and turns off collisions so it stays where
            // the shot ended.
            _finished = true;

            // 记录幽灵最终位置并让它停住
            if (_ghost != null)
            {
                AppendPath(_ghost.transform.position);
            }

            if (_rig != null)
            {
                _rig.linearVelocity = Vector3.zero;
                _rig.angularVelocity = Vector3.zero;
                _rig.isKinematic = true;
                _rig.detectCollisions = false;
            }

            // On a warp the ghost stays visible at the impact with the marker at the landing spot;
            // otherwise it is hidden, which also runs the probe's OnDisable.
            if (warped)
            {
                WarpFungusPreviewRenderer.Show(_path, _warpPoint, true);
            }
            else
            {
                // 未传送：隐藏幽灵，只显示轨迹
                if (_ghost != null)
                {
                    _ghost.SetActive(false);
                }
                WarpFungusPreviewRenderer.Show(_path, Vector3.zero, false);
            }
        }

        private static void AppendPath(Vector3 pos)
        {
            // 512 points cover the 8 s cap at 60 fps (480 frames) plus the final position. At a
            // higher frame rate every second point is dropped when the path is full, so it still
            // reaches the final position.
            if (_path.Count >= MaxPathPoints)
            {
                for (int i = _path.Count - 2; i > 0; i -= 2) _path.RemoveAt(i);
            }
            _path.Add(pos);
        }

        // ---------- 工具 ----------

        /// <summary>
        /// 从 Resources 加载物品 prefab，只接受挂有 WarpOnThrow 的 prefab。
        /// </summary>
        private static GameObject FindPrefab(Item item)
        {
            string primaryName = PrefabNameOf(item);
            GameObject prefab = Resources.Load<GameObject>("0_Items/" + primaryName);
            // A candidate must carry WarpOnThrow; the 0_Items folder is tried before the Resources
            // root.
            if (prefab != null && prefab.GetComponent<WarpOnThrow>() != null)
            {
                return prefab;
            }
            prefab = Resources.Load<GameObject>(primaryName);
            if (prefab != null && prefab.GetComponent<WarpOnThrow>() != null)
            {
                return prefab;
            }
            return null;
        }

        /// <summary>
        /// 物品 gameObject 的名字，去掉克隆时附加的 "(Clone)" 后缀。
        /// </summary>
        private static string PrefabNameOf(Item item)
        {
            if (item == null)
            {
                return null;
            }
            string prefabName = item.gameObject.name;
            if (prefabName.EndsWith("(Clone)"))
            {
                // For example, "Shroom(Clone)" becomes "Shroom".
                prefabName = prefabName.Substring(0, prefabName.Length - "(Clone)".Length);
            }
            return prefabName;
        }

        private static bool Unavailable(string reason)
        {
            // Returns false so callers can return its result directly.
            _unavailable = true;
            if (!_unavailableLogged)
            {
                _unavailableLogged = true;
                Plugin.Log.LogWarning("[WFGhost] 物理幽灵不可用（" + reason + "），按键预览本次不生效");
            }
            return false;
        }

        /// <summary>
        /// Negative means no removal is pending; set on the first released frame and reset while
        /// the key is held or by Clear.
        /// </summary>
        private static float _releaseTime = -1f;

        private const float MaxFlightTime = 8f;
        /// <summary>
        /// Compared squared against sqrMagnitude in Tick.
        /// </summary>
        private const float RestSpeed = 0.6f;
        private const float RestHoldTime = 0.3f;
        private const int MaxPathPoints = 512;
    }
}
