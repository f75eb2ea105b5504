/*
 * Switches a weapon visual's authored meshes between their originals and UV-adapted copies with a
 * skin material, according to the item's current skin. Initialize collects the parts once, and
 * Apply looks up the catalog entry for the preview or current skin, then acquires the new material
 * and releases the previous one. LateUpdate polls CurSkin so that changes are applied.
 */
using System;
using System.Collections.Generic;
using FishNet.Object;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    /// <summary>
    /// Filled from the catalog JSON. Target is a weapon ID or 255 for the boat, and Index is the
    /// skin's slot in its preset.
    /// </summary>
    internal sealed class JaltanixSkinDefinition
    {
        public string Id{get;set;} public string English{get;set;} public string Russian{get;set;} public string Asset{get;set;}
        public string Concept{get;set;} public byte Target{get;set;} public byte Index{get;set;} public byte Island{get;set;}
        public Rarity Rarity{get;set;}
    }

    public sealed class JaltanixSkinAdapter:MonoBehaviour
    {
        readonly List<Part> parts=new List<Part>();
        /// <summary>
        /// Keeping the original mesh and the authored materials lets Apply go back to the factory
        /// look.
        /// </summary>
        sealed class Part{public MeshFilter Filter;public Renderer Renderer;public Mesh Original,Adapted;public Material[] Authored;}
        /// <summary>
        /// last starts at -1 so the first check always applies; preview at -1 means the item's own
        /// skin is used.
        /// </summary>
        Item item;bool initialized;string active;int last=-1,preview=-1;
        internal void Bind(Item source){item=source;Initialize();}
        void Start(){EnsureCurrent();}
        void LateUpdate(){if(item&&last!=item.CurSkin)EnsureCurrent();}
        internal void EnsureCurrent(){if(!initialized)Initialize();if(item&&last!=item.CurSkin)Apply();}
        /// <summary>
        /// Resets this copy's matching parts to the source's original meshes and materials, matched
        /// by path relative to the source visual; it then initializes from those originals and
        /// applies the preview skin.
        /// </summary>
        internal void Preview(Item source,int skin)
        {
            item=source;preview=skin;var sourceAdapter=source.GetComponent<JaltanixSkinAdapter>();var marker=GetComponent<JaltanixWeapon>();sourceAdapter.EnsureCurrent();
            var original=source.GetComponent<JaltanixWeapon>().Visual;
            foreach(var part in sourceAdapter.parts)
            {
                var path=part.Filter.name;for(var p=part.Filter.transform.parent;p&&p!=original;p=p.parent)path=p.name+"/"+path;
                var target=marker.Visual.Find(path);if(!target)continue;
                target.GetComponent<MeshFilter>().sharedMesh=part.Original;target.GetComponent<Renderer>().sharedMaterials=part.Authored;
            }
            Initialize();Apply();
        }
        void Initialize()
        {
            if(initialized)return;
            if(!item)item=GetComponent<Item>();
            var marker=GetComponent<JaltanixWeapon>();
            if(!item||!marker||!marker.Visual)return;
            foreach(var filter in marker.Visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if(filter.GetComponentInParent<JaltanixAttachmentPresentationMarker>(true))continue;
                var render=filter.GetComponent<MeshRenderer>();var mesh=filter.sharedMesh;
                // Takes only readable meshes with the authored name prefix, and skips anything
                // under an attachment presentation marker.
                if(!render||!mesh||!mesh.isReadable||!mesh.name.StartsWith("JALTANIX 20261006 authored "))continue;
                var part=new Part{Filter=filter,Renderer=render,Original=mesh,Authored=render.sharedMaterials};
                part.Adapted=JaltanixSkinUV.Weapon(mesh,filter.transform,marker.Visual,item.ID);
                parts.Add(part);
            }
            if(parts.Count==0)throw new InvalidOperationException("No authored JALTANIX skin surfaces for "+item.ID);
            initialized=true;
        }
        void Apply()
        {
            if(!initialized)return;
            int skin=preview>=0?preview:item.CurSkin;
            var definition=JaltanixSkinCatalog.Find(item.ID,skin);var material=definition==null?null:JaltanixSkinMaterials.Acquire(definition);
            foreach(var part in parts)
            {
                part.Filter.sharedMesh=material?part.Adapted:part.Original;
                // The skin material goes in the first slot and the first authored material in the
                // second.
                part.Renderer.sharedMaterials=material?new[]{material,part.Authored[0]}:part.Authored;
            }
            // last records CurSkin even while previewing, so polling does not re-apply until the
            // real skin changes.
            JaltanixSkinMaterials.Release(active);active=definition==null?null:definition.Id;last=item.CurSkin;
            FixAkMagazineOpaque();
        }
        internal void FixAkMagazineOpaque()
        {
            if(!item||item.ID!=JaltanixAKShop.ItemId)return;
            // For the AK item, clears property blocks on MagazineVisual, both the whole-renderer
            // block and the block for each material index.
            foreach(var part in parts)if(part.Filter.name=="MagazineVisual")
            {
                part.Renderer.SetPropertyBlock(null);
                for(int i=0;i<part.Renderer.sharedMaterials.Length;i++)part.Renderer.SetPropertyBlock(null,i);
            }
        }
        void OnDestroy(){JaltanixSkinMaterials.Release(active);}
    }
}
