/*
 * Registers each container as it wakes and pulls missing recipe resources from nearby reachable
 * ones into a player's inventory. A Harmony postfix counts changes per inventory, so Snapshot's
 * revision moves only when the reachable sources, their order or their contents change. Prepare
 * plans how much of each source stack fits with CapacityPlan. SafeTransfers then runs those steps
 * in order and puts the finished ones back if one fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using AllaRio.CoreInventory;
namespace AllaRio.CoreStorage {
public interface IStorageRegistryExclusion {}
public sealed class StorageEntry { public Container Container; public Inventory Inventory; public ZNetView View; }
public sealed class ResourceSnapshot { public List<StorageEntry> Sources; public long StorageRevision; }
public sealed class ResourceCost { public string Name; public int Quality; public int Amount; }
public sealed class TransferStep { public Inventory Source, Target; public ItemDrop.ItemData Item; public int Amount; }
[HarmonyPatch]
public static class StorageRegistry {
    static readonly List<StorageEntry> Entries=new();
    /// <summary>
    /// Each read first drops entries whose container was destroyed, then returns the live list
    /// itself rather than a copy.
    /// </summary>
    internal static List<StorageEntry> All { get { Entries.RemoveAll(e=>!e.Container); return Entries; } }
    [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
    private static void Register(Container __instance)
    {
        if (__instance.GetComponent<IStorageRegistryExclusion>() == null) Entries.Add(new StorageEntry { Container = __instance, Inventory = __instance.GetInventory(), View = __instance.GetComponent<ZNetView>() });
    }
    /// <summary>
    /// A source is reachable when it is within range metres, inclusive, and passes the container's
    /// access check for this player's ID.
    /// </summary>
    public static bool Accessible(StorageEntry entry,Player player,Vector3 position,float range)=>entry!=null&&entry.Container&&Vector3.Distance(entry.Container.transform.position,position)<=range&&entry.Container.CheckAccess(player.GetPlayerID());
}
public static class ResourceLedger {
    static readonly Dictionary<Inventory,long> Versions=new(); static List<(Inventory,long)> lastSources=new(); static long revision;
    [HarmonyPatch(typeof(Inventory), "Changed")]
    private static class CountChanges
    {
        [HarmonyPostfix]
        private static void Postfix(Inventory __instance)
        {
            Versions.TryGetValue(__instance, out var version);
            Versions[__instance] = version + 1;
        }
    }
    /// <summary>
    /// Sources are sorted nearest first, and their (inventory, change count) list is compared with
    /// the previous call's. Any added, lost or reordered source, or any change, bumps revision by
    /// one. The counter is shared, so calls with different players or ranges compare against each
    /// other.
    /// </summary>
    public static ResourceSnapshot Snapshot(Player player,float range){ var position=player.transform.position; var sources=StorageRegistry.All.Where(e=>StorageRegistry.Accessible(e,player,position,range)).OrderBy(e=>Vector3.Distance(e.Container.transform.position,position)).ToList(); var state=sources.Select(e=>(e.Inventory,Versions.TryGetValue(e.Inventory,out var v)?v:0)).ToList(); if(!state.SequenceEqual(lastSources)){lastSources=state;revision++;} return new ResourceSnapshot{Sources=sources,StorageRevision=revision}; }
    /// <summary>
    /// Returns false before moving anything when partial is off and some cost cannot be fully
    /// planned. It returns true when nothing was lacking or when every planned step ran.
    /// </summary>
    public static bool Prepare(Player player,List<ResourceCost> costs,float range,bool partial){ var inventory=player.GetInventory(); var snapshot=Snapshot(player,range); var plan=new CapacityPlan(inventory); var steps=new List<TransferStep>(); bool lacking=false;
        foreach(var cost in costs){ int missing=cost.Amount-InventoryAccess.Count(inventory,cost.Name,cost.Quality); if(missing<=0)continue; lacking=true;
            // Matching stacks are taken nearest source first until the shortfall reaches 0, each
            // capped by what still fits.
            foreach(var entry in snapshot.Sources)foreach(var item in entry.Inventory.GetAllItems())if(missing>0&&item.m_shared.m_name==cost.Name&&item.m_quality==cost.Quality)missing-=plan.Allocate(entry.Inventory,inventory,item,missing,steps);
            if(missing>0&&!partial)return false; }
        if(steps.Count==0)return !lacking;
        return SafeTransfers.Execute(steps,()=>snapshot.Sources.All(e=>StorageRegistry.Accessible(e,player,player.transform.position,range))); }
}
public sealed class CapacityPlan {
    readonly Inventory target; readonly Dictionary<string,int> planned=new(), stackSizes=new();
    public CapacityPlan(Inventory target){this.target=target;}
    static string Key(ItemDrop.ItemData item)=>item.m_shared.m_name+"#"+item.m_quality;
    int FreeOnStacks(string key)=>target.GetAllItems().Where(i=>Key(i)==key).Sum(i=>Math.Max(0,i.m_shared.m_maxStackSize-i.m_stack));
    /// <summary>
    /// These are the planned units beyond the room on existing stacks, counted in whole stacks
    /// rounded up: 80 planned with 25 free and stack size 50 gives (55+49)/50 = 2 slots.
    /// </summary>
    int SlotsTaken(string key)=>(Math.Max(0,planned[key]-FreeOnStacks(key))+stackSizes[key]-1)/stackSizes[key];
    public int Allocate(Inventory source,Inventory target,ItemDrop.ItemData item,int want,List<TransferStep> steps){ string key=Key(item); planned.TryGetValue(key,out int already);
        // Free slots are counted in the inventory given to the constructor, minus the slots that
        // other keys' plans will fill. The target argument only goes into the step.
        int emptySlots=this.target.GetWidth()*this.target.GetHeight()-this.target.GetAllItems().Count-planned.Keys.Where(k=>k!=key).Sum(SlotsTaken);
        // The amount is capped by the request, the source stack and the room left. Wanting 6 from
        // a 50 stack, with 25 free on stacks, one empty slot of 50 and nothing planned, gives
        // min(6, 50, 75) = 6.
        int amount=Math.Min(Math.Min(want,item.m_stack),FreeOnStacks(key)+emptySlots*item.m_shared.m_maxStackSize-already); if(amount<=0)return 0;
        planned[key]=already+amount; stackSizes[key]=item.m_shared.m_maxStackSize; steps.Add(new TransferStep{Source=source,Target=target,Item=item,Amount=amount}); return amount; }
}
public static class SafeTransfers {
    public static bool Execute(List<TransferStep> steps,Func<bool> stillValid){ if(stillValid!=null&&!stillValid())return false; var done=new List<TransferStep>();
        // A step fails if its amount now exceeds the item's stack, the item has left the source,
        // or the target refuses the copy. The source loses items only after the target has taken
        // them.
        foreach(var step in steps){ var moved=step.Item.Clone(); moved.m_stack=step.Amount; if(step.Amount>step.Item.m_stack||!step.Source.GetAllItems().Contains(step.Item)||!step.Target.AddItem(moved)){Undo(done);return false;} step.Source.RemoveItem(step.Item,step.Amount); done.Add(step); }
        return true; }
    /// <summary>
    /// Works in reverse order: the amount is taken back out of the target by name and quality, and
    /// a fresh copy goes back to the source.
    /// </summary>
    static void Undo(List<TransferStep> done){ for(int i=done.Count-1;i>=0;i--){ var step=done[i]; step.Target.RemoveItem(step.Item.m_shared.m_name,step.Amount,step.Item.m_quality); var back=step.Item.Clone(); back.m_stack=step.Amount; step.Source.AddItem(back); } }
}
}
