/*
 * Loads a prepared map layout into the WilIsland scene and reports progress and failures on
 * screen. Awake checks compatibility, applies the Harmony patches and subscribes to scene events;
 * loading Title resets run state, loading WilIsland marks the run pending, and unloading WilIsland
 * tears down everything built for it. Each Update first waits for the room's map choice, then
 * calls StartRun once to read the layout packet, then starts the SafeApply coroutine after
 * readiness holds steadily. LateUpdate shows the most important message in an overlay. Any
 * exception goes to Fail, which clears valid so Update stops until Title is loaded again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PLL.Library;
using HarmonyLib;
using Peak;
using Photon.Pun;
using MilaLioGeneration;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Debug = UnityEngine.Debug;

namespace MilaLioSolo {
/// <summary>
/// DefaultExecutionOrder(-10000) makes Unity run this component's Awake, Update and LateUpdate
/// before components with the default order.
/// </summary>
[BepInPlugin("local.peak.milalio.solo", "Mivanix Prepared Maps and Multiplayer", "1.0.7")]
[BepInDependency("af.pll.library")]
[DefaultExecutionOrder(-10000)]
public sealed class SoloGenerationPlugin : BaseUnityPlugin {
    /// <summary>
    /// Static so the nested Harmony hooks and ClearResumeRequest can reach the live plugin; each of
    /// them checks it for null first.
    /// </summary>
    private static SoloGenerationPlugin instance;
    /// <summary>
    /// valid gates Update. requested makes StartRun happen once per WilIsland load. applying stays
    /// true while Apply runs, so the readiness step cannot start a second assembly.
    /// </summary>
    private Harmony harmony; private string status = "Waiting for a run"; private string readyFolder; private string error; private string runRoot; private string mapIssue; private bool requested, resumeRequested, applying, valid;
    /// <summary>
    /// owned collects meshes created by RuntimeAssembler, which are destroyed when WilIsland
    /// unloads. stableReadyFrames counts consecutive passing readiness checks for the same terrain
    /// frame.
    /// </summary>
    private int stableReadyFrames; private Transform waitingFrame; private readonly List<Mesh> owned=new List<Mesh>(); private float began, nextReport; private LayoutPacket packet;
    /// <summary>
    /// Shared with the static title hook; it is reset whenever Title or WilIsland loads.
    /// </summary>
    private static readonly EntryTitleGate titleGate=new EntryTitleGate();
    private Text loadNotice; private string failureNotice;
    private const string ShownVersion="1.0.7";
    private Material[] pendingTreeTextures;
    public static bool LocalMapReady { get; private set; }

    /// <summary>
    /// If any step throws, the catch removes the scene handlers, the shared world install and the
    /// patches, then calls Fail, so a half-initialised plugin leaves nothing active.
    /// </summary>
    private void Awake(){instance=this; runRoot=Path.Combine(Application.persistentDataPath,"Mivanix");
        // The scene handlers are added and valid is set only after every check and patch has
        // succeeded.
        try{NativeCompatibility.CheckCore();harmony=new Harmony("local.peak.milalio.solo");harmony.PatchAll(typeof(SoloGenerationPlugin).Assembly);ProfileBiome.Verify(BepInEx.Paths.PluginPath);ReleaseRoute.Verify(FileManager.LayoutOrder,FileManager.DoOrder,FileManager.GenerativeMap,FileManager.InfiniteMap);Logger.LogInfo("PLL loaded the Mivanix route before startup.");SharedWorld.Install(gameObject);SceneManager.sceneLoaded+=SceneLoaded;SceneManager.sceneUnloaded+=SceneUnloaded;valid=true;
        }catch(Exception e){SceneManager.sceneLoaded-=SceneLoaded;SceneManager.sceneUnloaded-=SceneUnloaded;SharedWorld.Uninstall(gameObject);harmony?.UnpatchSelf();harmony=null;Fail(e);}
    }
    private void SceneLoaded(Scene scene,LoadSceneMode mode){if(scene.name=="Title"||scene.name=="WilIsland"){titleGate.Reset();LocalMapReady=false;mapIssue=null;}
        // Returning to Title restores valid only if Harmony patched successfully, so a failure
        // during a run can be retried from Title, while a failure in Awake stays permanent.
        // Revision is bumped so other readers notice the cleared folder.
        if(scene.name=="Title"){MapRotation.Reset(false);ContinueCosmetics.Clear();if(harmony!=null){valid=true;error=null;}resumeRequested=false;requested=false;LocalMapReady=false;RunData.Pending=false;RunData.Dynamic=false;RunData.Folder=null;GeneratedData.UseFolder(null);RunData.Revision++;status="Waiting for a new solo run";}
        // Clearing requested here lets Update call StartRun again for this load.
        if(scene.name=="WilIsland"){requested=false;RunData.Pending=true;began=Time.realtimeSinceStartup;}
    }
    /// <summary>
    /// Stopping coroutines abandons any Apply still running. Both owned meshes and the packet are
    /// dropped, so the next WilIsland load starts from nothing.
    /// </summary>
    private void SceneUnloaded(Scene scene){if(scene.name!="WilIsland")return;MapRotation.Reset(true);pendingTreeTextures=null;LocalMapReady=false;MivanixDayNight.Reset();StopAllCoroutines();stableReadyFrames=0;waitingFrame=null;applying=false;packet=null;readyFolder=null;foreach(Mesh m in owned)if(m)Destroy(m);owned.Clear();LocalMapReady=false;RunData.Pending=false;RunData.Dynamic=false;GeneratedData.UseFolder(null);RunData.Revision++;}
    /// <summary>
    /// Inside a room, with WilIsland or the Airport loaded, a peer mismatch or an unresolved map
    /// choice ends this Update early. Only messages that IsMapIssue recognises become the on-screen
    /// mapIssue.
    /// </summary>
    private void Update(){if(!valid)return;try{bool wil=SceneManager.GetSceneByName("WilIsland").isLoaded;if(SharedWorld.Online)status=SharedWorld.Status;
        // Host-published remote choices may legitimately be held here while the local native game is still
        // in the Airport. This is waiting, not an assembly timeout; expected-peer checks below still run.
        if(PhotonNetwork.InRoom&&(wil||SceneManager.GetSceneByName("Airport").isLoaded)&&MapRotation.PreparedBaseline){mapIssue=ReleasePeers.Check(wil);if(mapIssue!=null){status=mapIssue;return;}if(!MapRotation.Resolve(wil,resumeRequested)){status=MapRotation.Status;mapIssue=IsMapIssue(status)?status:null;ReportNow();return;}}
        // Retries any tree materials that failed to bind during Apply.
        mapIssue=null;BindTreeTextures();
        // After the packet is ready, the next step needs AssemblyReadiness to pass on three
        // consecutive Updates for the same frame. For example, pass, pass, fail resets the count
        // to 0, and a new frame also restarts it. StartCoroutine runs Apply up to its first yield
        // at once, so applying is already true by the next Update.
        if(wil&&!requested&&PhotonNetwork.InRoom){requested=true;StartRun();}
        // Before the selected biome is active, PLL/native code may prepare another biome. Apply only the selected snapshot.
        if(wil&&requested&&!LocalMapReady&&RunData.Pending&&!applying&&packet!=null){Transform frame=FindFrame();Transform segment=null;MapHandler mh=Singleton<MapHandler>.Instance;if(mh&&MapHandler.CurrentMapSegment!=null&&MapHandler.CurrentMapSegment.segmentParent)segment=MapHandler.CurrentMapSegment.segmentParent.transform;string detail;bool assemblyReady=AssemblyReadiness.CanApply(frame,segment,out detail);if(frame!=waitingFrame){waitingFrame=frame;stableReadyFrames=0;}stableReadyFrames=assemblyReady?stableReadyFrames+1:0;status="Prepared layout ready; "+detail;if(stableReadyFrames>=3){Logger.LogInfo("Assembly gate passed after native activation/material enrollment; seed "+RunData.Seed);StartCoroutine(SafeApply(frame,packet));}}
        // Without force, ReportNow writes at most once every two seconds.
        ReportNow();}catch(Exception e){Fail(e);}
    }
    /// <summary>
    /// Classifies a status string by substring, exact text or prefix. Only a match is shown as a
    /// map problem; other statuses stay as plain progress text.
    /// </summary>
    private static bool IsMapIssue(string message){return !string.IsNullOrEmpty(message)&&(message.Contains("required")||message.Contains("Cannot read")||message.Contains("does not match")||message.Contains("Invalid")||message.Contains("no matching")||message.Contains("no verified")||message=="Waiting for the host to publish this Mivanix run."||message.StartsWith("Mivanix Continue map choice is unavailable",StringComparison.Ordinal));}
    /// <summary>
    /// -1 means the stall timer is not running.
    /// </summary>
    private float segmentSince=-1f;
    /// <summary>
    /// Walks Map, then Global, then the child whose name contains "first-ridge", and searches its
    /// descendants, including inactive ones, for PF_HybridTerrain under a RootsTerrain parent. It
    /// returns null if any step is missing.
    /// </summary>
    private static Transform FindFrame(){GameObject map=SceneManager.GetSceneByName("WilIsland").GetRootGameObjects().FirstOrDefault(g=>g.name=="Map");if(!map)return null;Transform globalLayer=map.transform.Find("Global");if(!globalLayer)return null;foreach(Transform biome in globalLayer){if(!biome.name.Contains("first-ridge"))continue;Transform f=biome.GetComponentsInChildren<Transform>(true).FirstOrDefault(x=>x.name=="PF_HybridTerrain"&&x.parent&&x.parent.name=="RootsTerrain");if(f)return f;}return null;}
    private float nextStallCheck;
    private Transform stallFrame;
    private string stallNotice, stallLogged;
    private const float StallGrace=20f;
    /// <summary>
    /// Runs at most once per unscaled second. The timer starts when the frame lies under the
    /// current map segment's parent. If it stays there for StallGrace seconds, for example from 100
    /// s to 120 s, StallReason decides whether loading is stuck.
    /// </summary>
    private void TrackStall(){
        if(Time.unscaledTime<nextStallCheck)return;nextStallCheck=Time.unscaledTime+1f;
        string reason=null;
        try{
            if(SceneManager.GetSceneByName("WilIsland").isLoaded){
                // Cached between checks; Unity's null test re-searches after the object has been
                // destroyed.
                if(!stallFrame)stallFrame=FindFrame();
                GameObject seg=Singleton<MapHandler>.Instance&&MapHandler.CurrentMapSegment!=null?MapHandler.CurrentMapSegment.segmentParent:null;
                if(stallFrame&&seg&&stallFrame.IsChildOf(seg.transform)){
                    if(segmentSince<0f)segmentSince=Time.unscaledTime;
                    if(Time.unscaledTime-segmentSince>=StallGrace)reason=StallReason();
                }else segmentSince=-1f;
            }else{segmentSince=-1f;stallFrame=null;}
        }catch(Exception e){reason="the load check failed ("+e.Message+")";}
        // A null reason clears the notice, so a stall that resolves itself stops being shown.
        stallNotice=reason==null?null:"Mivanix 1.0.7 did not finish loading this biome: "+reason+
            ". The terrain here is incomplete. If this does not clear, return to the Airport, restart PEAK on every PC and try again. Details: BepInEx/LogOutput.log.";
        // Logs only when the reason changes, so a lasting stall produces one warning and its
        // clearing one info line.
        if(reason!=stallLogged){if(reason!=null)Logger.LogWarning("Biome load stalled: "+reason);else if(stallLogged!=null)Logger.LogInfo("Biome load stall cleared.");stallLogged=reason;}
    }
    /// <summary>
    /// Checked in order: assembly not done, then a failed shared-world module, then shared world
    /// still waiting. It returns null when none applies.
    /// </summary>
    private string StallReason(){
        if(!LocalMapReady)return "the prepared map was not assembled ("+status+")";
        string moduleProblem=SharedWorld.UnhealthyModule();if(moduleProblem!=null)return moduleProblem+" stopped working";
        // Falls back to the general status when no specific wait target is given.
        if(!SharedWorld.Ready||RunData.Pending)return (SharedWorld.WaitingFor??SharedWorld.Status);
        return null;
    }
    /// <summary>
    /// Message priority: failureNotice when an error exists, otherwise mapIssue, then a
    /// shared-world startup failure, then a status containing "mismatch", then the stall notice. It
    /// is shown only while the Airport or WilIsland is loaded.
    /// </summary>
    private void LateUpdate(){
        TrackStall();
        string message=error==null?mapIssue:failureNotice;
        if(message==null&&SharedWorld.StartupFailure!=null)message=SharedWorld.StartupFailure+" could not start. See BepInEx/LogOutput.log.";
        if(message==null&&SharedWorld.Status.Contains("mismatch"))message=SharedWorld.Status;
        bool visible=SceneManager.GetSceneByName("Airport").isLoaded||SceneManager.GetSceneByName("WilIsland").isLoaded;
        if(message==null)message=stallNotice;
        // The Text's parent is the canvas created in CreateLoadNotice, so destroying it removes
        // the whole overlay.
        if(message==null||!visible){if(loadNotice){Destroy(loadNotice.transform.parent.gameObject);loadNotice=null;}return;}
        bool chinese=NoticeText.Chinese;
        // A language change rebuilds the overlay so the font matches the new language.
        if(loadNotice&&noticeChinese!=chinese){Destroy(loadNotice.transform.parent.gameObject);loadNotice=null;}
        if(!loadNotice){noticeChinese=chinese;loadNotice=CreateLoadNotice();shownEnglish=null;}
        // shownEnglish keeps the untranslated message, so Localize runs only when the message
        // itself changes.
        if(shownEnglish!=message){shownEnglish=message;loadNotice.text=NoticeText.Localize(message);}
    }
    private bool noticeChinese;private string shownEnglish;

    /// <summary>
    /// Builds a screen-space overlay at sorting order 25000, scaled against 1920x1080. The text is
    /// anchored top-right, inset 24 units, in a 760x150 box that wraps horizontally and may grow
    /// downward. Rich text and raycasts are off.
    /// </summary>
    private Text CreateLoadNotice(){
        GameObject canvasObject=new GameObject("Mivanix Load Notice",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));
        Canvas canvas=canvasObject.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=25000;
        CanvasScaler scaler=canvasObject.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=0.5f;
        GameObject textObject=new GameObject("Message",typeof(RectTransform),typeof(Text),typeof(Shadow));textObject.transform.SetParent(canvasObject.transform,false);
        Text text=textObject.GetComponent<Text>();
        text.font=noticeChinese?NoticeText.ChineseFont():Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        text.fontSize=21;text.alignment=TextAnchor.UpperRight;text.color=new Color(1f,0.9f,0.77f);text.raycastTarget=false;
        text.supportRichText=false;RectTransform r=text.rectTransform;r.anchorMin=r.anchorMax=r.pivot=Vector2.one;r.anchoredPosition=new Vector2(-24f,-24f);r.sizeDelta=new Vector2(760f,150f);
        text.horizontalOverflow=HorizontalWrapMode.Wrap;text.verticalOverflow=VerticalWrapMode.Overflow;
        Shadow shadow=textObject.GetComponent<Shadow>();shadow.effectColor=new Color(0f,0f,0f,0.95f);
        return text;
    }
    /// <summary>
    /// Any exception thrown here reaches the catch in Update and goes to Fail.
    /// </summary>
    private void StartRun(){
        LocalMapReady=false;stableReadyFrames=0;waitingFrame=null;began=Time.realtimeSinceStartup;RunData.Pending=true;RunData.Dynamic=true;
        packet=null;readyFolder=null;applying=false;error=null;
        if(!MapRotation.PreparedBaseline)throw new InvalidDataException("Mivanix requires a prepared map. Reinstall its bundled map data.");
        // Uses the baseline folder when rotation has selected no folder.
        readyFolder=MapRotation.SelectedFolder??ContentPaths.Baseline;GeneratedData.UseFolder(readyFolder);
        // The layout must carry the same seed as the manifest in the chosen folder; otherwise the
        // data is treated as inconsistent.
        packet=LayoutPacket.Read(GeneratedData.Read("runtime-layout.bin"));if(packet.seed!=GeneratedData.Seed)throw new InvalidDataException("Prepared map seed differs from selected manifest");
        RunData.Seed=packet.seed;
        status="Prepared Mivanix ready; waiting for biome activation";Logger.LogInfo(status+"; seed "+RunData.Seed);ReportNow(true);
    }
    /// <summary>
    /// Steps Apply by hand because C# does not allow yield return inside a try that has a catch. An
    /// exception from any step calls Fail and ends the coroutine.
    /// </summary>
    private IEnumerator SafeApply(Transform frame,LayoutPacket data){
        IEnumerator worker=Apply(frame,data);
        while(true){bool more;try{more=worker.MoveNext();}catch(Exception e){Fail(e);yield break;}if(!more)break;yield return worker.Current;}
    }
    /// <summary>
    /// The assembler is iterated to completion, yielding its steps to Unity. The rain plugin is
    /// then re-rooted and the tree materials are collected before the run is marked ready.
    /// </summary>
    private IEnumerator Apply(Transform frame,LayoutPacket data){
        applying=true;status="Assembling Mivanix";IEnumerator worker=RuntimeAssembler.BuildPrepared(frame,data,owned,GeneratedData.Read("native-props.bin"));while(worker.MoveNext())yield return worker.Current;
        // Used only when the rain plugin is loaded and has an instance. The field is found by its
        // type's full name, and a missing field throws, which sends the run to Fail.
        PluginInfo rainInfo;if(Chainloader.PluginInfos.TryGetValue("local.peak.milalio.rain",out rainInfo)&&rainInfo.Instance){
            var geometryField=rainInfo.Instance.GetType().GetFields(BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic).FirstOrDefault(f=>f.FieldType.FullName=="MilaLioRain.RainGeometry");
            if(geometryField==null)throw new Exception("Rain shelter cache API changed");var geometry=geometryField.GetValue(rainInfo.Instance);
            geometry.GetType().GetMethod("SetRoot").Invoke(geometry,new object[]{null});if(frame.gameObject.activeInHierarchy)geometry.GetType().GetMethod("SetRoot").Invoke(geometry,new object[]{frame.parent.parent.parent});
        }
        // Trees connected while this biome is not active may bind after activation; retain every missing slot and poll until the biome state is viable.
        pendingTreeTextures=frame.parent.parent.parent.GetComponentsInChildren<MeshRenderer>(true).SelectMany(renderer=>renderer.sharedMaterials).Where(material=>material&&material.shader&&material.shader.name=="MilaLio/TwistedTreeLit").Distinct().ToArray();
        // Materials that fail to bind stay pending and are retried from Update.
        BindTreeTextures();
        // Online, Pending stays true after assembly; offline it becomes false here. Bumping
        // Revision signals the new folder.
        RunData.Folder=readyFolder;RunData.Revision++;LocalMapReady=true;RunData.Pending=SharedWorld.Online;RunData.Dynamic=true;status="Mivanix ready — seed "+RunData.Seed;applying=false;
        Logger.LogInfo(status+"; "+data.trees.Length+" trees, "+data.water.Length+" pools, catalogs committed together.");ReportNow(true);
    }
    /// <summary>
    /// Stops at the first material that fails to bind and keeps the whole array, so the next call
    /// retries all of them. The array is cleared only once every live material binds. Names
    /// starting with TwistedBark pass true.
    /// </summary>
    private void BindTreeTextures(){
        if(pendingTreeTextures==null)return;
        foreach(Material material in pendingTreeTextures)if(material&&!NativeBarkTextures.Bind(material,material.name.StartsWith("TwistedBark",StringComparison.Ordinal)))return;
        pendingTreeTextures=null;
    }
    /// <summary>
    /// Uses the innermost exception's message, or its type name if the message is empty, on one
    /// line. For example, a 300-character message becomes 257 characters plus "...", 260 in total.
    /// </summary>
    private static string Summary(Exception e){
        Exception root=e.GetBaseException();
        string text=string.IsNullOrEmpty(root.Message)?root.GetType().Name:root.Message;
        text=text.Replace('\r',' ').Replace('\n',' ').Trim();
        return text.Length>260?text.Substring(0,257)+"...":text;
    }
    /// <summary>
    /// Pending stays true while WilIsland is loaded, so the run is not taken as finished. A failing
    /// report is only logged, so Fail never throws.
    /// </summary>
    private void Fail(Exception e){LocalMapReady=false;error=e.ToString();failureNotice="Mivanix 1.0.7 failed to load: "+Summary(e)+" Details: BepInEx/LogOutput.log.";status=failureNotice;RunData.Pending=SceneManager.GetSceneByName("WilIsland").isLoaded;valid=false;Logger.LogError(error);try{ReportNow(true);}catch(Exception reportException){Logger.LogWarning(reportException.Message);}}
    /// <summary>
    /// Does nothing unless periodic snapshots are enabled. A forced call also pushes the next timed
    /// write two seconds away. The same JSON is copied to a second file while the mist is active.
    /// </summary>
    private void ReportNow(bool force=false){if(!RuntimeDiagnostics.PeriodicSnapshots)return;if(!force&&Time.unscaledTime<nextReport)return;nextReport=Time.unscaledTime+2f;Directory.CreateDirectory(runRoot);
        // nativeHour is -1 and nativeDay 0 when there is no DayNightManager.
        string text=JsonUtility.ToJson(new Report{utc=DateTime.UtcNow.ToString("O"),nativeHour=DayNightManager.instance?DayNightManager.instance.timeOfDay:-1,nativeDay=DayNightManager.instance?DayNightManager.instance.dayCount:0,nativeLightingProfile=DayNightManager.instance&&DayNightManager.instance.currentProfile?DayNightManager.instance.currentProfile.name:null,mist=MivanixMist.Describe(),resumePlacement=ResumePlacement.Last,resumeCosmetics=ContinueCosmetics.Describe(),resumeHolds=ResumePlacement.Holds,resumeCorrections=ResumePlacement.Corrections,status=status,error=error,folder=readyFolder,localMapReady=LocalMapReady,offline=PhotonNetwork.OfflineMode,pending=RunData.Pending,dynamic=RunData.Dynamic,applying=applying,seed=RunData.Seed,revision=RunData.Revision,elapsed=Time.realtimeSinceStartup-began},true);File.WriteAllText(Path.Combine(runRoot,"solo-generation-state.json"),text);if(MivanixMist.Active)File.WriteAllText(Path.Combine(runRoot,"solo-generation-last-active.json"),text);}
    /// <summary>
    /// JsonUtility serialises these public fields; their names become the JSON keys.
    /// </summary>
    [Serializable] private sealed class Report{public string utc,status,error,folder,nativeLightingProfile,mist,resumePlacement,resumeCosmetics;public float nativeHour;public int nativeDay;public bool offline,pending,dynamic,applying,localMapReady;public int seed,revision,resumeHolds,resumeCorrections;public float elapsed;}
    private void OnDestroy(){if(loadNotice)Destroy(loadNotice.transform.parent.gameObject);SceneManager.sceneLoaded-=SceneLoaded;SceneManager.sceneUnloaded-=SceneUnloaded;harmony?.UnpatchSelf();}
    /// <summary>
    /// Returns the Chinese title for either Chinese language, and "Mivanix" otherwise.
    /// </summary>
    private static string FormalBiomeName{get{switch(LocalizedText.CURRENT_LANGUAGE){case LocalizedText.Language.SimplifiedChinese:case LocalizedText.Language.TraditionalChinese:return "雷鸣瘴泽";default:return "Mivanix";}}}
    /// <summary>
    /// Runs as the last prefix. When titleGate refuses, the original SetHeroTitle is skipped; a
    /// recognised biome title is replaced by FormalBiomeName, and a change is logged.
    /// </summary>
    [HarmonyPatch(typeof(GUIManager),nameof(GUIManager.SetHeroTitle),new Type[]{typeof(string),typeof(AudioClip),typeof(bool)})]
    private sealed class EntryTitleHook { [HarmonyPrefix, HarmonyPriority(Priority.Last)] private static bool Prefix(ref string __0) { if(!titleGate.Allow(__0))return false; if(__0!="喵喵" && __0!="Mivanix" && __0!="雷鸣瘴泽")return true; string name=FormalBiomeName; if(__0!=name&&instance)instance.Logger.LogInfo("Biome-entry title: "+__0+" -> "+name); __0=name; return true; } }
    /// <summary>
    /// The target getter is resolved through NativeCompatibility.Require. The postfix replaces the
    /// display title only for the biome id prototype/first-ridge.
    /// </summary>
    [HarmonyPatch] private sealed class BiomeNameHook {
        private static MethodBase TargetMethod(){return NativeCompatibility.Require(typeof(PllBiomeDefinition),"get_DisplayTitle",typeof(string));}
        private static void Postfix(PllBiomeDefinition __instance,ref string __result){if(__instance && __instance.BiomeId.Value=="prototype/first-ridge"){__result=FormalBiomeName;}}
    }
    /// <summary>
    /// Marks that the game is loading a quicksave, so MapRotation.Resolve receives the resume flag;
    /// Title and ClearResumeRequest clear it.
    /// </summary>
    [HarmonyPatch(typeof(Quicksave),nameof(Quicksave.LoadSavedGameScene),new Type[]{})] private sealed class ResumeHook { private static void Prefix(){ if(instance) instance.resumeRequested=true; } }
    internal static void ClearResumeRequest(){ if(instance) instance.resumeRequested=false; }
}
/// <summary>
/// Plain serialisable record of one generated run: whether it completed, its run name, seed,
/// attempt count, nest count and generation time.
/// </summary>
[Serializable] public sealed class GeneratedRunHeader { public bool complete; public string run; public int seed; public int attempt; public int nests; public double generationSeconds; }
/// <summary>
/// Reads four cryptographic random bytes and masks off the sign bit, so the result lies in 0 to
/// int.MaxValue; for example, -5 (0xFFFFFFFB) becomes 0x7FFFFFFB.
/// </summary>
public static class SeedSource { public static int Next(){ byte[] bytes=new byte[4]; using(System.Security.Cryptography.RandomNumberGenerator g=System.Security.Cryptography.RandomNumberGenerator.Create())g.GetBytes(bytes); return BitConverter.ToInt32(bytes,0)&int.MaxValue; } }
}
