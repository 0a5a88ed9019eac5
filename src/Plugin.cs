/*
 * Sets up a BepInEx plugin that binds every setting, migrates old English-named keys into the
 * current ones, applies the difficulty preset and installs the Harmony patches in Awake. Each
 * frame, Update polls the config file for hot reload, makes clients match the host's chain
 * visibility and on/off switch, and handles the color-cycle, debug and toggle keys. A fixed subset
 * of settings (SyncFloat, SyncBool, SyncInt) is packed into a little-endian byte blob by
 * BuildSyncBlob and unpacked by ApplySyncBlob, and the order of those arrays is the wire layout.
 * Static flags such as ForceSyncNow, DebugRequested and the cached host values link these paths to
 * the controller code.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FateBound
{
    /// <summary>
    /// BepInEx registers the plugin under these three constants, and Awake reuses Guid as the
    /// Harmony instance id.
    /// </summary>
    [BepInPlugin(Guid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.ixnonia.fatebound";
        public const string PluginName = "命运绑定";
        public const string PluginVersion = "0.4.6";

        /// <summary>
        /// Set first thing in Awake. LogLine, LogWarn and CycleChainColor check it for null, so
        /// calls made before Awake do nothing.
        /// </summary>
        public static Plugin Instance;

        // 配置项的中文友好描述：每一项告诉用户它是干什么的、什么时候该调大/调小。
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// When true, a client's Enabled follows the host through EnforceHostChainToggle and the
        /// toggle key is refused on clients. A null entry is treated as true in Update and
        /// EnforceHostChainToggle. The entry is in SyncBool, so the host's policy overwrites the
        /// client's.
        /// </summary>
        public static ConfigEntry<bool> ToggleByHost;
        /// <summary>
        /// Raised by the toggle key and by MarkConfigChanged to ask for an immediate broadcast.
        /// This class only sets it and never clears it.
        /// </summary>
        internal static bool ForceSyncNow;
        /// <summary>
        /// Holds Awake's Config so that the static WatchConfig can read the file path and call
        /// Reload.
        /// </summary>
        internal static ConfigFile PluginConfig;

        /// <summary>
        /// The last config file text WatchConfig recorded. A later poll that reads different text
        /// treats the file as edited.
        /// </summary>
        static string cfgLastText;
        /// <summary>
        /// The unscaled time of the next WatchConfig poll. Each poll pushes it one second ahead.
        /// </summary>
        static float cfgPollAt;
        /// <summary>
        /// The Difficulty value WatchConfig saw last, so an in-memory change can be told apart from
        /// the baseline.
        /// </summary>
        static FateDifficulty cfgLastDifficulty;
        /// <summary>
        /// False until WatchConfig's first pass finishes. That pass only records baselines and
        /// never counts as a change.
        /// </summary>
        static bool cfgWatched;
        public static ConfigEntry<KeyCode> ToggleKey;
        public static ConfigEntry<FateDifficulty> Difficulty;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> GraceSeconds;
        public static ConfigEntry<float> PoisonPerSecond;
        public static ConfigEntry<float> ShareRatio;
        public static ConfigEntry<bool> ShareHunger;
        public static ConfigEntry<bool> ShareInjury;
        public static ConfigEntry<bool> SharePoison;
        public static ConfigEntry<bool> DrawChain;
        public static ConfigEntry<float> ChainWidth;
        public static ConfigEntry<bool> RequireTwoPlayers;
        public static ConfigEntry<bool> DisableInAirport;
        public static ConfigEntry<bool> NotifyShared;
        public static ConfigEntry<KeyCode> DebugKey;

        // ---- 排障/自检 ----
        // 常驻自检面板：房间里几个人、链条建了几条、右键有没有被读到、拉人卡在哪一道判定。
        internal static ConfigEntry<bool> SelfCheckPanel;

        // ---- 性能旋钮 ----
        internal static ConfigEntry<int> FarChainInterval;
        /// <summary>
        /// FarChainInterval and MeshInterval are ints but are not in SyncInt, so each machine keeps
        /// its own performance settings.
        /// </summary>
        internal static ConfigEntry<int> MeshInterval;
        // -------- 硬同步拉回 --------
        // 和拖拽分开、且默认更强的硬限制：一超过锁链距离就有硬力把正在远离的那个拽回去。
        // 只作用在自己角色上。
        internal static ConfigEntry<bool> HardTether;
        /// <summary>
        /// The hard-tether settings (HardTether, HardLimitScale, HardPullForce) are in none of the
        /// sync arrays, so they stay local to each machine.
        /// </summary>
        internal static ConfigEntry<float> HardLimitScale;
        internal static ConfigEntry<float> HardPullForce;

        // 排障用：采集可连对象时不剔除机器人、灵魂态和未激活的角色。
        internal static ConfigEntry<bool> LooseCollect;

        /// <summary>
        /// ChainTautFeedback, ChainColor and ChainColorCycleKey are not synced, so each player
        /// picks their own color and feedback.
        /// </summary>
        public static ConfigEntry<bool> ChainTautFeedback;
        public static ConfigEntry<string> ChainColor;
        public static ConfigEntry<KeyCode> ChainColorCycleKey;

        // 调试读数键：按下后打印一份诊断到日志。
        // 一次性的、不参与每帧 —— 仅在排障时显式触发。
        public static bool DebugRequested;

        public static ConfigEntry<bool> ChainPhysics;
        public static ConfigEntry<float> ChainSpacing;
        public static ConfigEntry<float> ChainThickness;
        public static ConfigEntry<float> ChainSlack;
        public static ConfigEntry<float> ChainMaxSag;
        public static ConfigEntry<float> ChainHideRadius;
        public static ConfigEntry<int>   ChainMaxPoints;
        /// <summary>
        /// An enum entry, and no sync array holds enums, so the chain topology is not sent by the
        /// host.
        /// </summary>
        public static ConfigEntry<FateChainTopology> ChainTopology;
        public static ConfigEntry<bool> ChainLinkTexture;
        public static ConfigEntry<float> ChainTextureScale;
        // ------- 立体链环（v0.4.0）-------
        public static ConfigEntry<bool> SolidChainLinks;
        public static ConfigEntry<float> LinkDiameter;
        public static ConfigEntry<float> LinkWire;
        // -------- 链条物理增强 --------
        public static ConfigEntry<bool> ChainMemory;       // 链条记忆：上一帧解法当起点
        public static ConfigEntry<bool> SpringPull;        // 弹簧拉力曲线：开方 → 线性
        public static ConfigEntry<float> PullDamping;      // 拉动阻尼：算上「拉开的快慢」
        public static ConfigEntry<bool> CampfireShuffle;   // 篝火重排：每走完一段重排一次
        // ------- 主机参数同步 -------
        public static ConfigEntry<bool> SyncFromHost;
        public static ConfigEntry<float> SyncIntervalSeconds;
        public static ConfigEntry<bool> EnableTug;
        public static ConfigEntry<float> TugStartDistance;
        /// <summary>
        /// Only bound and migrated in this file. It is also missing from SyncFloat.
        /// </summary>
        public static ConfigEntry<float> ChainTautRatio;
        public static ConfigEntry<float> MaxPullForce;
        public static ConfigEntry<float> MaxDragForce;
        public static ConfigEntry<float> DragSpeedDiff;
        /// <summary>
        /// Left out of SyncFloat on purpose, so the host's value never reaches a client's own force
        /// settings.
        /// </summary>
        public static ConfigEntry<float> VerticalPullScale;
        public static ConfigEntry<float> DragRampSeconds;

        // 拉人：按住按键，把链条上比你低得够多的队友往上拉，
        // 代价是自己掉体力（PEAK 的原版体力，不是饥饿值）。
        public static ConfigEntry<bool>  EnablePull;
        /// <summary>
        /// None of the pull settings, from EnablePull to PullAimAngle, is in a sync array, so every
        /// machine uses its own.
        /// </summary>
        public static ConfigEntry<KeyCode> PullKey;
        public static ConfigEntry<float> PullForce;
        public static ConfigEntry<float> PullStaminaPerSecond;
        public static ConfigEntry<float> PullMinDrop;
        public static ConfigEntry<float> PullMaxDistance;
        public static ConfigEntry<float> PullMinStamina;
        public static ConfigEntry<bool>  PullNotify;
        public static ConfigEntry<bool>  PullAimRequired;
        public static ConfigEntry<float> PullAimAngle;
        // 瞄准高亮完全是本地显示偏好（谁都不需要看到你在看哪条链）。
        public static ConfigEntry<bool> AimHighlight;

        // 客机缓存的房主开关：收到房主广播后才生效。
        static bool hostDrawChain;
        /// <summary>
        /// hostEnabled, hostDrawChain and both known flags are written only by ApplySyncBlob. Until
        /// a blob has been applied, the known flags stay false and both Enforce methods return at
        /// once.
        /// </summary>
        static bool hostEnabled;
        static bool hostEnabledKnown;
        static bool hostVisualsKnown;

        /// <summary>
        /// Starts out null. While ChainColor is null, ChainBaseColor's key is also null, so it
        /// returns the fallback color without parsing.
        /// </summary>
        static string colorCacheKey;

        /// <summary>
        /// Always the first int of a blob. ApplySyncBlob rejects any blob that does not start with
        /// it.
        /// </summary>
        const int SYNC_MAGIC = 1178753841;
        /// <summary>
        /// These arrays are filled in Awake. Their lengths set the blob size, and their order is
        /// the byte order on the wire, so every player must build them the same way.
        /// </summary>
        internal static ConfigEntry<float>[] SyncFloat;
        internal static ConfigEntry<bool>[] SyncBool;
        internal static ConfigEntry<int>[] SyncInt;

        /// <summary>
        /// Each row is a hex string plus a display label. CycleChainColor matches rows against the
        /// upper-cased setting, so the hex strings must stay upper-case with a leading '#'.
        /// </summary>
        internal static readonly string[][] ChainColorPresets = new string[][]
        {
            new string[] { "#C08A4A", "古铜" },
            new string[] { "#9AA3AD", "钢银" },
            new string[] { "#E0C36B", "暗金" },
            new string[] { "#B22222", "深红" },
            new string[] { "#3CB371", "翠绿" },
            new string[] { "#5B8BD4", "湖蓝" },
            new string[] { "#8A6FD1", "紫晶" },
            new string[] { "#2E2E2E", "玄铁黑" },
        };
        /// <summary>
        /// The components are 192, 138 and 74 divided by 255, the same color as the first preset.
        /// It is used when parsing fails and as the initial cache value.
        /// </summary>
        static readonly Color ChainColorFallback = new Color(0.753f, 0.541f, 0.29f);
        static Color colorCacheVal = ChainColorFallback;

        /// <summary>
        /// The order matters. Entries are bound first so the sync arrays and migration can
        /// reference them. Migration runs before ApplyDifficulty so that a preset overwrites any
        /// migrated distance, poison or share values unless Difficulty is Custom. Patches go in
        /// last, after every entry exists.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Enabled = Config.Bind(PluginName, "启用", true,
                "总开关。false 时这个 mod 完全不干预游戏。也可以用下面的快捷键在游戏里切换。");
            ToggleKey = Config.Bind(PluginName, "启停快捷键", KeyCode.F9,
                "切换命运锁链开关的快捷键（只影响你自己的客户端）。\n" +
                "改成 None 可以彻底关掉快捷键。默认 F9 —— 原来那个 Chained 模组用的是 F10，\n" +
                "两个都装的话 F9 / F10 各管一个，不会打架。");
            Difficulty = Config.Bind(PluginName, "难度", FateDifficulty.Normal,
                "难度档位：\n" +
                "Easy   = 宽松：50 米 / 中毒 0.02 / 共享伤害 0.6\n" +
                "Normal = 标准：30 米 / 中毒 0.035 / 共享伤害 1.0\n" +
                "Hell   = 硬核：15 米 / 中毒 0.07 / 共享伤害 1.0\n" +
                "Custom = 自定义：不动下面那三项，完全按你自己填的值来。\n" +
                "注意：选前三档时，每次启动都会用档位数值覆盖「最大锁链距离 / 中毒速度 / 共享伤害比例」。\n" +
                "所以如果你想手动调这三项，请把难度设成 Custom，否则下次进游戏就被改回去。\n" +
                "改完配置文件需要重启游戏才生效。");
            MaxDistance = Config.Bind(PluginName, "最大锁链距离", 30f,
                "命运锁链的最大距离(米)。超过这个距离，掉队的人才会开始累积中毒。");
            GraceSeconds = Config.Bind(PluginName, "超距宽限秒数", 5f,
                "掉队后先给几秒宽限，超过这个时间才开始累积中毒。防止短暂分开就被罚。");
            PoisonPerSecond = Config.Bind(PluginName, "中毒速度", 0.035f,
                "掉队时每秒累积的中毒量。注意中毒是 0~1 的量纲：0.035 = 每秒 3.5%，\n" +
                "大约 29 秒累积满（游戏自身的中毒自然衰减还会再拖慢它）。\n" +
                "嫌慢就调大，嫌狠就调小（例如 0.015）。");
            ShareRatio = Config.Bind(PluginName, "共享伤害比例", 1.0f,
                "共享强度 0~1。1 = 完全共享(那份恶化增量整份补给全队)，0 = 不共享。\n" +
                "注意共享只传播「恶化」：一个人变饿会把全队一起带饿，\n" +
                "但谁吃东西只回自己的饥饿值（PEAK 只允许改自己的角色，没法替别人加状态）。");
            ShareHunger = Config.Bind(PluginName, "共享饥饿", true, "共享饱食度：一个人饿，全队一起饿。");
            ShareInjury = Config.Bind(PluginName, "共享受伤", true, "共享伤害：游戏里产生的受伤(摔伤等)全队同担。");
            SharePoison = Config.Bind(PluginName, "共享中毒", false,
                "是否也共享中毒。默认 false —— 掉队的中毒只由掉队的那个人承担，其余人不受影响。");
            DrawChain = Config.Bind(PluginName, "绘制链条", true, "在玩家之间画出命运锁链的连线。");
            ChainWidth = Config.Bind(PluginName, "链条粗细", 0.13f,
                "锁链的渲染宽度（米）。这是链条看起来像不像「一根真链条」的关键 ——\n" +
                "0.08 细得像一条白线，0.13 才有链条的实体感。想要更粗就继续加，\n" +
                "但它同时决定了贴图的花纹密集程度，配合下面的「贴图密度」一起调。");
            RequireTwoPlayers = Config.Bind(PluginName, "需两人以上", true,
                "少于 2 名真人玩家时，命运锁链不生效（保证必须联机才能玩）。");
            DisableInAirport = Config.Bind(PluginName, "大厅内不生效", true,
                "在机场（游戏大厅）阶段完全不生效：不画锁链、不共享状态、不掉队惩罚、不施力。\n" +
                "改成 false 则大厅里也会绑上锁链。");
            NotifyShared = Config.Bind(PluginName, "共享时弹提示", true,
                "共享状态真正生效时，在游戏内弹一条提示（例：命运锁链：队友受伤，你被分摊 -12%）。\n" +
                "默认开。关掉就回到以前那种「悄无声息」。\n" +
                "这是每台机器自己的显示偏好，不参与主机同步。");
            ToggleByHost = Config.Bind(PluginName, "启停由房主统一控制", true,
                "开启后，「启用」这个开关由房主统一控制：\n" +
                "房主按 F9 → 全队一起开 / 一起关；客机按 F9 无效（会提示是房主在控制）。\n" +
                "这是为了防止有人为了跑快点，自己把锁链一关就溜了。\n" +
                "关掉它 = 回到「每个玩家各管各的」。默认开。\n" +
                "说明：这挡的是「手滑和赖皮」，不是反作弊 —— 铁了心改配置文件的人一样能绕过去。");
            DebugKey = Config.Bind(PluginName, "调试读数键", KeyCode.F10,
                "按这个键打印一份调试读数：全队每个人的受伤/饥饿/中毒数值、以及和你的距离。\n" +
                "会同时弹在游戏内通知栏，并追加写入 BepInEx\\fatebound-debug.txt。\n" +
                "用途：确认「共享到底有没有生效」。填 None 可关闭。不参与主机同步。\n" +
                "【v0.4.3 起】按 F10 除了写这份读数，还会开关左上角那块常驻自检面板 ——\n" +
                "常驻面板才能一直看着「链条有没有画、拉人卡在哪一步」。");
            SelfCheckPanel = Config.Bind(PluginName, "自检面板", false,
                "在屏幕左上角常驻一块自检面板（按 F10 开关）。\n" +
                "上面实时写着：按键走的是哪条通道、右键有没有被读到、房间几个人、\n" +
                "本帧画了几条链、我连着谁、以及拉人的每一道判定分别过没过。\n" +
                "一个人也能用它确认模组到底跑到哪一步了 —— 不用等第二个队友。\n" +
                "这是每台机器自己的显示偏好，不参与主机同步。");

            // Entries live in several config sections. Config.Bind returns the value already in
            // the file when one exists, and the default given here only applies to a missing key.
            HardTether = Config.Bind("命运绑定.硬限制", "硬性拉回", true,
                "超过硬限就把正在远离的那个人拽回来 —— 真的跑不掉。\n" +
                "和上面的「拖拽」区别：拖拽是软性的（力度封顶、要几秒才渐满），\n" +
                "同队里有人一路狂奔时，软拖拽追不上他；这一项是硬兜底。\n" +
                "施力是「谁在远离，谁自己的机器就把自己拽回来」，所以躲不掉。\n" +
                "刻意保留成可关：真需要爬长绳、跳远台的时候，硬拉回会觉得碍事。");
            HardLimitScale = Config.Bind("命运绑定.硬限制", "硬限倍数", 1.0f,
                "硬限 = 最大锁链距离 × 这个倍数。1.0 = 一超过锁链距离就硬拽。\n想给一点缓冲就填 1.2、1.5。");
            LooseCollect = Config.Bind(PluginName, "宽松采集队友", false,
                "【排障用】采集可连对象时，默认会剔掉三类角色：机器人(isBot)、灵魂态(Ghost)、未激活的。\n" +
                "如果面板上「可连角色」永远只有 1 人、可游戏里明明有好几个队友，\n" +
                "那就是这三道剔除误伤了 —— 把它打开即可全部收进来。\n" +
                "正常联机时保持关闭即可；它只是给「队友收不进来」留的一个后门。");
            HardPullForce = Config.Bind("命运绑定.硬限制", "硬拉回力度", 520f,
                "硬拉回的力度（米/秒²量级）。越大越像一堵墙。\n" +
                "520 大约是「跑起来明显被拽住、但不会被甩飞」。\n嫌不够硬就往上加，嫌人被打得乱晃就往下调。");
            // -------- 性能旋钮 --------
            FarChainInterval = Config.Bind("命运绑定.性能", "远处链条刷新间隔", 3,
                "【性能】不是我参与的链条，物理求解几帧算一次。1 = 每帧（最卡）。\n" +
                "3 人以上时会同时存在最多 4 条链，其中只有 1~2 条挂在自己身上 ——\n" +
                "把不挂在自己身上的那些降频，是最省的一件事，画面几乎看不出差别。\n" +
                "填 1 可关掉这项优化（回到最费的模式，用于排查）。");
            MeshInterval = Config.Bind("命运绑定.性能", "链环网格刷新间隔", 2,
                "【性能】链环的立体模型几帧重建一次。1 = 每帧（最卡）。\n" +
                "链环网格每帧重建是这个模组里最费的一件事：一条 56 节的链\n" +
                "每帧要重算几千个顶点。2 帧重建一次，肉眼基本看不出差别。\n" +
                "填 1 可关掉这项优化。");
            ChainTautFeedback = Config.Bind("命运绑定.链条", "绷紧反馈", true,
                "链条绷紧时用颜色和提示把它显出来：松弛是冷灰白，越紧越烫，绷到一半以上会弹一句提醒。\n" +
                "颜色曲线和拖拽用的是同一条（6 米起、30 米满），所以「链子一发烫 = 你正在被拽」。\n" +
                "这是每台机器自己的显示偏好，不参与主机同步。");
            ChainColor = Config.Bind("命运绑定.链条", "链条颜色", "#C08A4A",
                "链条底色。十六进制色号，可以带 # 也可以不带（写 C08A4A 或 #C08A4A 都行）。\n" +
                "默认 #C08A4A 是古铜色 —— 铁链本来是暖金属，冷灰白看着发怪。\n" +
                "几个现成的值：\n" +
                "  C08A4A 古铜（默认）    9AA3AD 钢银      E0C36B 暗金      B22222 深红\n" +
                "  3CB371 翠绿            5B8BD4 湖蓝      8A6FD1 紫晶      2E2E2E 玄铁黑\n" +
                "注意别选太接近红色的底（比如深红），不然绷紧变色就看不出差别了。\n" +
                "写错了不会崩：解析失败会退回古铜色。也可以在游戏里按「换色快捷键」循环切换。");
            ChainColorCycleKey = Config.Bind("命运绑定.链条", "换色快捷键", KeyCode.F8,
                "在游戏里按这个键，按预设色板循环切换链条颜色，并立刻生效、自动存进配置。\n" +
                "默认 F8。填 None 可关闭。不参与主机同步。");

            ChainPhysics = Config.Bind("命运绑定.链条", "物理链条", true,
                "锁链是否做地形求解（会绕开障碍物、不穿模）。关掉则退回两点直线，用于对比排查。\n" +
                "【v0.2.0 起求解方式变了】不再是质点物理模拟，改成每帧纯几何求解：\n" +
                "在两端连线上铺一串点 → 松弛成柔顺曲线 → 最后一步把所有点推出障碍物。\n" +
                "因为「推出障碍物」跑在最后，渲染出去的每个点都刚被推出来过，\n" +
                "所以在构造上就不可能穿模 —— 不再是「调参调到位就不穿」。");
            ChainSpacing = Config.Bind("命运绑定.链条", "链环间距", 0.55f,
                "链节间距（米）。越小越贴合地形，但链节更多、开销更大。");
            ChainThickness = Config.Bind("命运绑定.链条", "链条厚度", 0.15f,
                "链节的碰撞球半径（米）。调大更不容易穿进石头缝，还偶尔穿就调到 0.1。\n" +
                "【注意】实际使用时会硬性钳在 0.4 米以内 —— 半径越大，从障碍物里推出的位移量就越大，\n" +
                "旧版拉满后一碰到模型整条链条会直接扎进地里，所以这里必须封顶。你填 1.0 也按 0.4 算。");
            ChainSlack = Config.Bind("命运绑定.链条", "链条松弛量", 0.01f,
                "链条松弛比例。0 = 完全绷直，越大越松。\n" +
                "注意：多余长度会带来约 √(3·距离·多余长度/8) 的下垂，所以这个值要小。\n" +
                "0.12 在跨 8 米时下垂 1.7 米、链条直接垂到地上；0.01 只有 0.5 米，悬在两人之间。\n" +
                "松弛量另有 0.25 米的绝对上限，避免远距离必然垂地。");
            ChainMaxSag = Config.Bind("命运绑定.链条", "最大下垂", 1.2f,
                "最大下垂（米）：链节最多只能低于「两人中较低的那个」这么多，超出就被抬回去。\n" +
                "【v0.4.0】默认从 0.6 提到 1.2 —— 链条现在会「记住」自己挂在哪，垂得多一点才像真铁链。\n" +
                "嫌链条垂太低就调小；0 = 不限制（链条会自然垂到地形上）。\n" +
                "这是防止链条趴到地上的兜底 —— 只靠重力+长度约束是压不住的，\n" +
                "位置约束始终有残余拉伸，跨度 12 米以上实测会整条垂到地面。\n" +
                "0 = 不限制（链条会自然垂到地形上）。\n" +
                "【注意】填 0 或填很大时，实际按 2.0 米封顶 —— 否则链条会一路垂进地形里。");
            ChainHideRadius = Config.Bind("命运绑定.链条", "贴脸隐藏半径", 0.85f,
                "近摄像机裁剪半径（米）。\n" +
                "链条起点就在你自己身上，第一人称下摄像机离它只有 0.2 米左右 ——\n" +
                "那一节会被渲染成一个占满屏幕的白色大楔子，看起来像「下面没有人却连着一条链子」。\n" +
                "这个半径内的起始链节会被丢掉，画面上的链条从稍远处开始（第一人称绳索的常规做法）。\n" +
                "0 = 不裁剪，会看到贴脸的大白块。");
            ChainMaxPoints = Config.Bind("命运绑定.链条", "链节基础数量", 56,
                "正常情况下链条用多少个链节。注意它现在是**下限**，不是上限 ——\n" +
                "链条长的时候会自动加节，让相邻链节始终保持在「链环间距」左右。\n" +
                "这正是链子不会断、又不会穿模的原因：链节间距没被拉散，每个链节都在做地形检测。\n" +
                "硬上限 200 节（约 110 米），再远才会开始拉伸链节间距。\n" +
                "调大 = 链节更密、更贴合地形，但更费性能。默认 56。");
            ChainTopology = Config.Bind("命运绑定.链条", "链条拓扑", FateChainTopology.NearestWeb,
                "锁链怎么连：\n" +
                "Ring       = 全队连成一个闭环。顺序按【空间邻近】排 —— 每条链都是挨得近的两个人。\n" +
                "             每个人都有一条链，每个客户端都画出全部链条，4 人 = 4 条。\n" +
                "NearestWeb = 每个人都连到离自己最近的那个人，画出全部这些链。\n" +
                "             链永远最短、人人都被连上，不会出现横跨半张地图的怪链。\n" +
                "AllPairs   = 两两互连，4 人 = 6 条链。最「万物互联」，也最费性能。\n" +
                "（v0.1.11 起配对一律看位置，不再按玩家加入房间的顺序 —— 旧版就是因此把地图两端、\n" +
                "  相隔几百米的两个人连在了一起。）");
            ChainLinkTexture = Config.Bind("命运绑定.链条", "链环贴图", true,
                "给锁链套一张链环贴图，让它看起来是一根真正的链条，而不是一条白线。\n" +
                "贴图是插件自己用代码画出来的（一节一节的金属环、中间镂空、首尾相接），\n" +
                "不依赖任何外部图片文件 —— 所以这个包拖进 plugins 就能用，不用再下别的东西。\n" +
                "关掉的话就是一条纯色带子（旧版就是这样，所以看着像木条、像白色楔子）。");
            SolidChainLinks = Config.Bind("命运绑定.链条", "立体链环", true,
                "把链条画成**真的一颗颗铁环**，环环相扣、相邻两颗互相垂直 —— 不是贴在一条带子上的图案。\n" +
                "网格是插件运行时算出来的（用代码生成环面），同样不需要任何外部模型文件。\n" +
                "关掉则回到「链环贴图」那条带子，两者不会同时出现。");
            LinkDiameter = Config.Bind("命运绑定.链条", "链环直径", 0.14f,
                "一颗铁环的外径（米）。默认 0.14 —— 大约一个拳头，远看像条结实的铁链。\n" +
                "调大手感更粗犷（0.2 以上就很夸张了），调小更细密。范围 0.02 ~ 0.6。");
            LinkWire = Config.Bind("命运绑定.链条", "链环丝径", 0.035f,
                "铁环本身那根铁丝有多粗（米）。调粗更结实、更沉；调细更精致。\n" +
                "上限会被自动压到「链环直径」的 45%，太粗会把中间的孔填死。");
            ChainMemory = Config.Bind("命运绑定.链条", "链条记忆", true,
                "【v0.4.0】链条以上一帧的形态为起点接着解，于是它「记得」自己刚才是从哪边绕过石头的。\n" +
                "这是消掉绕障时左右翻面（抽搐）的根因修复，关掉不会让链子穿模，但会重新开始翻面。\n" +
                "留这个开关是为了让你能对比两种手感：关掉就是旧版「每帧从直线重算」的行为。");
            SpringPull = Config.Bind("命运绑定.链条", "弹簧拉力", true,
                "【v0.4.1】拉力的力-伸长曲线换成「弹簧」：线性 —— 刚开始拉开时只是轻轻带住，越拉越沉。\n" +
                "关掉则回到旧版的开方曲线（10% 伸长就出 32% 的力，起手很硬、像一根杆子）。\n" +
                "弹簧曲线是 Chainbound（另一个作者的同类模组）用的那套手感，照搬它的思路。");
            PullDamping = Config.Bind("命运绑定.链条", "拉力阻尼", 0.35f,
                "【v0.4.1】把「你拉开的快慢」也算进拉力：猛地扯一下比慢慢挪更吃劲。\n" +
                "0 = 只看拉开的距离（旧行为）；0.35 表示远离速度到 5 米/秒时，额外加三成力。\n" +
                "调大链条更「黏」、更不容易被猛地挣脱；调小更松。上限自动夹在 0 ~ 2。");
            CampfireShuffle = Config.Bind("命运绑定.链条", "篝火顺序重排", true,
                "【v0.4.1】每走完一段路（到篝火、段号推进）就把链条的顺序重排一次 —— \n" +
                "和 Chainbound 的 ShuffleChainOrder 是同一个意思。只做「就近小幅换位」，\n" +
                "所以不会出现一条链横跨半张地图。关掉则整个过程顺序都不变。");
            ChainTextureScale = Config.Bind("命运绑定.链条", "贴图密度", 0.5f,
                "贴图沿链条方向的重复密度。越小 → 链环越大、越少；越大 → 链环越小、越密。\n" +
                "0.5 大约是每 0.25 米一节链环。觉得花纹太碎就调到 0.25，觉得太大就调到 1.0。\n" +
                "这个值在链条被隐藏又重新显示之后才会生效（贴图是 建线时读一次的）。");
            SyncFromHost = Config.Bind("命运绑定.同步", "跟随房主参数", true,
                "【主机同步】只由开房间的那个人调参数，其他玩家不用动，会自动同步过去。\n" +
                "开启后：房主每隔几秒把自己这份配置广播给全房间，客机收到就直接生效。\n" +
                "快捷键「启停快捷键」和总开关「启用」不参与同步 —— 那两个是每个客户端自己的事，\n" +
                "不该被房主覆盖（不然你按自己的键切开关会被房主一直掰回去）。\n" +
                "如果你是客机、就是不想被房主覆盖，把这一项改成 false。");
            SyncIntervalSeconds = Config.Bind("命运绑定.同步", "同步间隔秒数", 5f,
                "房主每隔几秒广播一次参数（秒）。\n" +
                "调小 → 改参数更快生效；调大 → 网络包更少。中途加入的玩家最多等这么久就拿到房主的参数。");
            TugStartDistance = Config.Bind("命运绑定.拖拽", "拖拽起始距离", 6f,
                "拉开多少米之后锁链开始拽人（米）。\n" +
                "这是本项的关键参数：旧版用的是「最大锁链距离」×「绷紧比例」= 30 × 0.75 = 22.5 米，\n" +
                "正常一起爬图的队伍根本到不了，所以拖拽一次都没触发过。\n" +
                "调小 = 更容易被拽（例如 4）；调大 = 靠得很近也不管你（例如 10）。");
            EnableTug = Config.Bind("命运绑定.拖拽", "启用拖拽", true,
                "锁链拖拽：绷紧时前面的人会拉住后面的人；后面的人一直不走，前面的人会越来越吃力。");
            ChainTautRatio = Config.Bind("命运绑定.拖拽", "绷紧比例（已废弃）", 0.75f,
                "【已废弃，v0.1.11 起不再使用】旧版用它算绷紧起点（「最大锁链距离」× 该值 = 22.5 米，太高了）。\n" +
                "现在改用上面的「拖拽起始距离」，这一项留着不影响任何行为。");
            MaxPullForce = Config.Bind("命运绑定.拖拽", "最大拉力", 160f,
                "被拽时施加的最大力。觉得拽不动就调大（例如 320），拽得太猛就调小（例如 80）。");
            MaxDragForce = Config.Bind("命运绑定.拖拽", "最大拖拽力", 160f,
                "拖着不走的人时，施加给自己的最大阻力（负重感）。");
            VerticalPullScale = Config.Bind("命运绑定.拖拽", "竖直拉力比例", 0.35f,
                "拉力里竖直（上下）方向占的比例。\n" +
                "力是按三维方向算的（从我指向队友），所以头上有队友时，\n" +
                "力里天生带一个向上的分量，全量施加会把你往上吊。\n" +
                "1.0 = 按原始方向全量拉；0.35 = 竖直压到三成（默认）；\n" +
                "0.0 = 拉力完全落在水平面上，上面的人怎么跑都不会把你往上拽。\n" +
                "这是本地手感设置、不参与主机同步 —— 它只影响你自己角色的受力。");
            DragSpeedDiff = Config.Bind("命运绑定.拖拽", "拖拽速度差", 0.5f,
                "速度差超过多少（米/秒）才算「一个在走、一个没走」。");
            DragRampSeconds = Config.Bind("命运绑定.拖拽", "拖拽渐满秒数", 4f,
                "后面的人一直不走时，阻力从 0 涨到满需要几秒。时间越长越能体现「越来越重」。");

            EnablePull = Config.Bind("命运绑定.拉人", "允许拉队友", true,
                "按住「拉人快捷键」，把锁链上比你低得够多的队友往上拉 —— 队友掉进坑里爬不上来时用。\n" +
                "代价是拉的人自己掉体力（PEAK 原生体力，不是饥饿值）：体力见底就拉不动，\n" +
                "松开歇一会儿会自然回复。因为力是往队友那边施的，你自己也会被链条往下带一点 ——\n" +
                "本模组里那股「负重感」就来自这里。");
            PullKey = Config.Bind("命运绑定.拉人", "拉人快捷键", KeyCode.Mouse1,
                "按住这个键开始拉人（是按住，不是按一下）。\n" +
                "默认 Mouse1 = 鼠标右键 —— 对着链条按住右键就能拉，不用另记快捷键。\n" +
                "想换键就填名字：F7 / Mouse0(左键) / E / Q ... 填 None 可以关掉。\n" +
                "按住时会自动挑「锁链上比你低得最多」的那名队友，不用事先选中谁。");
            PullForce = Config.Bind("命运绑定.拉人", "拉人上升力", 190f,
                "往上拉队友的力度。拉不动就调大（例如 300），人被拉得乱飞就调小（例如 120）。\n" +
                "这个力沿着「你 → 队友」的三维方向施加，竖直分量是满的，\n" +
                "不受上面「竖直拉力比例」的限制 —— 那一项管的是拖拽阻力，不管拉人。");
            PullStaminaPerSecond = Config.Bind("命运绑定.拉人", "拉人每秒体力消耗", 20f,
                "拉人时每秒掉多少体力。PEAK 满体力通常是 100 —— 所以 20 大约能连续拉 5 秒。\n" +
                "调到 8 可以拉很久，调到 60 就只能拽两下。");
            PullMinDrop = Config.Bind("命运绑定.拉人", "拉人最小高度差", 1.2f,
                "你对着的这条链，另一头至少要低于你这么多米，才拉得动。\n" +
                "原因是力的方向固定朝你这边（只会往上提），另一头比你高时这一拉等于把人往下拽。\n" +
                "不满足时只弹提示、**不会偷偷换成别人** —— 你指着谁就是谁。");
            PullMaxDistance = Config.Bind("命运绑定.拉人", "拉人最远距离", 18f,
                "超过这个距离就拉不动了（米）。默认 18 —— 比「拖拽起始距离」6 米宽松，\n" +
                "因为掉进坑里的队友经常离得很远。");
            PullMinStamina = Config.Bind("命运绑定.拉人", "拉人最低体力", 8f,
                "体力低于这个值就拉不动了（会提示一次）。防止体力见底还能无限拉。");
            PullNotify = Config.Bind("命运绑定.拉人", "被拉时弹提示", true,
                "有人拉你时，你这边弹一条提示。默认开。这是每台机器自己的显示偏好，不参与主机同步。");
            PullAimRequired = Config.Bind("命运绑定.拉人", "需要对着链条", true,
                "开启后，**你对着哪条链就拉哪条链另一头的人** —— 目标完全由你的视线决定，\n" +
                "不会替你自动挑人。多人时这一点很重要：你想拉谁就瞄谁的链。\n" +
                "不对着任何链子时，右键完全不动作（不扣体力、不弹提示、不影响原版右键）。\n" +
                "关掉它则退回「离我最近的那条链的另一端」，仍然不按高度挑人。");
            PullAimAngle = Config.Bind("命运绑定.拉人", "对准角度", 35f,
                "「对着链条」的容忍角度（度）。数值越大越宽松：\n" +
                "35 需要瞄得比较准；60 大概朝着那个方向就行；90 等于半个视野内都算对准。\n" +
                "链条没有碰撞体，判定是按角度算的，所以这里给的是角度不是准心。");
            AimHighlight = Config.Bind("命运绑定.拉人", "瞄准高亮", true,
                "【v0.4.1】你视线对着的那条链会亮一档，不用按任何键 —— 于是你随时都知道\n" +
                "「现在按右键会拉谁」，而不是按下去才发现拉错了人。\n" +
                "这是本地显示偏好，不参与主机同步。关掉则链子只按绷紧度变色。");

            // ---- 主机同步：决定哪些项目跟房主走 ----
            SyncFloat = new ConfigEntry<float>[] {
                MaxDistance, PoisonPerSecond, GraceSeconds, ShareRatio, ChainWidth,
                ChainThickness, ChainSpacing, ChainSlack, ChainMaxSag, ChainHideRadius, ChainTextureScale,
                TugStartDistance, MaxPullForce, MaxDragForce, DragSpeedDiff, DragRampSeconds,
                LinkDiameter, LinkWire, PullDamping
            };
            // Enabled and ToggleByHost are part of the bool payload, so the host's on/off switch
            // (while the host controls it) and toggle policy overwrite the client's. Arrays are
            // the wire order: append new entries at the end and ship the same order to every player.
            SyncBool = new ConfigEntry<bool>[] {
                ShareHunger, ShareInjury, SharePoison, DrawChain,
                ChainPhysics, EnableTug,
                ChainLinkTexture, SolidChainLinks, ChainMemory, SpringPull, CampfireShuffle,
                RequireTwoPlayers, DisableInAirport,
                Enabled, ToggleByHost
            };
            // ChainMaxPoints is the only synced int. BuildSyncBlob sizes its buffer from these
            // three arrays, so adding an entry here changes the blob length.
            SyncInt = new ConfigEntry<int>[] { ChainMaxPoints };
            // Stored before migration and reload so that the static helpers share the same
            // ConfigFile.
            PluginConfig = Config;

            // This must come after binding, because MigrateKey writes into the bound target
            // entries and skips any that are null.
            MigrateLegacyKeys();
            // Overwrites MaxDistance, PoisonPerSecond and ShareRatio with the preset values unless
            // Difficulty is Custom.
            ApplyDifficulty();

            // Applies only the patches declared on FateBoundPatch, under this plugin's Guid.
            new Harmony(Guid).PatchAll(typeof(FateBoundPatch));
            Logger.LogInfo($"{PluginName} v{PluginVersion} 已加载，难度={Difficulty.Value}，切换键={ToggleKey.Value}");
        }

        // 客机强制锁链启停与房主一致。
        internal static void EnforceHostChainToggle()
        {
            // Called every frame from Update, so a client's own change to Enabled is undone on the
            // next frame. The catch keeps a failure in here from breaking Update.
            try
            {
                // Stays false until a host blob has been applied, so nothing is forced before
                // then.
                if (!hostEnabledKnown) return;
                // With host control off, each player keeps their own switch.
                if (ToggleByHost != null && !ToggleByHost.Value) return;
                // Outside a room, or on the master client, each player's switch is left alone.
                if (!PhotonNetwork.InRoom) return;
                if (PhotonNetwork.IsMasterClient) return;
                if (Enabled == null) return;
                // The early return when the values match means the notice only shows on the frame
                // a value gets reverted.
                if (Enabled.Value == hostEnabled) return;
                Enabled.Value = hostEnabled;
                FateBoundController.FateNotify(hostEnabled ? "锁链启停由房主统一控制 —— 客机改不掉（已恢复：开）" : "锁链启停由房主统一控制 —— 客机改不掉（已恢复：关）");
            }
            catch { }
        }

        // 客机强制链条可见性与房主一致。
        internal static void EnforceHostVisuals()
        {
            // Works like EnforceHostChainToggle, but DrawChain is forced whatever ToggleByHost
            // says.
            if (!hostVisualsKnown) return;
            if (!PhotonNetwork.InRoom) return;           // 单机/未入房：各听自己的
            if (PhotonNetwork.IsMasterClient) return;     // 房主就是唯一来源
            if (DrawChain == null) return;
            if (DrawChain.Value == hostDrawChain) return; // 已经一致
            DrawChain.Value = hostDrawChain;              // 客机恢复成房主的值，并弹提示
            FateBoundController.FateNotify("链条显示由房主统一控制 —— 客机改不掉");
        }

        /// <summary>
        /// WatchConfig runs before the Enforce calls, so if a reload changes DrawChain or Enabled
        /// on a client, the host's value is restored in the same frame.
        /// </summary>
        void Update()
        {
            WatchConfig();
            EnforceHostVisuals();
            EnforceHostChainToggle();

            // Setting a key to None turns its feature off. Every key is read through SafeInput.
            if (ChainColorCycleKey != null && ChainColorCycleKey.Value != KeyCode.None
                && SafeInput.GetKeyDown(ChainColorCycleKey.Value))
            {
                CycleChainColor();
            }

            if (DebugKey != null && DebugKey.Value != KeyCode.None
                && SafeInput.GetKeyDown(DebugKey.Value))
            {
                // This class only raises the flag. It does not read it or clear it.
                DebugRequested = true;
            }

            if (ToggleKey == null || Enabled == null) return;
            KeyCode k = ToggleKey.Value;
            if (k == KeyCode.None) return;
            if (SafeInput.GetKeyDown(k))
            {
                // A client under host control cannot toggle, and the notice shows instead. Players
                // who are alone or are the master client flip the switch.
                if (ToggleByHost != null && ToggleByHost.Value && PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
                {
                    FateBoundController.FateNotify("锁链启停由房主统一控制 —— 客机按 F9 无效");
                    return;
                }

                Enabled.Value = !Enabled.Value;
                // This is set even outside a room, where it just asks for a broadcast the next
                // time one can happen.
                ForceSyncNow = true;   // 房主一开 / 一关，立刻把这一份开关广播出去
                Logger.LogInfo(Enabled.Value ? "命运绑定：命运锁链已开启" : "命运绑定：命运锁链已关闭");
            }
        }

        // ---- 日志 ----
        internal static void LogLine(string msg)
        {
            // Any logging exception is swallowed, and before Awake the call does nothing, so these
            // helpers are safe to call from anywhere.
            try { if (Instance != null) Instance.Logger.LogInfo(msg); } catch { }
        }

        internal static void LogWarn(string msg)
        {
            try { if (Instance != null) Instance.Logger.LogWarning(msg); } catch { }
        }

        // 旧版英文键名迁移（走 MigrateKey<T>）。
        // 只有**换过名的键**才会走进这里；没动过的键根本不会在旧版文件里出现。
        void MigrateLegacyKeys()
        {
            // Each call adds one to migrated only if the old key held a value different from the
            // current one.
            int migrated = 0;
            MigrateKey("FateBound", "Enabled",         Enabled,          ref migrated);
            MigrateKey("FateBound", "ToggleKey",       ToggleKey,        ref migrated);
            MigrateKey("FateBound", "Difficulty",      Difficulty,       ref migrated);
            MigrateKey("FateBound", "MaxDistance",     MaxDistance,      ref migrated);
            MigrateKey("FateBound", "GraceSeconds",    GraceSeconds,     ref migrated);
            MigrateKey("FateBound", "PoisonPerSecond", PoisonPerSecond,  ref migrated);
            MigrateKey("FateBound", "ShareRatio",      ShareRatio,       ref migrated);
            MigrateKey("FateBound", "ShareHunger",     ShareHunger,      ref migrated);
            MigrateKey("FateBound", "ShareInjury",     ShareInjury,      ref migrated);
            MigrateKey("FateBound", "SharePoison",     SharePoison,      ref migrated);
            MigrateKey("FateBound", "DrawChain",       DrawChain,        ref migrated);
            MigrateKey("FateBound", "ChainWidth",      ChainWidth,       ref migrated);
            MigrateKey("FateBound", "RequireTwoPlayers", RequireTwoPlayers, ref migrated);
            MigrateKey("FateBound", "DisableInAirport",  DisableInAirport,  ref migrated);
            MigrateKey("FateBound", "NotifyShared",    NotifyShared,     ref migrated);
            MigrateKey("FateBound", "DebugKey",        DebugKey,         ref migrated);
            MigrateKey("FateBound.Chain", "ChainPhysics",        ChainPhysics,        ref migrated);
            MigrateKey("FateBound.Chain", "ChainSpacing",        ChainSpacing,        ref migrated);
            MigrateKey("FateBound.Chain", "ChainThickness",      ChainThickness,      ref migrated);
            MigrateKey("FateBound.Chain", "ChainSlack",          ChainSlack,          ref migrated);
            MigrateKey("FateBound.Chain", "ChainMaxSag",         ChainMaxSag,         ref migrated);
            MigrateKey("FateBound.Chain", "ChainHideRadius",     ChainHideRadius,     ref migrated);
            MigrateKey("FateBound.Chain", "ChainMaxPoints",      ChainMaxPoints,       ref migrated);
            // 「链节上限」→「链节基础数量」的改名迁移
            MigrateKey("命运绑定.链条", "链节上限", ChainMaxPoints, ref migrated);
            MigrateKey("FateBound.Chain", "ChainTopology",       ChainTopology,       ref migrated);
            MigrateKey("FateBound.Chain", "ChainLinkTexture",    ChainLinkTexture,    ref migrated);
            MigrateKey("FateBound.Chain", "ChainTextureScale",   ChainTextureScale,   ref migrated);
            MigrateKey("FateBound.Chain", "ChainTautFeedback",   ChainTautFeedback,   ref migrated);
            MigrateKey("FateBound.Chain", "ChainColor",          ChainColor,          ref migrated);
            MigrateKey("FateBound.Chain", "ChainColorCycleKey",  ChainColorCycleKey,  ref migrated);
            MigrateKey("FateBound.Sync",  "SyncFromHost",        SyncFromHost,        ref migrated);
            MigrateKey("FateBound.Sync",  "SyncIntervalSeconds", SyncIntervalSeconds, ref migrated);
            MigrateKey("FateBound.Tug",   "EnableTug",           EnableTug,           ref migrated);
            MigrateKey("FateBound.Tug",   "TugStartDistance",    TugStartDistance,    ref migrated);
            MigrateKey("FateBound.Tug",   "ChainTautRatio",      ChainTautRatio,      ref migrated);
            MigrateKey("FateBound.Tug",   "MaxPullForce",        MaxPullForce,        ref migrated);
            MigrateKey("FateBound.Tug",   "MaxDragForce",        MaxDragForce,        ref migrated);
            MigrateKey("FateBound.Tug",   "DragSpeedDiff",       DragSpeedDiff,       ref migrated);
            MigrateKey("FateBound.Tug",   "DragRampSeconds",     DragRampSeconds,     ref migrated);

            // The file is saved only when at least one value actually changed. A failed save is
            // ignored.
            if (migrated > 0)
            {
                try { Config.Save(); } catch { }
                LogLine($"已把 {migrated} 项旧版英文配置迁移到中文键名（旧键已从配置文件里移除）。");
            }
        }

        /// <summary>
        /// Binds the old key using the target's current value as its default. A key missing from
        /// the file then reads back equal and counts nothing. A stored value that differs is copied
        /// over. For example, FateBound.MaxDistance=45 with a target of 30 sets the target to 45
        /// and adds one. Equals compares boxed values, so enums and KeyCode work. Remove then drops
        /// the old definition. Any exception is logged for this key only, and the other keys still
        /// migrate.
        /// </summary>
        void MigrateKey<T>(string oldSection, string oldKey, ConfigEntry<T> target, ref int migrated)
        {
            if (target == null) return;
            try
            {
                var def = new ConfigDefinition(oldSection, oldKey);
                var legacy = Config.Bind(oldSection, oldKey, target.Value, "（旧版英文键名，已迁移到对应的中文键，这一项可以忽略）");
                if (!Equals(legacy.Value, target.Value))
                {
                    target.Value = legacy.Value;
                    migrated++;
                }
                Config.Remove(def);
            }
            catch (Exception e)
            {
                LogWarn("旧配置迁移失败 " + oldSection + "." + oldKey + "：" + e.Message);
            }
        }

        // ---- 链条颜色 ----
        // 颜色字符串没变就直接用缓存，解析失败退回古铜色。
        internal static Color ChainBaseColor()
        {
            // The cache key is the string itself, so parsing happens only when the setting's text
            // changes. The string == operator compares by value.
            string key = ChainColor != null ? ChainColor.Value : null;
            if (key == colorCacheKey) return colorCacheVal;
            Color parsed;
            // A failed parse caches the fallback for that text, so the same bad value is not
            // parsed again.
            if (!TryParseHex(key, out parsed)) parsed = ChainColorFallback;
            colorCacheKey = key;
            colorCacheVal = parsed;
            return parsed;
        }

        /// <summary>
        /// Trims the input, strips one leading '#', and accepts 6 or 8 hex digits. Only the first
        /// six are read, so the result's alpha is always 1. For example, "#C08A4A" gives
        /// r=192/255≈0.753. On failure it returns false and leaves c as white.
        /// </summary>
        internal static bool TryParseHex(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            if (s.Length != 6 && s.Length != 8) return false;
            int r, g, b;
            if (!int.TryParse(s.Substring(0, 2), NumberStyles.HexNumber, null, out r)) return false;
            if (!int.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, null, out g)) return false;
            if (!int.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, null, out b)) return false;
            c = new Color(r / 255f, g / 255f, b / 255f);
            return true;
        }

        internal static void CycleChainColor()
        {
            if (ChainColor == null) return;
            // The value is upper-cased so that "#c08a4a" matches a preset. A value without '#', or
            // one not in the list, leaves found at -1, so the cycle starts from the first preset.
            string current = (ChainColor.Value ?? "").Trim().ToUpperInvariant();
            int found = -1;
            for (int i = 0; i < ChainColorPresets.Length; i++)
            {
                if (ChainColorPresets[i][0] == current) { found = i; break; }
            }
            // The index wraps around. For example, found=7 (the last of 8 presets) gives (7+1)%8 =
            // 0.
            int next = (found + 1) % ChainColorPresets.Length;
            ChainColor.Value = ChainColorPresets[next][0];
            // Saving keeps the choice across restarts. The saved text then differs from what
            // WatchConfig recorded, so its next poll on a host or solo player treats it as a file
            // edit and reloads.
            try { if (Instance != null) Instance.Config.Save(); } catch { }
            FateBoundController.FateNotify("链条颜色：" + ChainColorPresets[next][1] + "（" + ChainColorPresets[next][0] + "）");
        }

        // ---- 主机参数同步：打包 / 解包 ----
        // 格式：魔数、浮点数个数、各浮点、布尔个数、各布尔（1 字节）、整数个数、各整数。
        internal static byte[] BuildSyncBlob()
        {
            // The size is 8 bytes (magic and float count), 4 per float, 4 for the bool count, 1
            // per bool, 4 for the int count, and 4 per int. With 19 floats, 15 bools and 1 int
            // that comes to 8+76+4+15+4+4 = 111 bytes. Call this only after Awake has filled the
            // arrays.
            byte[] blob = new byte[8 + SyncFloat.Length * 4 + 4 + SyncBool.Length + 4 + SyncInt.Length * 4];
            int pos = 0;
            // Writes the low byte first, so the int is little-endian on any machine.
            void PutInt(int v)
            {
                blob[pos++] = (byte)v;
                blob[pos++] = (byte)(v >> 8);
                blob[pos++] = (byte)(v >> 16);
                blob[pos++] = (byte)(v >> 24);
            }
            PutInt(SYNC_MAGIC);
            PutInt(SyncFloat.Length);
            foreach (var entry in SyncFloat)
                PutInt(BitConverter.ToInt32(BitConverter.GetBytes(entry.Value), 0));
            PutInt(SyncBool.Length);
            foreach (var entry in SyncBool)
                blob[pos++] = (byte)(entry.Value ? 1 : 0);
            PutInt(SyncInt.Length);
            foreach (var entry in SyncInt)
                PutInt(entry.Value);
            return blob;
        }

        internal static bool ApplySyncBlob(byte[] blob)
        {
            // Anything null or shorter than 20 bytes is rejected before any read. The sections are
            // applied one by one, so a failure in a later section returns false with the earlier
            // sections already written.
            if (blob == null || blob.Length < 20) return false;
            int pos = 0;
            // Reassembles a little-endian int and moves pos forward 4 bytes.
            int ReadInt()
            {
                int v = blob[pos] | blob[pos + 1] << 8 | blob[pos + 2] << 16 | blob[pos + 3] << 24;
                pos += 4;
                return v;
            }

            // The magic number and every count must match this build's arrays exactly. A peer with
            // a different set of synced entries has its blob rejected, not partly mapped.
            if (ReadInt() != SYNC_MAGIC) return false;
            if (ReadInt() != SyncFloat.Length) return false;
            // Checks that the whole float section fits before the loop reads it.
            if (pos + SyncFloat.Length * 4 > blob.Length) return false;
            for (int i = 0; i < SyncFloat.Length; i++)
                SyncFloat[i].Value = BitConverter.ToSingle(blob, pos + i * 4);
            pos += SyncFloat.Length * 4;

            if (ReadInt() != SyncBool.Length) return false;
            if (pos + SyncBool.Length > blob.Length) return false;
            // Enabled is in SyncBool, so its value is captured before the loop overwrites it.
            bool wasEnabled = Enabled.Value;
            for (int i = 0; i < SyncBool.Length; i++)
                SyncBool[i].Value = blob[pos + i] != 0;
            pos += SyncBool.Length;
            // The host's ToggleByHost is applied just above. Off means every player keeps their
            // own Enabled, so the host's value does not overwrite it.
            if (ToggleByHost != null && !ToggleByHost.Value) Enabled.Value = wasEnabled;

            // These cached values are what EnforceHostVisuals and EnforceHostChainToggle compare
            // against every frame. hostEnabled is read after the restore above, and
            // EnforceHostChainToggle ignores it anyway while ToggleByHost is off.
            if (DrawChain != null)
            {
                hostDrawChain = DrawChain.Value;
                hostVisualsKnown = true;
            }
            if (Enabled != null)
            {
                hostEnabled = Enabled.Value;
                hostEnabledKnown = true;
            }
            // Notifies only when the applied blob actually flipped this player's switch.
            if (Enabled.Value != wasEnabled)
                FateBoundController.FateNotify(Enabled.Value ? "命运锁链被房主开启了" : "命运锁链被房主关闭了");

            // The int section comes last, so pos is not moved forward after it.
            if (ReadInt() != SyncInt.Length) return false;
            if (pos + SyncInt.Length * 4 > blob.Length) return false;
            for (int i = 0; i < SyncInt.Length; i++)
                SyncInt[i].Value = BitConverter.ToInt32(blob, pos + i * 4);
            return true;
        }

        // 单机或房主改了配置，就尽快广播一次。
        static void MarkConfigChanged()
        {
            // Only a player who is alone or is the master client asks for a broadcast. A client's
            // edits are never pushed.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
                ForceSyncNow = true;
        }

        internal static void WatchConfig()
        {
            // Uses unscaled time, so polling goes on even when the game's time scale is zero. The
            // file is read at most once per second.
            float now = Time.unscaledTime;
            if (now < cfgPollAt) return;
            cfgPollAt = now + 1f;
            try
            {
                // The first pass records the Difficulty baseline, so only a later change counts.
                if (!cfgWatched && Difficulty != null) cfgLastDifficulty = Difficulty.Value;

                // A client that follows the host skips both the difficulty check and the file
                // reload. Because cfgLastText is not updated here, the first poll after it stops
                // following compares against old or null text and reloads.
                if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                    && SyncFromHost != null && SyncFromHost.Value)
                {
                    // 客机跟随房主参数时不做本地热重载。
                    cfgWatched = true;
                    return;
                }

                // Catches a Difficulty change made in memory, not through the file. The first pass
                // recorded the baseline above, so it never counts as a change.
                if (cfgWatched && Difficulty != null && Difficulty.Value != cfgLastDifficulty)
                {
                    cfgLastDifficulty = Difficulty.Value;
                    ApplyDifficulty();
                    MarkConfigChanged();
                    FateBoundController.FateNotify($"难度已切换：{DifficultyLabel(Difficulty.Value)}");
                }

                if (PluginConfig != null && !string.IsNullOrEmpty(PluginConfig.ConfigFilePath)
                    && File.Exists(PluginConfig.ConfigFilePath))
                {
                    // The first pass only records the text. Later, any difference reloads the
                    // file, reapplies the preset, resets the difficulty baseline and asks for a
                    // broadcast.
                    string raw = File.ReadAllText(PluginConfig.ConfigFilePath);
                    if (cfgWatched && raw != cfgLastText)
                    {
                        PluginConfig.Reload();
                        ApplyDifficulty();
                        cfgLastDifficulty = Difficulty.Value;
                        MarkConfigChanged();
                        FateBoundController.FateNotify($"配置已重新载入\u3000难度：{DifficultyLabel(Difficulty.Value)}");
                        // The file is read again so the recorded text is what is on disk after the
                        // reload and preset writes. If those writes saved the file, they would
                        // otherwise look like another edit on the next poll.
                        raw = File.ReadAllText(PluginConfig.ConfigFilePath);
                    }
                    cfgLastText = raw;
                }

                cfgWatched = true;
            }
            catch (Exception e)
            {
                // Marked as watched even on failure, so one bad read does not keep the watcher
                // stuck on its first pass.
                cfgWatched = true;
                LogWarn("配置热重载失败：" + e.Message);
            }
        }

        internal static void ApplyDifficulty()
        {
            // A null or Custom Difficulty leaves all three values alone. The values written here
            // are in SyncFloat, so on a client the next host blob replaces them.
            if (Difficulty == null || Difficulty.Value == FateDifficulty.Custom) return;
            switch (Difficulty.Value)
            {
                case FateDifficulty.Easy:
                    MaxDistance.Value = 50f; PoisonPerSecond.Value = 0.02f; ShareRatio.Value = 0.6f;
                    break;
                case FateDifficulty.Hell:
                    MaxDistance.Value = 15f; PoisonPerSecond.Value = 0.07f; ShareRatio.Value = 1.0f;
                    break;
                // Normal and any unrecognized enum value both get the 30 m, 0.035 and 1.0 values.
                case FateDifficulty.Normal:
                default:
                    MaxDistance.Value = 30f; PoisonPerSecond.Value = 0.035f; ShareRatio.Value = 1.0f;
                    break;
            }
        }

        /// <summary>
        /// Any value that is not Easy, Hell or Custom shows the Normal label.
        /// </summary>
        internal static string DifficultyLabel(FateDifficulty d)
        {
            switch (d)
            {
                case FateDifficulty.Easy:   return "简单";
                case FateDifficulty.Hell:   return "地狱";
                case FateDifficulty.Custom: return "自定义";
                default:                    return "普通";
            }
        }
    }
}
