using System.Collections.Generic;
using UnityEngine;

namespace MilaLioSolo
{
    /// <summary>
    /// Language of the on-screen load notice: Chinese when the game runs in Simplified or Traditional
    /// Chinese, as for the biome title. Localize replaces the fixed sentences of the notices; names,
    /// versions and error details stay as they are.
    /// </summary>
    internal static class NoticeText
    {
        static readonly KeyValuePair<string, string>[] Phrases =
        {
            new KeyValuePair<string, string>("Mivanix 1.0.7 failed to load: ", "Mivanix 1.0.7 加载失败："),
            new KeyValuePair<string, string>(" Details: BepInEx/LogOutput.log.", " 详情见 BepInEx/LogOutput.log。"),
            new KeyValuePair<string, string>(" could not start. See BepInEx/LogOutput.log.", " 无法启动。详情见 BepInEx/LogOutput.log。"),
            new KeyValuePair<string, string>("Mivanix build/settings mismatch with host; install the same Mivanix release and settings", "Mivanix 版本或设置与房主不一致；请安装相同的 Mivanix 版本和设置"),
            new KeyValuePair<string, string>("Mivanix 1.0.7 did not finish loading this biome: ", "Mivanix 1.0.7 未能完成此地区的加载："),
            new KeyValuePair<string, string>(". The terrain here is incomplete. If this does not clear, return to the Airport, restart PEAK on every PC and try again.", "。此处地形不完整。如果问题持续，请返回机场，在每台电脑上重启 PEAK 后再试。"),
            new KeyValuePair<string, string>("Waiting for the host to publish this Mivanix run.", "正在等待房主发布本次 Mivanix 攀登。"),
            new KeyValuePair<string, string>("Mivanix Continue map choice is unavailable. Return to the lobby and retry Continue.", "无法使用 Mivanix 继续游戏的地图选择。请返回大厅后重试继续游戏。"),
            new KeyValuePair<string, string>("Mivanix Continue map record does not match this save. Restore the matching save and map record, or start a new run.", "Mivanix 继续游戏的地图记录与此存档不符。请恢复相符的存档和地图记录，或开始新的攀登。"),
            new KeyValuePair<string, string>("Cannot read Mivanix Continue map: ", "无法读取 Mivanix 继续游戏地图："),
            new KeyValuePair<string, string>("Mivanix map required for Continue: ", "继续游戏需要 Mivanix 地图："),
            new KeyValuePair<string, string>("Mivanix map required: ", "需要 Mivanix 地图："),
            new KeyValuePair<string, string>(". Install it and rejoin.", "。请安装后重新加入。"),
            new KeyValuePair<string, string>("Mivanix map inventory required from ", "需要以下玩家的 Mivanix 地图清单："),
            new KeyValuePair<string, string>(". Check that everyone installed the same build.", "。请确认所有人安装了相同的版本。"),
            new KeyValuePair<string, string>("The lobby has no matching Mivanix maps.", "大厅中没有所有人共有的 Mivanix 地图。"),
            new KeyValuePair<string, string>("Mivanix 1.0.7 was not detected for ", "未在以下玩家处检测到 Mivanix 1.0.7："),
            new KeyValuePair<string, string>(". Install the same release on every PC and rejoin.", "。请在每台电脑上安装相同版本后重新加入。"),
            new KeyValuePair<string, string>(". This PC uses 1.0.7 (Mivanix/1). Match versions and rejoin.", "。本机使用 1.0.7 (Mivanix/1)。请统一版本后重新加入。"),
            new KeyValuePair<string, string>(" uses Mivanix ", " 使用 Mivanix "),
        };
        static Font chineseFont;

        internal static bool Chinese => LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.SimplifiedChinese || LocalizedText.CURRENT_LANGUAGE == LocalizedText.Language.TraditionalChinese;

        internal static string Localize(string english)
        {
            if (!Chinese || english == null) return english;
            foreach (KeyValuePair<string, string> phrase in Phrases) english = english.Replace(phrase.Key, phrase.Value);
            return english;
        }

        internal static Font ChineseFont()
        {
            if (!chineseFont) chineseFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "Microsoft JhengHei", "PingFang SC", "Noto Sans CJK SC", "SimHei" }, 21);
            return chineseFont;
        }
    }
}
