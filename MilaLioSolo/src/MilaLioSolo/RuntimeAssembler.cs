/*
 * Rebuilds a custom floor from a parsed LayoutPacket by creating fresh meshes and assigning them
 * to objects already under the frame. Build runs as a coroutine: it first checks the tree roster,
 * props, mountain slots and water renderers, then creates and bakes meshes one per frame, and only
 * once all meshes exist does it swap them in, move props and trees, and switch the water
 * renderers. Each created mesh is appended to the caller's owned list. BuildPrepared runs Build to
 * completion and then applies the camp trees.
 */
namespace MilaLioSolo{using System;using System.Collections;using System.Collections.Generic;using System.Linq;using UnityEngine;
public static class RuntimeAssembler{
public static IEnumerator BuildPrepared(Transform frame,LayoutPacket data,List<Mesh> owned,byte[] camp){
// Forwards every yield of Build, so the outer coroutine waits on the same frames.
var build=Build(frame,data,owned);while(build.MoveNext())yield return build.Current;
PreparedCampTrees.Apply(frame,camp);Physics.SyncTransforms();}
/// <summary>
/// Meshes with more than 65535 vertices need 32-bit indices.
/// </summary>
static Mesh MakeMesh(LayoutPacket.Geometry g){Mesh m=new Mesh();m.name=g.name+"_FreshSolo";m.indexFormat=g.vertices.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16;
// UVs project x and z scaled by 0.12, so a vertex at x=10, z=5 gets (1.2, 0.6); vertex colours are
// all white.
m.vertices=g.vertices;m.normals=g.normals;var uv=new Vector2[g.vertices.Length];var cols=new Color[g.vertices.Length];for(int i=0;i<uv.Length;i++){uv[i]=new Vector2(g.vertices[i].x*.12f,g.vertices[i].z*.12f);cols[i]=Color.white;}
m.uv=uv;m.colors=cols;m.triangles=g.indices;m.RecalculateTangents();m.RecalculateBounds();return m;}
/// <summary>
/// Scale comes from the column lengths, with x negated when the matrix mirrors; rotation is rebuilt
/// from the z and y columns, and the last column sets position.
/// </summary>
static void ApplyMatrix(Transform t,Matrix4x4 m){Vector3 scale=new Vector3(m.GetColumn(0).magnitude,m.GetColumn(1).magnitude,m.GetColumn(2).magnitude);if(m.determinant<0)scale.x=-scale.x;t.localPosition=m.GetColumn(3);t.localRotation=Quaternion.LookRotation(m.GetColumn(2),m.GetColumn(1));t.localScale=scale;}
public static IEnumerator Build(Transform frame,LayoutPacket data,List<Mesh> owned){
// ToDictionary throws if two descendants share a name. Trees pair with packet entries by ordinal
// name order, which lines up with the zero-padded index names.
var existing=frame.GetComponentsInChildren<Transform>(true).ToDictionary(t=>t.name,t=>t);var treeFolder=frame.parent.Find("PF_TwistedFanTrees");if(!treeFolder)throw new Exception("Custom tree group missing");var oldTrees=treeFolder.Cast<Transform>().OrderBy(t=>t.name,StringComparer.Ordinal).ToArray();if(oldTrees.Length!=data.trees.Length)throw new Exception("Custom tree library population differs");
for(int i=0;i<oldTrees.Length;i++)if(oldTrees[i].name!=data.trees[i].name)throw new Exception("Runtime tree roster mismatch");
foreach(LayoutPacket.Prop p in data.props)if(!existing.ContainsKey(p.name))throw new Exception("Reusable rock missing: "+p.name);
Transform ground=existing["PF_PoolRaisedGround"];MeshRenderer[] poolRenderers=frame.GetComponentsInChildren<MeshRenderer>(true).Where(r=>r.name.StartsWith("PF_PoolWater_",StringComparison.Ordinal)).ToArray();
if(poolRenderers.Length==0)throw new Exception("Reusable pool material missing");
// Mountain objects must already exist with a MeshCollider, because new meshes are only assigned to
// them and no objects are created.
foreach(LayoutPacket.Geometry g in data.mountain)if(!existing.ContainsKey(g.name)||!existing[g.name].GetComponent<MeshCollider>())throw new Exception("Seeded mountain slot missing: "+g.name);
// BakeMesh prepares collision data ahead of collider assignment; yielding after each mesh spreads
// that cost across frames.
var mountainMeshes=new List<Mesh>();foreach(LayoutPacket.Geometry g in data.mountain){Mesh m=MakeMesh(g);owned.Add(m);Physics.BakeMesh(m.GetInstanceID(),false);mountainMeshes.Add(m);yield return null;}
List<MeshRenderer> renderers=new List<MeshRenderer>();List<Mesh> meshes=new List<Mesh>();
Mesh groundMesh=MakeMesh(data.ground);owned.Add(groundMesh);Physics.BakeMesh(groundMesh.GetInstanceID(),false);yield return null;
// A water mesh with no matching renderer gets a new inactive object that copies the first pool
// renderer's material, with shadows off.
foreach(LayoutPacket.Geometry g in data.water){Mesh m=MakeMesh(g);owned.Add(m);var template=poolRenderers.FirstOrDefault(r=>r.name==g.name);if(!template){GameObject o=new GameObject(g.name);o.SetActive(false);o.layer=0;o.transform.SetParent(frame,false);o.AddComponent<MeshFilter>();template=o.AddComponent<MeshRenderer>();template.sharedMaterial=poolRenderers[0].sharedMaterial;template.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;template.receiveShadows=false;}
renderers.Add(template);meshes.Add(m);yield return null;}
ground.GetComponent<MeshFilter>().sharedMesh=groundMesh;ground.GetComponent<MeshCollider>().sharedMesh=groundMesh;
for(int i=0;i<data.mountain.Length;i++){Transform rock=existing[data.mountain[i].name];rock.GetComponent<MeshFilter>().sharedMesh=mountainMeshes[i];rock.GetComponent<MeshCollider>().sharedMesh=mountainMeshes[i];}
foreach(LayoutPacket.Prop p in data.props)ApplyMatrix(existing[p.name],p.matrix);
// Packet tree transforms are in frame space; multiplying by the frame's local-to-world and then
// the folder's world-to-local turns them into the folder's local space.
for(int i=0;i<oldTrees.Length;i++){LayoutPacket.Tree d=data.trees[i];ApplyMatrix(oldTrees[i],treeFolder.worldToLocalMatrix*frame.localToWorldMatrix*Matrix4x4.TRS(d.position,d.rotation,d.scale));}
// All existing pool renderers are hidden first; those reused as templates are enabled again in the
// next loop.
foreach(MeshRenderer r in poolRenderers)r.enabled=false;
for(int i=0;i<renderers.Count;i++){MeshRenderer r=renderers[i];r.GetComponent<MeshFilter>().sharedMesh=meshes[i];r.enabled=true;r.gameObject.SetActive(true);}
// Syncs transforms so physics queries see the moved props and trees right away.
Physics.SyncTransforms();}
}}
