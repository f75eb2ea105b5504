/*
 * Builds a copy of a weapon part mesh whose UVs point into a 2048-pixel skin atlas. Weapon splits
 * every triangle into its own vertices and sorts it into a region with Region. Region uses the
 * part name, a per-vertex surface class in uv3, and the triangle centre and normal in the root's
 * space. Weapon then picks an atlas chart from region and dominant normal side with Chart, and
 * flattens the triangle with Project. Corners sharing a region, axis and side are fitted together
 * into their chart's rectangle from AtlasRect. Painted and untouched triangles go to separate
 * submeshes, and each result is cached per source mesh.
 */
using System;
using System.Collections.Generic;
using TORTENEX.DLC.JALTANIX.Content.Island7;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

internal static class JaltanixSkinUV
{
    internal const string LayoutVersion="whole-side-v3-native";
    /// <summary>
    /// Keyed only by the source mesh, so a later call for the same mesh returns the first result
    /// whatever part, root or id it passes.
    /// </summary>
    static readonly Dictionary<Mesh,Mesh> cache=new Dictionary<Mesh,Mesh>();

    /// <summary>
    /// Returns x, y, width, height in atlas pixels. Charts above 14 are 128-wide strips along the
    /// bottom starting at x 1024: chart 16 gives (1152, 0, 128, 256) and chart 21 gives (1792, 0,
    /// 128, 256).
    /// </summary>
    internal static Vector4 AtlasRect(int chart)
    {
        return chart switch
        {
            0=>new Vector4(0,1536,1024,512),
            1=>new Vector4(1024,1536,1024,512),
            2=>new Vector4(0,1152,768,384),
            3=>new Vector4(768,1152,768,384),
            4=>new Vector4(0,896,768,256),
            5=>new Vector4(768,896,768,256),
            6=>new Vector4(0,256,512,640),
            7=>new Vector4(512,256,512,640),
            8=>new Vector4(1024,256,512,640),
            9=>new Vector4(1536,256,512,640),
            10=>new Vector4(1536,1152,256,384),
            11=>new Vector4(1792,1152,256,384),
            12=>new Vector4(1536,896,256,256),
            13=>new Vector4(1792,896,256,256),
            14=>new Vector4(0,0,1024,256),
            _=>new Vector4(1024+(chart-15)*128,0,128,256)
        };
    }

    /// <summary>
    /// Side-facing (axis 0) triangles of the listed regions get one chart per side; all other cases
    /// fall to the shared charts 14 to 21. For example, region 3 uses chart 10 or 11 on the sides
    /// but chart 20 when facing up or forward.
    /// </summary>
    static int Chart(int region,int axis,int side)
    {
        if(axis==0)
            switch(region){case 0:case 13:return side;case 2:return 2+side;case 4:return 4+side;case 5:return 6+side;case 6:return 8+side;case 3:return 10+side;case 11:return 12+side;}
        return region switch{9=>15,1=>14,8=>16,14=>19,12=>18,7=>17,3 or 2=>20,_=>21};
    }

    /// <summary>
    /// Returns -1 for geometry that keeps its own material; c is the rounded surface class from
    /// uv3.x. Id 241 uses its own fixed tests. Other ids compare the centre against per-id z
    /// cut-offs (rear, forward, detailFront) and y cut-offs (grasp, sightBelt), then fall back to
    /// the normal.
    /// </summary>
    static int Region(byte id,string part,int c,Vector3 centre,Vector3 normal)
    {
        if(c==6||c==7||c==9||c==10||part.Contains("Iron")||part.Contains("Belt")||part.Contains("Round")||part.Contains("Cartridge")||part=="MuzzleBrake")return -1;
        // Authored internals keep their normal material.
        if(part=="Rotor"||part.Contains("Barrel"))return -1;
        if(part=="Cylinder")return 11;
        if(part.Contains("Magazine")){return id==244||id==246?6:5;}
        if(part.Contains("FeedCover"))return 1;
        if(part.Contains("AmmoBox"))return 6;
        if(part.Contains("Motor"))return 7;
        if(part.Contains("Bolt")||part.Contains("Trigger")||part.Contains("Bipod")||part=="Hammer")return 14;
        if(id==241)
        {
            if(c is>=3 and<=5||c==8||(centre.y<-.045f&&centre.z<-.15f))return 3;
            if(c==2)return 9;
            if(centre.z>-.028f)return 4;
            if(centre.y>.038f)return 1;
            return 0;
        }
        var rear=id==245?-.46f:id==244?-.22f:id==243?-.18f:id==242?-.20f:id==240?-.305f:-.22f;
        var forward=id==245?.11f:id==244?.13f:id==243?.12f:id==242?.14f:id==240?-.035f:.12f;
        var detailFront=id==241?.13f:id==245?.43f:id==244?.43f:id==243?.40f:id==242?.36f:id==240?.18f:.20f;
        if(centre.z>detailFront)return 8;
        if(c is>=3 and<=5||c==8){return centre.z<rear?2:centre.z>forward?4:3;}
        if(c==2)return 9;
        var grasp=id==245?-.022f:id==244?-.050f:id==243?-.032f:id==242?-.030f:id==240?-.040f:-.082f;
        var sightBelt=id==245?.106f:id==244?.117f:id==243?.082f:id==242?.073f:id==240?.050f:.107f;
        if(centre.y<grasp)return 14;
        if(centre.y>sightBelt)return 1;
        if(centre.z<rear)return 2;
        if(centre.z>forward)return 4;
        if(id==246)return 13;
        if(Mathf.Abs(normal.y)>.7f)return 1;
        if(Mathf.Abs(normal.z)>.7f)return 12;
        return 0;
    }

    /// <summary>
    /// Drops the dominant normal axis. On x-facing triangles u is -z for the +x side and z for the
    /// -x side, so the two sides are mirrored in u.
    /// </summary>
    static Vector2 Project(Vector3 point,Vector3 normal)
    {
        var n=new Vector3(Mathf.Abs(normal.x),Mathf.Abs(normal.y),Mathf.Abs(normal.z));
        if(n.x>=n.y&&n.x>=n.z)return new Vector2(normal.x>0?-point.z:point.z,point.y);
        if(n.y>=n.z)return new Vector2(point.z,point.x);
        return new Vector2(point.x,point.y);
    }

    internal static Mesh Weapon(Mesh original,Transform part,Transform root,byte id)
    {
        if(cache.TryGetValue(original,out Mesh cached))return cached;
        var v=original.vertices;var src=original.uv3;var tri=original.triangles;
        // Without one surface class per vertex the regions cannot be chosen, so the part is
        // rejected with an exception.
        if(src.Length!=v.Length)throw new InvalidOperationException("Missing authored surface classes: "+part.name);
        // Arrays are sized by triangle corners rather than source vertices: each corner becomes
        // its own vertex, so one source vertex can land in different charts.
        var regionByCorner=new int[tri.Length];var keyByCorner=new int[tri.Length];var planar=new Vector2[tri.Length];
        var vert=new Vector3[tri.Length];var nor=new Vector3[tri.Length];var uv=new Vector2[tri.Length];
        var ns=original.normals;var oldUv=original.uv;
        var min=new Vector2[96];var max=new Vector2[96];var has=new bool[96];var atlasChart=new int[96];
        for(int i=0;i<tri.Length;i+=3)
        {
            var a0=tri[i];var b0=tri[i+1];var c0=tri[i+2];
            var p0=root.InverseTransformPoint(part.TransformPoint(v[a0]));
            var p1=root.InverseTransformPoint(part.TransformPoint(v[b0]));
            var p2=root.InverseTransformPoint(part.TransformPoint(v[c0]));
            var normal=Vector3.Cross(p1-p0,p2-p0).normalized;
            var region=Region(id,part.name,Mathf.RoundToInt(src[a0].x),(p0+p1+p2)/3f,normal);
            // Per-id passes on Body move triangles that match a position test into region 8 (ids
            // 242 and 244) or region 7 (id 246).
            if(id==242&&part.name=="Body"&&region>=0)
            {
                var span=Mathf.Max(p0.z,Mathf.Max(p1.z,p2.z))-Mathf.Min(p0.z,Mathf.Min(p1.z,p2.z));
                var lateral=Mathf.Max(Mathf.Abs(p0.x),Mathf.Max(Mathf.Abs(p1.x),Mathf.Abs(p2.x)));
                if(span>.19f&&lateral<.022f&&Mathf.Min(p0.z,Mathf.Min(p1.z,p2.z))>.10f)region=8;
            }
            if(id==244&&part.name=="Body"&&region>=0&&Mathf.Min(p0.z,Mathf.Min(p1.z,p2.z))>.13f
                &&Mathf.Min(p0.y,Mathf.Min(p1.y,p2.y))>0f
                &&Mathf.Max(Mathf.Abs(p0.x),Mathf.Max(Mathf.Abs(p1.x),Mathf.Abs(p2.x)))<.05f)region=8;
            if(id==246&&part.name=="Body"&&region>=0&&Mathf.Min(p0.x,Mathf.Min(p1.x,p2.x))>.06f
                &&Mathf.Max(p0.z,Mathf.Max(p1.z,p2.z))<.04f
                &&Mathf.Max(p0.y,Mathf.Max(p1.y,p2.y))<.092f)region=7;
            var axis=Mathf.Abs(normal.x)>=Mathf.Abs(normal.y)&&Mathf.Abs(normal.x)>=Mathf.Abs(normal.z)?0:Mathf.Abs(normal.y)>=Mathf.Abs(normal.z)?1:2;
            for(int j=0;j<3;j++)
            {
                int index=tri[i+j];int wv=i+j;
                regionByCorner[wv]=region;vert[wv]=v[index];nor[wv]=ns[index];uv[wv]=oldUv[index];
                if(region<0)continue;
                float dominant=axis==0?normal.x:axis==1?normal.y:normal.z;
                var side=dominant>0?0:1;
                var key=region*6+axis*2+side;keyByCorner[wv]=key;atlasChart[key]=Chart(region,axis,side);
                var q=Project(root.InverseTransformPoint(part.TransformPoint(v[index])),normal);
                planar[wv]=q;
                if(!has[key]){has[key]=true;min[key]=max[key]=q;}else{min[key]=Vector2.Min(min[key],q);max[key]=Vector2.Max(max[key],q);}
            }
        }
        for(int i=0;i<uv.Length;i++)if(regionByCorner[i]>=0)
        {
            int key=keyByCorner[i];var size=max[key]-min[key];var q=planar[i]-min[key];
            // One uniform scale keeps proportions and leaves 8 pixels of margin per edge, and the
            // tiny floor avoids dividing by zero-size bounds. For a 1024x512 chart and bounds of
            // 0.5 by 0.2, scale is min(1008/0.5, 496/0.2) = 2016. The bounds are then centred in
            // the rectangle and divided by 2048.
            var rect=AtlasRect(atlasChart[key]);var scale=Mathf.Min((rect.z-16)/Mathf.Max(.00001f,size.x),(rect.w-16)/Mathf.Max(.00001f,size.y));
            uv[i]=new Vector2((rect.x+rect.z*.5f+(q.x-size.x*.5f)*scale)/2048f,(rect.y+rect.w*.5f+(q.y-size.y*.5f)*scale)/2048f);
        }

        var painted=new List<int>();var vanilla=new List<int>();
        for(int i=0;i<tri.Length;i+=3){var target=regionByCorner[i]>=0?painted:vanilla;target.Add(i);target.Add(i+1);target.Add(i+2);}
        // 32-bit indices are used because three vertices per triangle can pass the 16-bit vertex
        // limit.
        var mesh=new Mesh{name="JALTANIX cosmetic UV "+id+" "+part.name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
        mesh.vertices=vert;mesh.normals=nor;mesh.uv=uv;mesh.subMeshCount=2;
        // Submesh 0 holds the painted triangles and submesh 1 the rest, so each can use its own
        // material.
        mesh.SetTriangles(painted,0);mesh.SetTriangles(vanilla,1);mesh.RecalculateBounds();
        if(id==241)JaltanixSkinSurfaceUV.Apply(mesh,part,root);
        else if(id==242)JaltanixSkinSurfaceUV.ApplyKalash(mesh,original,part,root);
        else JaltanixSkinSurfaceUV.ApplyRemaining(mesh,original,part,root,id);
        cache.Add(original,mesh);return mesh;
    }
}
