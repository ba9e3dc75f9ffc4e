/*
 * Loads the rolling Boulder's mesh, stone texture, icon and JSON definition from disk and checks
 * them against the definition's limits and SHA-256 hashes. It then builds the materials, a
 * stun-star halo mesh and a soft contact shadow from them. Every Unity object made here is
 * recorded in owned, so Release can destroy the whole set and null every property. Ensure runs
 * only when Mesh is null, and any failure releases the partial work before rethrowing, so callers
 * see either a full load or nothing. Support and StaticModel depend on Data and Mesh, so
 * StaticModel calls Ensure first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace BeltetiaMelneRen
{
// A revision is checked against its hashes before the preview or card uses it.
internal static class ArenaBoulderAssets
{
    /// <summary>
    /// These properties are set only by Ensure and reset to null by Release.
    /// </summary>
    internal static Definition Data{get;private set;}
    internal static Mesh Mesh{get;private set;}
    internal static Mesh Halo{get;private set;}
    internal static Mesh Shadow{get;private set;}
    internal static Material Material{get;private set;}
    internal static Material BattleMaterial{get;private set;}
    internal static Material HaloMaterial{get;private set;}
    internal static Material ShadowMaterial{get;private set;}
    internal static Sprite Icon{get;private set;}
    internal static string Revision{get;private set;}
    internal static string DirectoryPath=>ArenaWhirlpoolAssets.DirectoryPath;

    internal sealed class Definition
    {
        /// <summary>
        /// The values come from Boulder.json. support must hold exactly 97 samples, which Support
        /// interpolates around one turn.
        /// </summary>
        public int schema,vertices,triangles;
        public float radius,loopSeconds,rollingDistance,speedMultiplier;
        public float[]support;
        public string meshSHA256,textureSHA256;
    }

    /// <summary>
    /// Holds every Unity object created here, so Release can destroy them; a failed load leaves
    /// nothing behind.
    /// </summary>
    static readonly List<UnityEngine.Object>owned=new List<UnityEngine.Object>();
    static T Own<T>(T value)where T:UnityEngine.Object{owned.Add(value);return value;}
    static Texture2D Texture(string name){
        // The 2×2 size is a placeholder that LoadImage replaces. The texture is owned before
        // decoding, so a bad file is still cleaned up.
        var texture=Own(new Texture2D(2,2,TextureFormat.RGBA32,true){name=name,hideFlags=HideFlags.HideAndDontSave,wrapMode=TextureWrapMode.Clamp});
        if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(DirectoryPath,name)),true))throw new InvalidDataException("Invalid Boulder texture: "+name);
        return texture;
    }

    internal static void Ensure()
    {
        // Mesh doubles as the loaded flag; on failure Release nulls it, so the next call retries.
        if(Mesh)return;
        try{
            var raw=File.ReadAllBytes(Path.Combine(DirectoryPath,"Boulder.mesh"));
            var json=File.ReadAllText(Path.Combine(DirectoryPath,"Boulder.json"));
            Data=JsonConvert.DeserializeObject<Definition>(json);
            // Rejects an unexpected schema, sample counts or sizes out of range, non-finite or
            // non-positive timing, or mesh and texture bytes whose hashes differ from the JSON
            // (case-insensitive).
            if(Data==null||Data.schema!=1||Data.support?.Length!=97||Data.vertices<3||Data.vertices>65535||Data.triangles<1||Data.triangles>100000||
               !ArenaSpellPlacementRules.Finite(Data.radius)||Data.radius<=0f||Data.radius>5f||
               !ArenaSpellPlacementRules.Finite(Data.loopSeconds)||Data.loopSeconds<=0f||!ArenaSpellPlacementRules.Finite(Data.rollingDistance)||Data.rollingDistance<=0f||
               !string.Equals(ArenaPreviewDisk.Hash(raw),Data.meshSHA256,StringComparison.OrdinalIgnoreCase)||
               !string.Equals(ArenaPreviewDisk.Hash(File.ReadAllBytes(Path.Combine(DirectoryPath,"BoulderStone.png"))),Data.textureSHA256,StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid Boulder asset revision.");
            foreach(var s in Data.support)if(!ArenaSpellPlacementRules.Finite(s)||s<0f||s>5f)throw new InvalidDataException("Invalid Boulder contact profile.");
            using(var stream=new MemoryStream(raw))using(var reader=new BinaryReader(stream)){
                // Every float in the mesh must be finite and within ±10.
                float Number(){var v=reader.ReadSingle();if(!ArenaSpellPlacementRules.Finite(v)||Math.Abs(v)>10f)throw new InvalidDataException("Invalid Boulder vertex.");return v;}
                // The header is a magic word, then the vertex count and the index count
                // (triangles×3), and both counts must match the JSON.
                if(reader.ReadUInt32()!=0x31444C42||reader.ReadInt32()!=Data.vertices||reader.ReadInt32()!=Data.triangles*3)throw new InvalidDataException("Invalid Boulder mesh header.");
                var vertices=new Vector3[Data.vertices];var normals=new Vector3[vertices.Length];var uvs=new Vector2[vertices.Length];
                var indices=new int[Data.triangles*3];
                // Each vertex is 8 floats (position, normal, uv), or 32 bytes. The file is
                // therefore 12 + 32V + 12T bytes; for V=3, T=1 that is 120.
                for(int i=0;i<vertices.Length;i++){vertices[i]=new Vector3(Number(),Number(),Number());normals[i]=new Vector3(Number(),Number(),Number());uvs[i]=new Vector2(Number(),Number());}
                // Every index must refer to an existing vertex.
                for(int i=0;i<indices.Length;i++){var v=reader.ReadInt32();if(v<0||v>=vertices.Length)throw new InvalidDataException("Invalid Boulder triangle.");indices[i]=v;}
                // Trailing bytes are rejected too, so the file length must be exact.
                if(stream.Position!=stream.Length)throw new InvalidDataException("Unexpected Boulder mesh data.");
                Mesh=Own(new Mesh{name="Approved rolling Boulder",hideFlags=HideFlags.HideAndDontSave});Mesh.vertices=vertices;
                Mesh.normals=normals;Mesh.uv=uvs;Mesh.triangles=indices;Mesh.RecalculateBounds();
            }
            var albedoMaterial=Own(new Material(Shader.Find("Standard")){name="Boulder stone albedo",color=Color.white,
                mainTexture=Texture("BoulderStone.png"),hideFlags=HideFlags.HideAndDontSave});
            Material=Own(ArenaBoulderRendering.Stone(albedoMaterial,-1));
            BattleMaterial=Own(ArenaBoulderRendering.Stone(albedoMaterial,5000));
            var hundredImage=Texture("Boulder.png");Icon=Own(Sprite.Create(hundredImage,new Rect(0,0,hundredImage.width,hundredImage.height),new Vector2(.5f,.5f)));

            var stun=Own(new Material(Shader.Find("UI/Default")){name="Boulder stun stars",color=new Color(1f,.82f,.16f),hideFlags=HideFlags.HideAndDontSave});
            HaloMaterial=Own(ArenaSpellRendering.Create(stun,5000));
            // Sets the halo material's stencil comparison to Always.
            HaloMaterial.SetInt("_StencilComp",(int)UnityEngine.Rendering.CompareFunction.Always);
            Halo=Own(HaloMesh());
            Shadow=Own(ShadowMesh());
            var shadowAlpha=Own(new Texture2D(64,64,TextureFormat.RGBA32,false){name="Boulder soft contact shadow",wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.HideAndDontSave});
            var alphaPixels=new Color[64*64];
            for(int y=0;y<64;y++)for(int x=0;x<64;x++){
                // a and b map pixel centres to −1..1, and alpha is 0.25×(1−d)² with a floor of 0.
                // The centre is about 0.25, and the edge midpoints and the corners are 0.
                float a=(x-31.5f)/31.5f,b=(y-31.5f)/31.5f,d=a*a+b*b;
                alphaPixels[y*64+x]=new Color(0,0,0,.25f*Mathf.Pow(Mathf.Max(0f,1f-d),2f));
            }
            // Uploading with makeNoLongerReadable frees the CPU copy of the pixels.
            shadowAlpha.SetPixels(alphaPixels);shadowAlpha.Apply(false,true);
            ShadowMaterial=Own(ArenaSpellRendering.Create(Own(new Material(stun){name="Boulder contact shadow",color=Color.white,mainTexture=shadowAlpha}),4997));
            // The hash covers the JSON plus a fixed suffix, so any edit to the definition gives a
            // new Revision.
            Revision=ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(json+"spell-visible-native-colors-6boulder-even-albedo-depth-3"));
        }catch{Release();throw;}
    }
    /// <summary>
    /// Takes the fractional part of turns, so 1.25 and −0.75 both give 0.25, and maps it onto 96
    /// intervals. 0.25 gives f=24 and Lerp(s[24], s[25], 0). i is capped at 95, so i+1 never passes
    /// index 96 of the 97 samples. Data must already be loaded.
    /// </summary>
    internal static float Support(float turns){var f=(turns-Mathf.Floor(turns))*96f;int i=Mathf.Min(95,Mathf.FloorToInt(f));return Mathf.Lerp(Data.support[i],Data.support[i+1],f-i);}

    internal static GameObject StaticModel(Transform parent){
        Ensure();
        var holder=new GameObject("Boulder stone");holder.transform.SetParent(parent,false);
        // Scales the stone to 0.88 and raises it by the first support sample at the same scale.
        holder.transform.localPosition=Vector3.up*(Support(0f)*.88f);holder.transform.localScale=Vector3.one*.88f;
        holder.AddComponent<MeshFilter>().sharedMesh=Mesh;
        var filter=holder.AddComponent<MeshRenderer>();filter.sharedMaterial=Material;
        // The preview stone neither casts nor receives shadows.
        filter.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;filter.receiveShadows=false;
        return holder;
    }

    static Mesh ShadowMesh(){
        var m=new Mesh{name="Boulder contact quad"};
        // A unit quad in the XZ plane spanning −1..1; the shadow's size comes from whatever
        // transform uses it.
        m.vertices=new[]{new Vector3(-1,0,-1),new Vector3(-1,0,1),new Vector3(1,0,1),new Vector3(1,0,-1)};
        m.uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};m.triangles=new[]{0,1,2,0,2,3};m.RecalculateBounds();return m;
    }

    static Mesh HaloMesh(){
        var vertices=new List<Vector3>();var indices=new List<int>();
        // Each triangle gets its own three vertices and both windings, so it shows from either
        // side.
        void Triangle(Vector3 a,Vector3 b,Vector3 c){int i=vertices.Count;vertices.Add(a);vertices.Add(b);vertices.Add(c);indices.Add(i);indices.Add(i+1);indices.Add(i+2);indices.Add(i);indices.Add(i+2);indices.Add(i+1);}
        const int segments=40;
        for(int i=0;i<segments;i++){
            float a0=i*Mathf.PI*2f/segments,a1=(i+1)*Mathf.PI*2f/segments;
            var p0=new Vector3(Mathf.Cos(a0),0,Mathf.Sin(a0));var p1=new Vector3(Mathf.Cos(a1),0,Mathf.Sin(a1));
            // A thin ring between radii 0.39 and 0.42, made of 40 segments with two triangles
            // each.
            Triangle(p0*.39f,p0*.42f,p1*.42f);Triangle(p0*.39f,p1*.42f,p1*.39f);
        }
        // Three stars 120° apart at radius 0.52, raised 0.025. Each is a fan of 10 triangles whose
        // tips alternate between 0.145 and 0.065, giving five points. The whole mesh has 110
        // triangles and 330 vertices.
        for(int i=0;i<3;i++){
            float a=i*Mathf.PI*2f/3f;var center=new Vector3(Mathf.Cos(a)*.52f,.025f,Mathf.Sin(a)*.52f);
            for(int p=0;p<10;p++){
                float a0=p*Mathf.PI/5f,a1=(p+1)*Mathf.PI/5f,o0=(p&1)==0?.145f:.065f,o1=(p&1)==0?.065f:.145f;
                Triangle(center,center+new Vector3(Mathf.Sin(a0)*o0,Mathf.Cos(a0)*o0*.45f,Mathf.Cos(a0)*o0*.9f),center+new Vector3(Mathf.Sin(a1)*o1,Mathf.Cos(a1)*o1*.45f,Mathf.Cos(a1)*o1*.9f));
            }
        }
        var mesh=new Mesh{name="Three golden stun stars and halo"};
        mesh.SetVertices(vertices);
        mesh.SetTriangles(indices,0);
        mesh.RecalculateBounds();
        return mesh;
    }

    internal static void Release(){
        // Destroys each object that still exists, then clears the list and nulls every property,
        // so the next Ensure reloads from disk.
        foreach(var value in owned)if(value)UnityEngine.Object.Destroy(value);
        owned.Clear();Shadow=null;Halo=null;Mesh=null;ShadowMaterial=null;HaloMaterial=null;BattleMaterial=null;Material=null;Icon=null;Data=null;Revision=null;
    }
}
}
