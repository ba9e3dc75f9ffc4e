/*
 * Masks unit bodies that overlap active spell effects on screen, using per-camera command buffers.
 * One buffer runs before and one after Unity's forward transparent pass. Each camera's pre-render
 * callback rebuilds both buffers. It works out viewport rectangles for the visible spell casts and
 * the spell preview. It then tracks units at most once per frame and draws mask versions of every
 * unit renderer, preview mesh and world mesh that overlaps those rectangles. Each frame's mask
 * begins and ends with a full-viewport clear quad. Mask materials are cached per source material
 * and destroyed once their source is gone or on Clear.
 */
using System.Collections.Generic;
using Landfall.TABS;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

internal sealed class ArenaSpellUnitMask:System.IDisposable {
 /// <summary>
 /// Per-camera state. The preview fields are only used while their frame stamp equals the current
 /// Time.frameCount.
 /// </summary>
 sealed class View{internal Camera Camera;internal CommandBuffer Before=new CommandBuffer(){name="Arena spell unit silhouettes"},After=new CommandBuffer(){name="Arena spell unit stencil release"};
 internal Bounds Preview;internal int PreviewFrame=-1;internal int UnitPreviewFrame=-1;internal bool PreviewSolid,Attached;
 internal readonly List<PreviewPart> UnitPreview=new List<PreviewPart>();
 internal ArenaSpellForeground Foreground;}
 struct PreviewPart{internal Mesh Mesh;internal Matrix4x4 Matrix;internal Material Material;internal int Sub;internal int Layer;}
 sealed class Part{
  internal Renderer Renderer;internal Mesh Mesh;internal Material[] Materials;internal MeshFilter Filter;internal bool Dynamic;
 }
 readonly ArenaSession session;readonly View[] views;readonly List<IArenaSpellVisual> casts=new List<IArenaSpellVisual>();
 readonly Dictionary<Unit,List<Part>> units=new Dictionary<Unit,List<Part>>();
 readonly Dictionary<Material,Material> masks=new Dictionary<Material,Material>();
 readonly Dictionary<Material,Material> foregroundMasks=new Dictionary<Material,Material>();
 readonly Dictionary<Material,Material> exactMasks=new Dictionary<Material,Material>();
 readonly HashSet<Renderer> drawn=new HashSet<Renderer>();readonly List<Unit> removed=new List<Unit>();readonly List<Material> expired=new List<Material>();
 readonly Scene scene;readonly Material clear;readonly Mesh quad;
 readonly List<Rect> areas=new List<Rect>(),restoredAreas=new List<Rect>();
 readonly List<PreviewPart> worldParts=new List<PreviewPart>();
 readonly List<Material> sharedMaterials=new List<Material>();
 bool disposed;int scannedFrame=-1;int worldFrame=-1;
 /// <summary>
 /// When session is null (or a destroyed Unity object), editorScene is used as the scene whose
 /// units are tracked. Buffers are attached at once but stay empty until a frame has a spell area.
 /// </summary>
 internal ArenaSpellUnitMask(ArenaSession session,Camera[] cameras,Scene editorScene=default){
  this.session=session;scene=session?session.gameObject.scene:editorScene;
  views=new View[cameras.Length];
  for(int i=0;i<cameras.Length;i++)views[i]=new View{Camera=cameras[i]};
  Material src=new Material(Shader.Find("UI/Default")){name="Arena unit stencil clear",color=Color.white};
  // The temporary UI/Default source is destroyed in finally, even if UnitMask throws, so only the
  // derived clear material survives.
  try{clear=ArenaSpellRendering.UnitMask(src,true);}finally{Object.Destroy(src);}
  quad=new Mesh{name="Arena stencil-only viewport quad",hideFlags=HideFlags.HideAndDontSave};
  // Vertices lie at clip-space corners, so under identity matrices the quad covers the whole
  // viewport.
  quad.vertices=new[]{new Vector3(-1,-1,0),new Vector3(-1,1,0),new Vector3(1,1,0),new Vector3(1,-1,0)};
  quad.triangles=new[] {0,1,2,0,2,3};quad.RecalculateBounds();
  foreach(View view in views)Attach(view);
  Camera.onPreRender+=BeforeCamera;
 }
 internal void Add(IArenaSpellVisual visual){if(!disposed)casts.Add(visual);}
 internal void Remove(IArenaSpellVisual visual){casts.Remove(visual);}
 internal void PreviewBounds(Camera camera,Bounds bounds)
 {foreach(View view in views)if(view.Camera==camera){view.PreviewFrame=Time.frameCount;view.Preview=bounds;view.PreviewSolid=true;}}
 internal void Preview(Camera camera,Vector3 point,float size,bool boulder=false){
  foreach(View view in views)if(view.Camera==camera){view.PreviewFrame=Time.frameCount;view.PreviewSolid=boulder;
   // The box is 8·size wide and deep. For size 1 and no boulder, the centre is 0.65 up and the
   // height is 1.3, so the base sits exactly at point.y. For a boulder, 1.7 − 1.85 puts the base
   // 0.15 below the point.
   view.Preview=new Bounds(point+Vector3.up*((boulder?1.7f:0.65f)*size),new Vector3(8f*size,(boulder?3.7f:1.3f)*size,8f*size));}
 }
 internal void ProtectPreview(Camera camera,Mesh mesh,Matrix4x4 matrix,Material material,int sub){
  // Preview parts are discarded unless some cast is registered. The first call in a new frame
  // empties the list left over from the previous frame.
  if(casts.Count==0)return;foreach(View view in views)if(view.Camera==camera){
   if(view.UnitPreviewFrame!=Time.frameCount){view.UnitPreview.Clear();view.UnitPreviewFrame=Time.frameCount;}
   view.UnitPreview.Add(new PreviewPart{Mesh=mesh,Matrix=matrix,Material=material,Sub=sub});
  }
 }
 /// <summary>
 /// Unlike ProtectPreview, the parts are shared by all cameras. Each camera filters them later by
 /// layer against its culling mask.
 /// </summary>
 internal void ProtectWorld(Mesh mesh,Matrix4x4 matrix,Material material,int sub,int layer)
 {
  if(disposed)return;
  if(worldFrame!=Time.frameCount){worldParts.Clear();worldFrame=Time.frameCount;}
  worldParts.Add(new PreviewPart{Mesh=mesh,Matrix=matrix,Material=material,Sub=sub,Layer=layer});
 }
 /// <summary>
 /// A unit counts as an actor only if it is alive as an object, active in the hierarchy, not a
 /// preview sample and not carrying an ArenaSpellBody.
 /// </summary>
 static bool Actor(Unit unit)=>unit&&unit.gameObject.activeInHierarchy&&!ArenaPreviewNative.IsSample(unit)&&!unit.GetComponent<ArenaSpellBody>();
 static void Parts(GameObject root,List<Part> parts,bool dynamic){
  if(!root)return;
  foreach(Renderer candidate in root.GetComponentsInChildren<Renderer>(true)){
   if(!(candidate is MeshRenderer||candidate is SkinnedMeshRenderer))continue;
   // Renderers whose nearest parent Unit is not an actor are skipped, so a nested sample or spell
   // body is not masked with its parent.
   Unit owner=candidate.GetComponentInParent<Unit>();if(owner&&!Actor(owner))continue;
   MeshFilter filter=candidate.GetComponent<MeshFilter>();
   Mesh mesh=candidate is SkinnedMeshRenderer skinned?skinned.sharedMesh:filter?filter.sharedMesh:null;
   // Materials are captured once here. Non-dynamic parts keep this snapshot, while dynamic ones
   // re-read mesh and materials every draw.
   if(mesh)parts.Add(new Part{Renderer=candidate,Mesh=mesh,Materials=candidate.sharedMaterials,Filter=filter,Dynamic=dynamic});
  }
 }
 void Track(Unit unit){
  if(!unit||units.ContainsKey(unit)||unit.gameObject.scene!=scene||!Actor(unit))return;
  List<Part> list=new List<Part>();
  ArenaTower tower=unit.GetComponent<ArenaTower>();
  // Towers, placeable buildings and stationary kinds are marked dynamic, as are a tower's visual
  // and cannon objects.
  bool dynamic=tower||unit.GetComponent<ArenaPlaceableBuilding>()||MelneRenLocal.BuildingKinds.Stationary(unit);
  Parts(unit.gameObject,list,dynamic);
  if(tower){Parts(tower.Visual,list,true);Parts(tower.Cannon,list,true);}
  units.Add(unit,list);
 }
 void RefreshUnits()
 {
  // Several cameras call this in the same frame; the frame stamp limits the scan to the first.
  if(scannedFrame==Time.frameCount)return;
  scannedFrame=Time.frameCount;
  List<Unit> alive=World.Active?.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>()?.GetAllUnits();
  if(alive!=null)foreach(Unit unit in alive)Track(unit);
  foreach(Unit corpse in ArenaCorpseSink.Corpses)Track(corpse);
  removed.Clear();
  // Stale keys are gathered into removed/expired first because a Dictionary cannot be changed
  // while it is being enumerated. A unit dropped for being inactive is tracked again, with fresh
  // parts, when it reappears.
  foreach(KeyValuePair<Unit,List<Part>>pair in units)
   if(!pair.Key||!pair.Key.gameObject.activeInHierarchy||pair.Key.gameObject.scene!=scene)removed.Add(pair.Key);
  foreach(Unit unit in removed)units.Remove(unit);
  expired.Clear();
  // A source material that was destroyed makes its cached mask useless, so the mask is destroyed
  // too.
  foreach(KeyValuePair<Material,Material>pair in masks)if(!pair.Key)expired.Add(pair.Key);
  foreach(Material source in expired){if(masks[source])Object.Destroy(masks[source]);masks.Remove(source);}
  expired.Clear();
  foreach(KeyValuePair<Material,Material>pair in foregroundMasks)if(!pair.Key)expired.Add(pair.Key);
  foreach(Material source in expired){if(foregroundMasks[source])Object.Destroy(foregroundMasks[source]);foregroundMasks.Remove(source);}
  expired.Clear();
  foreach(KeyValuePair<Material,Material>pair in exactMasks)if(!pair.Key)expired.Add(pair.Key);
  foreach(Material source in expired){if(exactMasks[source])Object.Destroy(exactMasks[source]);exactMasks.Remove(source);}
 }
 /// <summary>
 /// Projects the 8 corners to viewport space (0..1). The z row is not needed, so only x, y and w
 /// are computed. If any corner has w ≤ 0.0001 (at or behind the camera plane), the whole viewport
 /// is returned as visible. Example: clip x 0.5 with w 1 gives sx 0.75. The result is true only if
 /// the rectangle touches the 0..1 square.
 /// </summary>
 internal static bool Project(Matrix4x4 vp,Bounds bounds,out Rect rect){
  float minX=float.PositiveInfinity,minY=minX,maxX=float.NegativeInfinity,maxY=maxX;
  Vector3 b=bounds.min,t=bounds.max;
  for(int i=0;i<8;i++){
   float x=(i&1)==0?b.x:t.x,y=(i&2)==0?b.y:t.y,z=(i&4)==0?b.z:t.z;
   Vector4 p=new Vector4(vp.m00*x+vp.m01*y+vp.m02*z+vp.m03,vp.m10*x+vp.m11*y+vp.m12*z+vp.m13,0,vp.m30*x+vp.m31*y+vp.m32*z+vp.m33);
   if(p.w<=0.0001f){rect=new Rect(0,0,1,1);return true;}
   float sx=p.x/p.w*0.5f+0.5f,sy=p.y/p.w*0.5f+0.5f;
   minX=Mathf.Min(minX,sx);maxX=Mathf.Max(maxX,sx);minY=Mathf.Min(minY,sy);maxY=Mathf.Max(maxY,sy);
  }
  rect=Rect.MinMaxRect(minX,minY,maxX,maxY);
  return maxX>=0&&maxY>=0&&minX<=1&&minY<=1;
 }
 void ClearBit(CommandBuffer buffer,Camera camera)
 {
  // Identity matrices let the clip-space quad fill the screen. The camera's matrices must be
  // restored afterwards, or the later DrawRenderer and DrawMesh calls would be placed wrongly.
  buffer.SetViewProjectionMatrices(Matrix4x4.identity,Matrix4x4.identity);
  buffer.DrawMesh(quad,Matrix4x4.identity,clear,0,0);
  buffer.SetViewProjectionMatrices(camera.worldToCameraMatrix,camera.projectionMatrix);
 }
 Material Mask(Material source,bool foreground)
 {
  Dictionary<Material,Material>cache=foreground?foregroundMasks:masks;
  if(!cache.TryGetValue(source,out Material mask)){
   mask=ArenaSpellRendering.UnitMask(source,foreground:foreground);
   cache.Add(source,mask);
  }
  return mask;
 }
 /// <summary>
 /// Kept in its own cache, apart from foregroundMasks, so the changed unity_GUIZTestMode does not
 /// reach masks that Mask(source,true) hands out.
 /// </summary>
 Material Exact(Material source)
 {
  if(!exactMasks.TryGetValue(source,out Material mask)){
   mask=ArenaSpellRendering.UnitMask(source,foreground:true);
   mask.SetInt("unity_GUIZTestMode",3);
   exactMasks.Add(source,mask);
  }
  return mask;
 }
 void BeforeCamera(Camera camera){
  View view=null;
  foreach(View candidate in views)if(candidate.Camera==camera){view=candidate;break;}
  if(disposed||view==null)return;
  // The buffers are emptied before any early return, so a frame with no spell area leaves the
  // attached buffers doing nothing.
  view.Before.Clear();view.After.Clear();
  areas.Clear();restoredAreas.Clear();
  Matrix4x4 vp=camera.projectionMatrix*camera.worldToCameraMatrix;
  bool solidShape=false;
  if(ArenaSpellSimulation.Active(scene)){
   foreach(IArenaSpellVisual fx in casts)if(fx.Root&&fx.Root.activeInHierarchy&&Project(vp,fx.Bounds,out Rect casterRect)){
    areas.Add(casterRect);
    // solidShape marks a frame where a solar, boulder or bomb cast, or a lightning cast with
    // SolidVisible, is on screen. Only then are foreground captures and restored areas used.
    solidShape|=fx is ArenaSolarVisual||fx is ArenaBoulderVisual||fx is ArenaBombVisual||fx is ArenaLightningVisual lightning&&lightning.SolidVisible;
   }
   if(view.PreviewFrame==Time.frameCount){
    if(Project(vp,view.Preview,out Rect rect)){areas.Add(rect);solidShape|=view.PreviewSolid;}
   }
  }
  if(areas.Count==0)return;RefreshUnits();
  ClearBit(view.Before,camera);drawn.Clear();bool exactRestored=false;
  foreach(List<Part> parts in units.Values)foreach(Part entry in parts){
   Renderer renderer=entry.Renderer;
   // Skips hidden, transient or shadow-only renderers and layers this camera culls. drawn.Add
   // skips a renderer that was already handled this pass.
   if(!renderer||!renderer.enabled||renderer.forceRenderingOff||ArenaNecromancyVisual.Transient(renderer)||!renderer.gameObject.activeInHierarchy||
    renderer.shadowCastingMode==ShadowCastingMode.ShadowsOnly||(camera.cullingMask&(1<<renderer.gameObject.layer))==0||!drawn.Add(renderer)||
    !Project(vp,renderer.bounds,out Rect actorRect))continue;
   bool touched=false;foreach(Rect area in areas)if(actorRect.Overlaps(area)){touched=true;break;}if(!touched)continue;
   // Dynamic parts read the current shared mesh from the skinned renderer or the filter; the rest
   // use the mesh captured at tracking.
   Mesh mesh=entry.Dynamic?(renderer as SkinnedMeshRenderer)?((SkinnedMeshRenderer)renderer).sharedMesh:entry.Filter?entry.Filter.sharedMesh:null:entry.Mesh;
   if(!mesh)continue;
   if(entry.Dynamic){sharedMaterials.Clear();renderer.GetSharedMaterials(sharedMaterials);}
   int materialCount=entry.Dynamic?sharedMaterials.Count:entry.Materials.Length;
   if(materialCount==0)continue;
   bool drawnExact=false;
   for(int sub=0;sub<mesh.subMeshCount;sub++){
    // Submeshes past the material count reuse the last material. With 3 submeshes and 2 materials,
    // submesh 2 uses material 1.
    Material source=entry.Dynamic?sharedMaterials[Mathf.Min(sub,materialCount-1)]:entry.Materials[Mathf.Min(sub,materialCount-1)];
    if(!source)continue;
    // Queues up to 2500 are Unity's opaque range. These get the depth-tested Exact mask, and later
    // ones get the plain mask.
    bool foreground=source.renderQueue<=2500;
    Material mask=foreground?Exact(source):Mask(source,false);
    // Dynamic parts copy the source's current texture and tiling onto the cached mask, which is
    // shared by every renderer using that source.
    if(entry.Dynamic&&source.HasProperty("_MainTex")){mask.mainTexture=source.mainTexture;mask.mainTextureScale=source.mainTextureScale;mask.mainTextureOffset=source.mainTextureOffset;}
    view.Before.DrawRenderer(renderer,mask,sub);exactRestored|=foreground;drawnExact|=foreground;
   }
   // Units that drew an opaque mask during a solid cast add their own rectangle. This rectangle
   // reaches the healthbar areas only if the foreground restore runs.
   if(solidShape&&drawnExact)restoredAreas.Add(actorRect);
  }
  // Preview parts are drawn without the overlap test and use Mask, not Exact, even when opaque.
  if(view.UnitPreviewFrame==Time.frameCount)
   foreach(PreviewPart entry in view.UnitPreview)
    if(entry.Mesh&&entry.Material){
     bool foreground=entry.Material.renderQueue<=2500;
     view.Before.DrawMesh(entry.Mesh,entry.Matrix,Mask(entry.Material,foreground),entry.Sub);
     exactRestored|=foreground;
     if(solidShape&&foreground&&Project(vp,ArenaPlacementNameLayout.TransformBounds(entry.Mesh.bounds,entry.Matrix),out Rect boundRect))restoredAreas.Add(boundRect);
    }
  if(worldFrame==Time.frameCount)foreach(PreviewPart entry in worldParts)
   if(entry.Mesh&&entry.Material&&(camera.cullingMask&(1<<entry.Layer))!=0){
    Bounds bounds=ArenaPlacementNameLayout.TransformBounds(entry.Mesh.bounds,entry.Matrix);
    if(!Project(vp,bounds,out Rect rect))continue;
    bool touched=false;foreach(Rect area in areas)if(rect.Overlaps(area)){touched=true;break;}if(!touched)continue;
    bool foreground=entry.Material.renderQueue<=2500;
    view.Before.DrawMesh(entry.Mesh,entry.Matrix,Mask(entry.Material,foreground),entry.Sub);
    exactRestored|=foreground;if(solidShape&&foreground)restoredAreas.Add(rect);
   }
  foreach(IArenaSpellVisual fx in casts)if(fx is ArenaNecromancyVisual necromancy)necromancy.RevealOrb(view.Before);
  view.Foreground??=new ArenaSpellForeground();
  // The foreground is captured inside the Before buffer and restored in the After buffer only when
  // an opaque mask was drawn under a solid cast.
  if(exactRestored&&solidShape){view.Foreground.Capture(view.Before,camera);view.Foreground.Restore(view.After,camera);areas.AddRange(restoredAreas);}
  view.Foreground.Healthbars(view.After,camera,vp,areas,scene);
  // Clearing again after the transparent pass leaves no mask bits behind for other rendering.
  ClearBit(view.After,camera);
 }
 static void Attach(View view){view.Camera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha,view.Before);view.Camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha,view.After);view.Attached=true;}
 /// <summary>
 /// The Attached flag makes this safe to repeat. Buffers are removed only while the camera still
 /// exists, but Attached is reset either way.
 /// </summary>
 static void Detach(View view){if(!view.Attached)return;if(view.Camera){view.Camera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha,view.Before);view.Camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha,view.After);}view.Attached=false;}
 internal void Clear(){
  // Resets the per-view and cached state but leaves the buffers attached and the object usable.
  // Tracking and caches rebuild on the next frame that has a spell area.
  foreach(View view in views){view.Before.Clear();view.After.Clear();view.PreviewFrame=view.UnitPreviewFrame=-1;view.UnitPreview.Clear();view.Foreground?.Dispose();view.Foreground=null;}
  units.Clear();drawn.Clear();worldParts.Clear();sharedMaterials.Clear();restoredAreas.Clear();worldFrame=scannedFrame=-1;
  foreach(Material mask in masks.Values)if(mask)Object.Destroy(mask);
  masks.Clear();
  foreach(Material mask in foregroundMasks.Values)if(mask)Object.Destroy(mask);
  foregroundMasks.Clear();
  foreach(Material mask in exactMasks.Values)if(mask)Object.Destroy(mask);
  exactMasks.Clear();
 }
 public void Dispose(){
  // Unsubscribing first stops BeforeCamera from refilling buffers that are about to be released.
  // Add ignores new casts once disposed is set.
  if(disposed)return;disposed=true;Camera.onPreRender-=BeforeCamera;Clear();casts.Clear();
  foreach(View view in views){Detach(view);view.Before.Release();view.After.Release();}
  if(clear)Object.Destroy(clear);if(quad)Object.Destroy(quad);
 }
}
