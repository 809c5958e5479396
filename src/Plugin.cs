/*
 * BepInEx entry point. Awake stores the logger and instance, binds every config entry under
 * "General", applies all Harmony patches in the assembly, and creates a persistent object carrying
 * GhostPreviewBinder. The static ConfigEntry fields are read directly by the preview classes, and
 * PhysicsGhostPreview checks them for null. OnDestroy calls Dispose on each preview class so that
 * their static objects and state are released.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CloudFungusPrediction
{
    [BepInPlugin("CloudFungusPrediction", "CloudFungusPrediction", "0.7.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// All these entries are null until BindConfig runs in Awake.
        /// </summary>
        public static ConfigEntry<bool> EnablePrediction;
        public static ConfigEntry<bool> EnableInstantPrediction;
        public static ConfigEntry<bool> EnablePhysicsGhost;
        public static ConfigEntry<KeyboardShortcut> PreviewKey;
        public static ConfigEntry<bool> EnableGroundPreview;
        public static ConfigEntry<bool> EnableBounceFungusPreview;
        public static ConfigEntry<float> PreviewTransparency;
        public static ConfigEntry<float> GhostTransparency;
        public static ConfigEntry<bool> HideInstantWhilePreviewing;
        public static ConfigEntry<float> RestoreInstantDelay;
        public static ConfigEntry<float> RemoveGhostDelay;
        public static ConfigEntry<bool> EnableWarpFungusPreview;
        public static ConfigEntry<Color> WarpPreviewColor;

        internal static ManualLogSource Log { get; private set; }

        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Log is assigned first so that every later step in Awake can write to it.
            Log = Logger;
            Instance = this;
            ColoredLogging.LogColorM(Log, "          云朵蘑菇预测 v0.7.0 加载完成", ConsoleColor.Magenta);

            // Binding comes before PatchAll, so the config entries exist by the time any patched
            // method runs.
            BindConfig();

            var harmony = new Harmony("CloudFungusPrediction");
            harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            // 兜底按键监听：独立的常驻对象
            var binder = new GameObject("[CloudFungusPrediction]GhostBinder");
            // DontDestroyOnLoad keeps the binder and its component alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(binder);
            binder.AddComponent<GhostPreviewBinder>();
            // Reads every entry's Value, so this must follow BindConfig.
            Log.LogInfo($"[初始化] EnablePrediction={EnablePrediction.Value} EnableInstantPrediction={EnableInstantPrediction.Value} EnablePhysicsGhost={EnablePhysicsGhost.Value} PreviewKey={PreviewKey.Value} EnableGroundPreview={EnableGroundPreview.Value} EnableBounceFungusPreview={EnableBounceFungusPreview.Value} PreviewTransparency={PreviewTransparency.Value} GhostTransparency={GhostTransparency.Value} HideInstantWhilePreviewing={HideInstantWhilePreviewing.Value} RestoreInstantDelay={RestoreInstantDelay.Value} RemoveGhostDelay={RemoveGhostDelay.Value} EnableWarpFungusPreview={EnableWarpFungusPreview.Value} WarpPreviewColor={WarpPreviewColor.Value}");
            Log.LogInfo($"[初始化] 输入后端: {DescribeInputBackend()}");
            ColoredLogging.LogColorC(Log, "          云朵蘑菇预测 v0.7.0 已就绪", ConsoleColor.Cyan);
        }

        /// <summary>
        /// Returns a fallback string instead of failing startup if reading UnityInput.Current
        /// throws.
        /// </summary>
        private static string DescribeInputBackend()
        {
            try
            {
                var input = BepInEx.UnityInput.Current;
                return input != null ? input.GetType().Name : "null";
            }
            catch
            {
                return "不可用";
            }
        }

        private void BindConfig()
        {
            EnablePrediction = Config.Bind(
                "General",
                "Enable Prediction",
                true,
                "蓄力时预测云朵蘑菇落地后云团的位置");

            EnableInstantPrediction = Config.Bind(
                "General",
                "Enable Instant Prediction",
                true,
                "即时解析预览：蓄力时每帧用解析模拟算落点，瞬时出结果、跟随蓄力实时更新，但在地形复杂处（岩石、墙角）可能有数米偏差。关掉则只保留按住预览键的物理幽灵（更准但要等它飞完）");

            EnableGroundPreview = Config.Bind(
                "General",
                "Enable Ground Preview",
                true,
                "云朵蘑菇落地后显示云团预览");

            EnablePhysicsGhost = Config.Bind(
                "General",
                "Enable Physics Ghost",
                true,
                "按住预览键时用真实物理幽灵预测落点：克隆手中的蘑菇成为真实刚体在场景里跑物理，拐角、斜面、滚动、弹跳都与游戏一致（需要约 1 秒真实时间让它飞完）。松开预览键立即取消预览。云雾菇用来看落点，曲迁菇用来看滚动后的传送落点");

            // The default key is Mouse1, the right mouse button.
            PreviewKey = Config.Bind(
                "General",
                "Preview Key",
                new KeyboardShortcut(KeyCode.Mouse1),
                "按住此键（手持云雾菇或曲迁菇时）用物理幽灵真实模拟落点，松开立即取消预览");

            EnableBounceFungusPreview = Config.Bind(
                "General",
                "Enable Bounce Fungus Preview",
                true,
                "蓄力时预测弹力蘑菇（BounceFungus）的落地位置和朝向");

            PreviewTransparency = Config.Bind(
                "General",
                "Preview Transparency",
                0.6f,
                "预览透明度（0=完全透明，1=完全可见）");

            GhostTransparency = Config.Bind(
                "General",
                "Ghost Transparency",
                0.85f,
                "物理幽灵的透明度（0=完全透明，1=完全可见）。独立于 Preview Transparency，因为幽灵要在飞行中被看清，若沿用很低的预览透明度会看不见");

            HideInstantWhilePreviewing = Config.Bind(
                "General",
                "Hide Instant While Previewing",
                true,
                "按住预览键（物理幽灵）期间隐藏即时解析预览，只显示物理幽灵；松开按键后恢复。关掉则两种预览同时显示");

            // Limited to 0–10 seconds; PhysicsGhostPreview also clamps negative values to 0 when
            // reading it.
            RestoreInstantDelay = Config.Bind(
                "General",
                "Restore Instant Delay",
                0f,
                new ConfigDescription(
                    "松开预览键后多少秒恢复即时解析预览（0=立即恢复）",
                    new AcceptableValueRange<float>(0f, 10f)));

            // Same 0–10 range; read by Tick to decide how long after release the ghost is
            // destroyed.
            RemoveGhostDelay = Config.Bind(
                "General",
                "Remove Ghost Delay",
                0f,
                new ConfigDescription(
                    "松开预览键后多少秒移除物理幽灵（0=立即移除）",
                    new AcceptableValueRange<float>(0f, 10f)));

            EnableWarpFungusPreview = Config.Bind(
                "General",
                "Enable Warp Fungus Preview",
                true,
                "预测曲迁菇（Warp Fungus）的飞行轨迹与传送落点：蓄力时显示解析轨迹，按住预览键时改用物理幽灵模拟真实滚动与后续碰撞（曲迁菇撞地后会滚动，可能滚一段距离才触发传送，解析模拟算不出这一段）");

            WarpPreviewColor = Config.Bind(
                "General",
                "Warp Preview Color",
                new Color(0.62f, 0.38f, 1f),
                "曲迁菇预览的轨迹线与落点标记颜色");
        }

        /// <summary>
        /// Each preview class's Dispose is called in turn so that its static objects and state do
        /// not outlive the plugin.
        /// </summary>
        private void OnDestroy()
        {
            CloudPreviewRenderer.Dispose();
            CloudPreviewRoot.Dispose();
            CloudFungusPredictionPatch.Dispose();
            BounceFungusPreviewPatch.Dispose();
            WarpFungusPreviewPatch.Dispose();
            PhysicsGhostPreview.Dispose();
            WarpGhostPreview.Dispose();
            WarpFungusPreviewRenderer.Dispose();
        }
    }
}
