/*
 * Loads the radioactive zone artwork from disk, checks it, and turns it into Unity meshes,
 * per-frame poses, materials and an icon. `Ensure` does the loading. It reads the JSON metadata
 * and checks its fixed values. It checks the geometry and motion files against the hashes in that
 * metadata, then parses both binaries and builds the materials, the icon sprite and a frame model.
 * `Sample`, `StaticModel`, `Preview` and `ModelMesh` read this shared static state. `Release`
 * destroys every object made through `Own` and clears the state, so the next `Ensure` loads
 * everything again.
 */
using BepInEx; using Newtonsoft.Json; using System; using System.Collections.Generic; using System.IO; using UnityEngine;
internal static class ArenaRadioactiveAssets {
 /// <summary>
 /// Every Unity object created here goes into `owned` so that `Release` can destroy it; `Data`
 /// being non-null is the only signal that loading finished.
 /// </summary>
 private static readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>(); internal static Definition Data; internal static Shape[] Shapes; internal static Pose[] Poses; internal static Material[] Materials,Overlays; internal static Sprite Icon; internal static string Revision; private static ArenaRadioactiveFrame model;
 /// <summary>
 /// Valid only after `Ensure`, because `model` is built on the last step of loading.
 /// </summary>
 internal static Mesh ModelMesh{get{return model.Batches[0].Mesh;}}
 private static T Own<T>(T value) where T:UnityEngine.Object{owned.Add(value);return value;}
 /// <summary>
 /// The time wraps into one loop and becomes a fractional frame, which is blended with the next
 /// frame. With 12 s, 30 fps and 361 frames: time 13.05 gives (13.05 % 12) * 30 = 31.5, so a = 31,
 /// b = 32 and f = 0.5. Clamping `a` to frames - 2 keeps `b` within the last frame. Poses are
 /// stored frame-major, at frame * instanceCount + instance.
 /// </summary>
 internal static Pose Sample(int instance,double time){double w=Math.Max(0,time)%Data.loopSeconds*Data.fps;int a=Math.Min(Data.frames-2,(int)w),b=a+1,e=Data.instances.Length;float f=(float)(w-a);Pose p=Poses[a*e+instance],q=Poses[b*e+instance];return new Pose{Position=Vector3.LerpUnclamped(p.Position,q.Position,f),Rotation=Quaternion.SlerpUnclamped(p.Rotation,q.Rotation,f),Scale=Vector3.LerpUnclamped(p.Scale,q.Scale,f),Alpha=Mathf.LerpUnclamped(p.Alpha,q.Alpha,f)};}
 internal struct Pose{internal Vector3 Position,Scale;internal Quaternion Rotation;internal float Alpha;}
 internal sealed class Instance{public string name,role;public int mesh;}
 internal sealed class Surface{public string name,texture;public float[] constantColorLinear;}
 internal sealed class Definition{public int schema,fps,frames;public float authorRadius,radius,loopSeconds;public string geometrySHA256,motionSHA256;public Instance[] instances;public Surface[] materials;public Dictionary<string,string> textures;}
 internal sealed class Shape{internal Vector3[] Vertices;internal Vector2[] UV;internal int[] Indices;internal int Material;}
 /// <summary>
 /// `Data` is set before the binaries are parsed; if parsing fails, the catch calls `Release`,
 /// which resets it to null. For each shape the mesh record's name is read and dropped, and so is a
 /// second vector after each position. Every index is bounds-checked against its shape's vertex
 /// count, and leftover bytes are rejected.
 /// </summary>
 internal static void Ensure(){if(Data!=null)return;try{string d=ArenaWhirlpoolAssets.DirectoryPath;Definition x=JsonConvert.DeserializeObject<Definition>(File.ReadAllText(Path.Combine(d,"RadioactiveZone.runtime.json")));if(x==null||x.schema!=1||x.fps!=30||x.frames!=361||x.loopSeconds!=12f||x.authorRadius!=3.3f||x.instances?.Length!=58||x.materials?.Length!=7)throw new InvalidDataException("Invalid radioactive artwork metadata.");var mesh=File.ReadAllBytes(Path.Combine(d,"RadioactiveZone.mesh"));var motion=File.ReadAllBytes(Path.Combine(d,"RadioactiveZone.motion"));if(!string.Equals(ArenaPreviewDisk.Hash(mesh),x.geometrySHA256,StringComparison.OrdinalIgnoreCase)||!string.Equals(ArenaPreviewDisk.Hash(motion),x.motionSHA256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Radioactive artwork hash mismatch.");Data=x;using(var r=new BinaryReader(new MemoryStream(mesh))){if(r.ReadUInt32()!=828000082U)throw new InvalidDataException("Invalid RGZ1 geometry.");int n=r.ReadInt32();if(n<1||n>16)throw new InvalidDataException("Invalid radioactive mesh count.");Shapes=new Shape[n];for(int s=0;s<n;s++){r.ReadString();int material=r.ReadInt32(),v=r.ReadInt32(),t=r.ReadInt32();if(material<0||material>=x.materials.Length||v<3||v>16384||t<3||t>60000||t%3!=0)throw new InvalidDataException("Invalid radioactive mesh bounds.");var shape=new Shape{Material=material,Vertices=new Vector3[v],UV=new Vector2[v],Indices=new int[t]};for(int i=0;i<v;i++){shape.Vertices[i]=Vector(r);Vector(r);shape.UV[i]=new Vector2(Number(r),Number(r));}for(int i=0;i<t;i++){int index=r.ReadInt32();if(index<0||index>=v)throw new InvalidDataException("Invalid radioactive triangle.");shape.Indices[i]=index;}Shapes[s]=shape;}if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected radioactive mesh tail.");}
// The motion header has to repeat the metadata's frame, instance, fps and loop values exactly.
// Each pose is then read as position, quaternion, scale and alpha.
using(var r=new BinaryReader(new MemoryStream(motion))){if(r.ReadUInt32()!=827148114U||r.ReadInt32()!=x.frames||r.ReadInt32()!=x.instances.Length||r.ReadInt32()!=x.fps||r.ReadSingle()!=x.loopSeconds)throw new InvalidDataException("Invalid radioactive motion header.");Poses=new Pose[x.frames*x.instances.Length];for(int i=0;i<Poses.Length;i++)Poses[i]=new Pose{Position=Vector(r),Rotation=new Quaternion(Number(r),Number(r),Number(r),Number(r)),Scale=Vector(r),Alpha=Number(r)};if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Unexpected radioactive motion tail.");}
// The local `Texture` function caches by file name, so a texture shared by several surfaces is
// loaded and hashed only once. Each PNG must have a matching hash entry in the metadata, or
// loading fails.
var shader=Shader.Find("UI/Default");if(!shader)throw new InvalidOperationException("Native transparent spell shader unavailable.");var textures=new Dictionary<string,Texture2D>();Texture2D Texture(string name){if(textures.TryGetValue(name,out Texture2D found))return found;byte[] bytes=File.ReadAllBytes(Path.Combine(d,name));if(x.textures==null||!x.textures.TryGetValue(name,out string expected)||!string.Equals(ArenaPreviewDisk.Hash(bytes),expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Radioactive PNG hash mismatch: "+name);Texture2D texture=Own(new Texture2D(2,2,TextureFormat.RGBA32,true,false){name=name,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave});if(!ImageConversion.LoadImage(texture,bytes,true))throw new InvalidDataException("Invalid radioactive texture: "+name);textures.Add(name,texture);return texture;}
// The metadata colours are linear, so they are converted when the project uses gamma colour space.
// Textured surfaces use a white tint so that the texture shows unchanged. The overlay for the
// symbol texture is created with a different value from the other overlays.
Materials=new Material[x.materials.Length];Overlays=new Material[Materials.Length];for(int i=0;i<Materials.Length;i++){Surface surface=x.materials[i];var c=surface.constantColorLinear;if(c==null||c.Length!=4)throw new InvalidDataException("Invalid radioactive color.");Color color=new Color(c[0],c[1],c[2],c[3]);if(QualitySettings.activeColorSpace==ColorSpace.Gamma)color=color.gamma;var material=Own(new Material(shader){name=surface.name,color=string.IsNullOrEmpty(surface.texture)?color:Color.white,mainTexture=string.IsNullOrEmpty(surface.texture)?(UnityEngine.Texture)Texture2D.whiteTexture:Texture(surface.texture),hideFlags=HideFlags.DontSaveInBuild|HideFlags.DontSaveInEditor|HideFlags.DontUnloadUnusedAsset});Materials[i]=material;Overlays[i]=Own(ArenaSpellRendering.Create(material,surface.texture=="RadioactiveSymbol.png"?4999:4998));}
// `Revision` hashes both content hashes, the full JSON text and a fixed suffix, so changing any of
// them gives a new value. On any failure everything created so far is released, and the exception
// is rethrown.
var icon=Texture("RadioactiveZone.png");Icon=Own(Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f)));Revision=ArenaPreviewDisk.Hash(System.Text.Encoding.UTF8.GetBytes(x.geometrySHA256+x.motionSHA256+File.ReadAllText(Path.Combine(d,"RadioactiveZone.runtime.json"))+"spell-visible-translucent-surface-7"));model=new ArenaRadioactiveFrame(false);model.Update(2.7,Vector3.zero,1,1,false);}catch{Release();throw;}}
 /// <summary>
 /// Every binary float goes through this check, so NaN, infinity or a magnitude above 1000 aborts
 /// the whole load.
 /// </summary>
 private static float Number(BinaryReader reader){float f=reader.ReadSingle();if(!ArenaSpellPlacementRules.Finite(f)||Math.Abs(f)>1000f)throw new InvalidDataException("Invalid radioactive motion number.");return f;}
 private static Vector3 Vector(BinaryReader reader){return new Vector3(Number(reader),Number(reader),Number(reader));}
 /// <summary>
 /// Scales the authored size to 3.4, the same as `ArenaRadioactiveRules.Radius`. With the enforced
 /// author radius of 3.3, the scale is about 1.03.
 /// </summary>
 internal static GameObject StaticModel(Transform parent){Ensure();var root=new GameObject("Radioactive Zone editable fog model");root.transform.SetParent(parent,false);foreach(var b in model.Batches){var o=new GameObject("Soft green fog");o.transform.SetParent(root.transform,false);o.AddComponent<MeshFilter>().sharedMesh=b.Mesh;var r=o.AddComponent<MeshRenderer>();r.sharedMaterial=Materials[b.Material];r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;}root.transform.localScale=Vector3.one*(3.4f/Data.authorRadius);return root;}
 /// <summary>
 /// The scale follows the card's radius instead of the fixed rule radius. Each part gets its own
 /// copy of the material.
 /// </summary>
 internal static ArenaPlacementModel Preview(Landfall.TABS.UnitBlueprint bp){Ensure();var m=new ArenaPlacementModel();m.Members.Add(new ArenaPreviewFormation.Member{Blueprint=bp,Position=Vector3.zero,Facing=Quaternion.identity});m.UnitPositions.Add(Vector3.zero);float s=ArenaCardStats.Radius(bp)/Data.authorRadius;foreach(var b in model.Batches)m.Parts.Add(new ArenaPlacementModel.Part{Mesh=b.Mesh,Member=0,Name="Radioactive Zone",Matrix=Matrix4x4.Scale(Vector3.one*s),Materials=new[]{new Material(Materials[b.Material]){hideFlags=HideFlags.HideAndDontSave}}});m.Ready=true;return m;}
 /// <summary>
 /// Also clears the potion prefab cache, so both caches are rebuilt together after a release.
 /// </summary>
 internal static void Release(){model?.Dispose();model=null;foreach(var item in owned)if(item)UnityEngine.Object.Destroy(item);owned.Clear();Data=null;Shapes=null;Poses=null;Overlays=null;Materials=null;Icon=null;Revision=null;ArenaRadioactivePotions.Release();}
}
