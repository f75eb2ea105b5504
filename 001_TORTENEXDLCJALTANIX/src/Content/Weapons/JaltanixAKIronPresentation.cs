using System;
using System.Collections.Generic;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
// Show the JALTANIX iron sights only while no sight attachment is mounted, so irons
// and an optic are never presented together.
internal sealed class JaltanixAKIronPresentation : MonoBehaviour
{
Weapon weapon;
Renderer[] irons;
internal void Refresh()
{
if(!weapon)weapon=GetComponent<Weapon>();
// Only weapons 240, 241 and 242 have these iron sights.
if(!weapon||(weapon.ID!=242&&weapon.ID!=240&&weapon.ID!=241))return;
if(irons==null)
{
var jaltanix=GetComponent<JaltanixWeapon>();
// The visual may not exist yet; returning before caching lets a later frame try again.
if(!jaltanix||!jaltanix.Visual)return;
var rear=jaltanix.Visual.Find("RearIron");
var front=jaltanix.Visual.Find("FrontIron");
if(!rear||!front)throw new InvalidOperationException("JALTANIX weapon lacks separate iron sights");
var list=new List<Renderer>();
list.AddRange(rear.GetComponentsInChildren<Renderer>(true));
list.AddRange(front.GetComponentsInChildren<Renderer>(true));
irons=list.ToArray();
}
// Sight value 0 means no sight attachment is mounted.
var show=weapon.Attachments.Sight==0;
foreach(var renderer in irons)
if(renderer&&renderer.enabled!=show)renderer.enabled=show;
}
void LateUpdate(){Refresh();}
}
}
