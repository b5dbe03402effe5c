/*
 * Decides whether a custom floor placed under the current native segment is ready for use.
 * CanAdmit only needs the floor to be placed, while CanApply also needs every non-water mesh
 * renderer to carry the rock shader with its texture bound. Both go through Placed, which checks
 * activation, then parenting, then whether any renderers exist, and reports the first reason that
 * fails.
 */
namespace MilaLioSolo{using System;using System.Linq;using UnityEngine;
public static class AssemblyReadiness{
public static bool CanApply(Transform frame,Transform currentSegment,out string reason){MeshRenderer[] rocks;if(!Placed(frame,currentSegment,out reason,out rocks))return false;int waiting=PendingMaterials(rocks);if(waiting>0){reason="Waiting for native terrain materials ("+waiting+" renderers)";return false;}reason="Native segment active and all terrain materials enrolled";return true;}
/// <summary>
/// Unlike CanApply, pending materials here are only counted and returned, not treated as a reason
/// to refuse.
/// </summary>
public static bool CanAdmit(Transform frame,Transform currentSegment,out string reason,out int pendingMaterials){pendingMaterials=0;MeshRenderer[] rocks;if(!Placed(frame,currentSegment,out reason,out rocks))return false;pendingMaterials=PendingMaterials(rocks);reason="Native segment active";return true;}
static bool Placed(Transform frame,Transform currentSegment,out string reason,out MeshRenderer[] rocks){rocks=null;if(!frame||!frame.gameObject.activeInHierarchy){reason="Waiting for the custom floor to activate";return false;}if(!currentSegment||!frame.IsChildOf(currentSegment)){reason="Waiting for the native segment transition";return false;}rocks=frame.GetComponentsInChildren<MeshRenderer>(true).Where(r=>!r.name.StartsWith("PF_PoolWater_",StringComparison.Ordinal)).ToArray();if(rocks.Length==0){reason="Waiting for native terrain renderers";return false;}reason="";return true;}
/// <summary>
/// A renderer counts as pending if it has no materials, or any slot is null, uses another shader,
/// lacks _Texture1, or has no texture bound there; the short-circuit OR keeps GetTexture from
/// running on an unfit material.
/// </summary>
static int PendingMaterials(MeshRenderer[] rocks)=>rocks.Count(r=>r.sharedMaterials.Length==0||r.sharedMaterials.Any(m=>!(m&&m.shader&&m.shader.name=="W/Peak_Rock"&&m.HasProperty("_Texture1"))||!m.GetTexture("_Texture1")));
}}
