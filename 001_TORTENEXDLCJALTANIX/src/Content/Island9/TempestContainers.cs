/*
 * Opens a salvage container: it reserves the container's slot in the shared salvage state, grants
 * the item and commits progression. If granting throws, the granted item is consumed, the held
 * item is put back, the reservation is restored and the call returns false. Success sends the
 * dismantle message.
 */
using TORTENEX.DLC.JALTANIX.Content.Island8;
using TORTENEX.DLC.JALTANIX.Progression;
using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island9
{
    static class TempestContainers
    {
        internal static bool Open(Player p,int index)
        {
            var q=TempestState.Get(); long stamp; if(!LuminousSalvageRules.TryReserve(q.SalvageReady,index,out stamp))return false;
            var held=p.Holding.HeldItem;var hadHeld=held && p.Inventory.HasItemInInventory(held);Item granted=null;
            try{
                RustwaterProgression.Commit();
                // Every sixth container (index%6==5) gives a sensor-family item, Sensor plus
                // index/6%3: index 11 gives Sensor+1 and index 23 gives Sensor+0. Other containers
                // use ContainerPrimary.
                granted=TempestPack.Instance.Grant(p,index%6==5?(byte)(TempestDefinitions.Sensor+index/6%3):LuminousSalvageRules.ContainerPrimary(index)); RustwaterProgression.Commit();
            }catch(Exception ex){
                if(granted)TORTENEX.DLC.JALTANIX.Content.Island7.FrostboundRituals.Consume(p,granted);
                if(held && !hadHeld)p.Inventory.RemoveItem(held);p.Holding.SetHeldItem(held);LuminousSalvageRules.Restore(q.SalvageReady,index,stamp);RustwaterProgression.Commit();
                Debug.LogWarning("[JALTANIX Tempest salvage] rollback: "+ex.Message);return false;
            }
            LuminousWorkbench.Send(p,TempestServices.T("Находка получена. Контейнер разобран.","Salvage recovered. Container dismantled."));return true;
        }
    }
}
