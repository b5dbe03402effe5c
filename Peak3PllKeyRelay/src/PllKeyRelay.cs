// PEAK 3 "PLL Extended" key-replication candidate.
// NOT a PLL release.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Peak3PllKeyRelay;

/// <summary>
/// Pure so the admission gate can be covered without Steam, BepInEx or
/// Unity: a lobby/member key reaches the canonical code only when it is
/// (a) PLL's own namespace and (b) a real, complete datum, never the
/// native tri-state ("" meaning both missing AND genuinely empty) and
/// never when PLL's native copy is already authoritative.
/// </summary>
public static class KeyRelayPolicy
{
    public const string Namespace = "af.pll.library/";
    public const string AliasPrefix = "relay_";
    public const int   MaxKey = 255;       // Steam shared-memory key limit

    public static bool Eligible(string key)
    {
        // A key equal to the bare namespace, or one whose alias would be too long, is never
        // admitted. Every admitted key therefore has a non-null Alias, which the postfixes rely on
        // when they use "!".
        return key is not null && key.StartsWith(Namespace)
               && key.Length > Namespace.Length
               && Alias(key) is not null;
    }

    /// <summary>Parse a CSV allow-list: trimmed, blanks dropped, duplicates
    /// merged, and every name that is NOT a PLL key is rejected (reported
    /// via <paramref name="rejected"/>) rather than silently passed through.</summary>
    public static HashSet<string> ParseKeys(string csv, List<string> rejected)
    {
        var keys = new HashSet<string>();
        foreach (var raw in (csv ?? "").Split(','))
        {
            var key = raw.Trim();
            if (key.Length == 0) continue;
            if (Eligible(key)) keys.Add(key);
            else if (rejected is not null) rejected.Add(key);
        }
        return keys;
    }

    // Relayed copies live under lowercase-hex aliases of the UTF-8 name;
    // a name whose alias would exceed MaxKey gets none.
    public static string? Alias(string key)
    {
        if (key is null) return null;
        var hex = new System.Text.StringBuilder(AliasPrefix);
        foreach (var b in System.Text.Encoding.UTF8.GetBytes(key))
            hex.Append(b.ToString("x2"));
        return hex.Length <= MaxKey ? hex.ToString() : null;
    }
    public static string? FromAlias(string alias)
    {
        // Only the exact shape Alias produces decodes: the prefix, then an even number of
        // lowercase hex digits. Anything else returns null.
        if (alias is null || !alias.StartsWith(AliasPrefix)
            || (alias.Length - AliasPrefix.Length) % 2 != 0) return null;
        var bytes = new byte[(alias.Length - AliasPrefix.Length) / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            int hi = Hex(alias[AliasPrefix.Length + 2 * i]),
                lo = Hex(alias[AliasPrefix.Length + 2 * i + 1]);
            if (hi < 0 || lo < 0) return null;
            bytes[i] = (byte)(hi * 16 + lo);
        }
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
    /// <summary>
    /// Uppercase digits map to -1 on purpose, so every alias has a single spelling.
    /// </summary>
    private static int Hex(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        _ => -1,
    };

    /// <summary>Mirror a native lobby write under its alias only when the
    /// native call genuinely succeeded, this client owns the lobby, and
    /// the reentrancy guard is clear. Anything else is a no-op; a typo
    /// here could otherwise leak the real key into lobby metadata.</summary>
    public static bool MirrorLobbyWrite(bool keyRelayed, bool originalAccepted,
                                        bool localIsOwner, int reentrancy)
    {
        return keyRelayed && originalAccepted && localIsOwner && reentrancy == 0;
    }

    /// <summary>
    /// SetLobbyMemberData returns void, so unlike the lobby case there is no native success flag to
    /// require.
    /// </summary>
    public static bool MirrorMemberWrite(bool keyRelayed, bool localIsMember, int reentrancy)
    {
        return keyRelayed && localIsMember && reentrancy == 0;
    }

    /// <summary>Resolve a native read of an eligible key against its
    /// alias. <see cref="RelayRead.MismatchKeepNative"/> keeps a non-empty
    /// native value even when the relayed copy disagrees.</summary>
    public static RelayRead Decide(string? native, string? relayed)
    {
        // A null native value passes through unchanged. Only an empty native string counts as a
        // candidate for the relayed copy.
        if (native is null) return RelayRead.UseNative;
        if (native.Length > 0) return relayed is { Length: > 0 } && relayed != native
            ? RelayRead.MismatchKeepNative : RelayRead.UseNative;
        // When both copies are empty the result is Missing, and the caller leaves the native "" as
        // it is.
        return relayed is { Length: > 0 } ? RelayRead.UseRelay : RelayRead.Missing;
    }
}

public enum RelayRead { UseNative, UseRelay, MismatchKeepNative, Missing }

/// <summary>
/// After a genuine native Steam write under an allow-listed
/// "af.pll.library/*" key, mirror that exact string under a dot-free hex
/// alias, and prefer the alias at read time only where the native copy
/// came back empty, logging any disagreement.
/// </summary>
[BepInPlugin(Guid, "PEAK 3 PLL Key Relay (candidate)", Version)]
[BepInDependency("af.pll.library")]
public sealed class PllKeyRelay : BaseUnityPlugin
{
    public const string Version = "0.0.3";
    public const string Guid = "local.peak3.pll.keyrelay";

    /// <summary>Only this build of PLL 5.9.10 is supported.</summary>
    private const string PllSha = "C8A19DEB990089E0BAB9FBE21CF29146937C098945EB7204EF4D883BB9B955E7";

    /// <summary>
    /// This set stays empty unless Awake passes every check, so a postfix that somehow runs while
    /// the relay is inactive matches no key.
    /// </summary>
    private static HashSet<string> keys = new();
    private static int reentrancy;
    private static string? logPath;
    private readonly static HashSet<string> once = new();
    private static int lines;

    private void Awake()
    {
        var enabled = Config.Bind("Relay", "Enabled", false,
            "Off by default. Enable only after the v2 diagnostic confirmed slash-key replication loss.");
        var keysConfig = Config.Bind("Relay", "Keys",
            "af.pll.library/admission",
            "Comma-separated PLL keys (must start with af.pll.library/). Add only keys the v2 probe observed PLL writing.");
        // The directory must exist before the first Log call below, because Log only appends and
        // swallows any failure.
        logPath = Path.Combine(Application.persistentDataPath, "Mivanix/pll-key-relay.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        var rejected = new List<string>();
        keys = KeyRelayPolicy.ParseKeys(keysConfig.Value, rejected);
        var pll = Chainloader.PluginInfos.Values.FirstOrDefault(p => p.Metadata.GUID == "af.pll.library");
        // The version, the file hash and a non-empty key set must all hold. A missing plugin or an
        // unreadable file makes Sha return null, which never equals PllSha.
        var deactivate = !enabled.Value ? "disabled in config"
            : pll is null || pll.Metadata.Version.ToString() != "5.9.10" || Sha(pll.Location) != PllSha ? "different PLL build"
            : keys.Count == 0 ? "no eligible keys"
            : null;
        // Rejected names are logged before the deactivation check, so they are recorded even when
        // the relay stays off.
        if (rejected.Count > 0)
            Log("rejected-keys", string.Join(",", rejected.ToArray()), "", "");
        if (deactivate is not null)
        {
            Logger.LogInfo("PLL key relay inactive: " + deactivate + ".");
            Log("inactive", deactivate, "", "");
            return;
        }
        // Verify the Steamworks signatures before patching anything; a
        // mismatch leaves the relay inactive.
        var steam = typeof(SteamMatchmaking);
        MethodInfo setLobbyData, deleteLobbyData, getLobbyData, setMemberData, getMemberData;
        try
        {
            setLobbyData    = Required(steam, nameof(SteamMatchmaking.SetLobbyData), typeof(bool), typeof(CSteamID), typeof(string), typeof(string));
            deleteLobbyData = Required(steam, nameof(SteamMatchmaking.DeleteLobbyData), typeof(bool), typeof(CSteamID), typeof(string));
            getLobbyData    = Required(steam, nameof(SteamMatchmaking.GetLobbyData), typeof(string), typeof(CSteamID), typeof(string));
            setMemberData   = Required(steam, nameof(SteamMatchmaking.SetLobbyMemberData), typeof(void), typeof(CSteamID), typeof(string), typeof(string));
            getMemberData   = Required(steam, nameof(SteamMatchmaking.GetLobbyMemberData), typeof(string), typeof(CSteamID), typeof(CSteamID), typeof(string));
        }
        catch (Exception exception)
        {
            Logger.LogError("PLL relay inactive: " + exception);
            Log("inactive", "Steamworks API changed", "", "");
            return;
        }
        var harmony = new Harmony(Guid);
        try
        {
            harmony.Patch(setLobbyData, postfix: new HarmonyMethod(typeof(PllKeyRelay), nameof(PostSetLobbyData)));
            harmony.Patch(deleteLobbyData, postfix: new HarmonyMethod(typeof(PllKeyRelay), nameof(PostDeleteLobbyData)));
            harmony.Patch(getLobbyData, postfix: new HarmonyMethod(typeof(PllKeyRelay), nameof(PostGetLobbyData)));
            harmony.Patch(setMemberData, postfix: new HarmonyMethod(typeof(PllKeyRelay), nameof(PostSetLobbyMemberData)));
            harmony.Patch(getMemberData, postfix: new HarmonyMethod(typeof(PllKeyRelay), nameof(PostGetLobbyMemberData)));
        }
        catch (Exception exception)
        {
            // Patches that were applied before the failure are removed, so the relay is never left
            // half-installed.
            harmony.UnpatchSelf();
            Logger.LogError("PLL relay inactive: " + exception);
            Log("inactive", "Steamworks patch failed", "", "");
            return;
        }
        Logger.LogInfo("PLL key relay active for: " + string.Join(", ", keys.ToArray()));
        Log("active", string.Join(",", keys.ToArray()), "", "");
    }

    private static MethodInfo Required(Type t, string name, Type result, params Type[] args)
    {
        // ExactBinding plus the return-type check reject overloads and changed signatures. The
        // thrown MissingMethodException is caught in Awake.
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.ExactBinding;
        var method = t.GetMethod(name, flags, null, args, null);
        if (method is null || method.ReturnType != result) throw new MissingMethodException(t.FullName, name);
        return method;
    }

    /// <summary>Postfix on SteamMatchmaking.SetLobbyData(CSteamID, string, string).</summary>
    private static void PostSetLobbyData(CSteamID __0, string __1, string __2, bool __result)
    {
        // The alias write below goes back through this same patched SetLobbyData. The counter
        // stops that nested call from mirroring again.
        if (reentrancy > 0 || !keys.Contains(__1)) return;
        // Only the owner's write is mirrored; MirrorLobbyWrite also requires the native call to
        // have returned true.
        var owner = SteamMatchmaking.GetLobbyOwner(__0) == SteamUser.GetSteamID();
        if (!KeyRelayPolicy.MirrorLobbyWrite(true, __result, owner, reentrancy))
        {
            Log("mirror-skipped", __1, __0.m_SteamID.ToString(), "accepted=" + __result + " owner=" + owner);
            return;
        }
        reentrancy++;
        try
        {
            var ok = SteamMatchmaking.SetLobbyData(__0, KeyRelayPolicy.Alias(__1)!, __2);
            Log("mirror-lobby", __1, __0.m_SteamID.ToString(), "ok=" + ok);
        }
        finally { reentrancy--; }
    }

    private static void PostDeleteLobbyData(CSteamID __0, string __1, bool __result)
    {
        // The alias is deleted only when the native delete succeeded, which keeps the two copies
        // paired.
        if (reentrancy > 0 || !keys.Contains(__1) || !__result) return;
        reentrancy++;
        try { SteamMatchmaking.DeleteLobbyData(__0, KeyRelayPolicy.Alias(__1)!); Log("mirror-delete", __1, __0.m_SteamID.ToString(), ""); }
        finally { reentrancy--; }
    }

    /// <summary>Postfix on GetLobbyData: the canonical read. Falls back to
    /// the relayed copy when the native value is empty; a disagreeing
    /// native value is kept and logged.</summary>
    private static void PostGetLobbyData(CSteamID __0, string __1, ref string __result)
    {
        if (reentrancy > 0 || !keys.Contains(__1)) return;
        // The alias read passes through this patched GetLobbyData. Raising the counter stops the
        // nested postfix from resolving it a second time.
        reentrancy++;
        string relayed;
        try { relayed = SteamMatchmaking.GetLobbyData(__0, KeyRelayPolicy.Alias(__1)!); }
        finally { reentrancy--; }
        // Decide runs after the counter is restored, and only this outer call may rewrite
        // __result.
        Apply(KeyRelayPolicy.Decide(__result, relayed), ref __result, relayed, "lobby", __1, __0.m_SteamID.ToString());
    }

    /// <summary>Member-metadata mirror.</summary>
    private static void PostSetLobbyMemberData(CSteamID __0, string __1, string __2)
    {
        if (reentrancy > 0 || !keys.Contains(__1)) return;
        // Only mirror while this client is a member of the lobby.
        var self = SteamUser.GetSteamID();
        var isMember = false;
        // This is a linear scan over the members that stops at the first match. Zero members means
        // the write is not mirrored.
        var n = SteamMatchmaking.GetNumLobbyMembers(__0);
        for (var i = 0; i < n && !isMember; i++)
            isMember = SteamMatchmaking.GetLobbyMemberByIndex(__0, i) == self;
        if (!KeyRelayPolicy.MirrorMemberWrite(true, isMember, reentrancy)) return;
        reentrancy++;
        try { SteamMatchmaking.SetLobbyMemberData(__0, KeyRelayPolicy.Alias(__1)!, __2); Log("mirror-member", __1, __0.m_SteamID.ToString(), ""); }
        finally { reentrancy--; }
    }

    private static void PostGetLobbyMemberData(CSteamID __0, CSteamID __1, string __2, ref string __result)
    {
        if (reentrancy > 0 || !keys.Contains(__2)) return;
        reentrancy++;
        string relayed;
        try { relayed = SteamMatchmaking.GetLobbyMemberData(__0, __1, KeyRelayPolicy.Alias(__2)!); }
        finally { reentrancy--; }
        // The scope carries the member id, so Log's de-duplication keeps events for different
        // members apart.
        Apply(KeyRelayPolicy.Decide(__result, relayed), ref __result, relayed, "member:" + __1.m_SteamID, __2, __0.m_SteamID.ToString());
    }

    private static void Apply(RelayRead decision, ref string result, string relayed, string scope, string key, string lobby)
    {
        // Only UseRelay replaces the result. A mismatch keeps the native value and is only logged.
        if (decision == RelayRead.UseRelay) { result = relayed; Log("read-relayed", key, lobby, scope); }
        else if (decision == RelayRead.MismatchKeepNative) Log("read-mismatch-kept-native", key, lobby, scope);
    }

    private static string? Sha(string path)
    {
        try
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            // BitConverter gives uppercase pairs joined by '-'. Removing the dashes yields the
            // same uppercase form as PllSha.
            return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
        }
        catch { return null; }
    }

    private static void Log(string what, string key, string lobby, string detail)
    {
        // Identical events are written once per session. Because of the short-circuit, only new
        // events advance the counter, and writes stop after about 2000 lines.
        if (!once.Add(what + "|" + key + "|" + lobby + "|" + detail) || lines++ > 2000) return;
        try { File.AppendAllText(logPath!, "{\"version\":\"" + Version + "\",\"utc\":\"" + DateTime.UtcNow.ToString("O") + "\",\"event\":\"" + what + "\",\"key\":\"" + System.Text.Json.JsonEncodedText.Encode(key) + "\",\"lobby\":\"" + System.Text.Json.JsonEncodedText.Encode(lobby) + "\",\"detail\":\"" + System.Text.Json.JsonEncodedText.Encode(detail) + "\"}" + Environment.NewLine); }
        catch { }
    }
}
