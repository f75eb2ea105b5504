/*
 * Replaces an inventory slot's item image with a custom texture and can put the original back. The
 * first Set reads the slot's private image component through reflection and records its texture,
 * material, UV rect, colour and RectTransform layout. A non-null icon then swaps in a centred,
 * fitted image, and a null icon restores the recorded values.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;

public sealed class JaltanixSlotIcon:MonoBehaviour
{
    Component _image;
    PropertyInfo _textureProperty;
    PropertyInfo _materialProperty;
    Texture _originalTexture;
    Material _originalMaterial;
    PropertyInfo _uvProperty;
    PropertyInfo _colorProperty;
    Rect _originalUv;
    Color _originalColor;
    RectTransform _rect;
    Vector2 _anchorMin,_anchorMax,_pivot,_size,_position;
    Quaternion _rotation;
    bool _custom;
    public void Set(InventorySlot slot,Texture2D icon)
    {
        if(_image==null)
        {
            _image=WeaponPack.Read<Component>(slot,"_itemImage");_textureProperty=AccessTools.Property(_image.GetType(),"texture");_materialProperty=AccessTools.Property(_image.GetType(),"material");
            _originalTexture=(Texture)_textureProperty.GetValue(_image);_originalMaterial=(Material)_materialProperty.GetValue(_image);_uvProperty=AccessTools.Property(_image.GetType(),"uvRect");_colorProperty=AccessTools.Property(_image.GetType(),"color");
            _originalUv=(Rect)_uvProperty.GetValue(_image);_originalColor=(Color)_colorProperty.GetValue(_image);_rect=(RectTransform)_image.transform;
            _anchorMin=_rect.anchorMin;_anchorMax=_rect.anchorMax;_pivot=_rect.pivot;_size=_rect.sizeDelta;_position=_rect.anchoredPosition;_rotation=_rect.localRotation;
        }
        // A null icon on a slot that was never customised changes nothing, though the originals
        // above are still captured on that first call.
        if(icon==null&&!_custom)return;_custom=icon!=null;
        _textureProperty.SetValue(_image,icon==null?_originalTexture:icon);_materialProperty.SetValue(_image,icon==null?_originalMaterial:null);
        _uvProperty.SetValue(_image,icon==null?_originalUv:new Rect(0,0,1,1));_colorProperty.SetValue(_image,icon==null?_originalColor:Color.white);
        if(icon==null){_rect.anchorMin=_anchorMin;_rect.anchorMax=_anchorMax;_rect.pivot=_pivot;_rect.sizeDelta=_size;_rect.anchoredPosition=_position;_rect.localRotation=_rotation;return;}
        var available=WeaponPack.Read<RectTransform>(slot,"_slot").rect.size;
        // A contained 90% icon fits the slot.
        var scale=Mathf.Min(available.x/icon.width,available.y/icon.height)*.9f;
        _rect.anchorMin=_rect.anchorMax=_rect.pivot=new Vector2(.5f,.5f);
        _rect.sizeDelta=new Vector2(icon.width,icon.height)*scale;
        _rect.anchoredPosition=Vector2.zero;_rect.localRotation=Quaternion.identity;
        WeaponPack.Read<MeshFilter>(slot,"_filter").sharedMesh=null;
    }
}
