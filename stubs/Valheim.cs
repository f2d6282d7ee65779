// Stand-in for Valheim's game classes (global namespace, as in the game): the game's plain work for the members the mod, ValheimCore and the example call. Parameter names are the game's, since Harmony patches bind them by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public struct Vector2i { public int x,y; public Vector2i(int x,int y){this.x=x;this.y=y;} }
public class Localization {
    static Localization m_instance; public static Localization instance=>m_instance??=new Localization();
    readonly Dictionary<string,string> m_words=new(); string m_language="English";
    public string GetSelectedLanguage()=>m_language; public void SetLanguage(string language)=>m_language=language;
    public void AddWord(string key,string value)=>m_words[key]=value;
    public string Localize(string text)=>Regex.Replace(text??"",@"\$(\w+)",m=>m_words.TryGetValue(m.Groups[1].Value,out var word)?word:m.Value);
}
public class ItemDrop : MonoBehaviour {
    public ItemData m_itemData=new();
    public static ItemDrop DropItem(ItemData item,int amount,Vector3 position){ var go=new GameObject(item.m_shared.m_name); go.transform.position=position; var drop=go.AddComponent<ItemDrop>(); drop.m_itemData=item.Clone(); drop.m_itemData.m_stack=amount; return drop; }
    public class ItemData {
        public enum ItemType{None,Material,Consumable,OneHandedWeapon,Bow,Shield,Helmet,Chest,Ammo,Legs,Trophy,TwoHandedWeapon,Torch,Misc,Shoulder,Utility,Tool}
        public class SharedData { public string m_name=""; public ItemType m_itemType=ItemType.Misc; public int m_maxStackSize=1; public float m_food,m_foodStamina; public PieceTable m_buildPieces; public Sprite[] m_icons=new Sprite[0]; }
        public SharedData m_shared=new(); public int m_stack=1,m_quality=1; public Vector2i m_gridPos; public GameObject m_dropPrefab;
        public ItemData Clone()=>(ItemData)MemberwiseClone(); public Sprite GetIcon()=>m_shared.m_icons.FirstOrDefault();
    }
}
public class Inventory {
    int m_width,m_height; readonly List<ItemDrop.ItemData> m_inventory=new(); public Action m_onChanged;
    /// <summary>
    /// The name and background sprite are ignored in this stub, while the game's Inventory keeps
    /// both.
    /// </summary>
    public Inventory(string name,Sprite bkg,int w,int h){m_width=w;m_height=h;}
    /// <summary>
    /// Both flags are ignored here, so this only raises m_onChanged, whereas the game's Inventory
    /// also recalculates total weight when updateWeight is set.
    /// </summary>
    void Changed(bool updateWeight,bool save)=>m_onChanged?.Invoke();
    public List<ItemDrop.ItemData> GetAllItems()=>m_inventory; public int GetWidth()=>m_width; public int GetHeight()=>m_height;
    static bool Same(ItemDrop.ItemData a,ItemDrop.ItemData b)=>a.m_shared.m_name==b.m_shared.m_name&&a.m_quality==b.m_quality;
    public bool HaveItem(string name,bool matchWorldLevel=true)=>m_inventory.Any(i=>i.m_shared.m_name==name);
    public bool CanAddItem(ItemDrop.ItemData item,int stack)=>m_inventory.Where(i=>Same(i,item)).Sum(i=>Math.Max(0,i.m_shared.m_maxStackSize-i.m_stack))+(m_width*m_height-m_inventory.Count)*item.m_shared.m_maxStackSize>=stack;
    public bool AddItem(ItemDrop.ItemData item){ if(!CanAddItem(item,item.m_stack))return false; int left=item.m_stack;
        foreach(var stack in m_inventory.Where(i=>Same(i,item))){int n=Math.Min(left,stack.m_shared.m_maxStackSize-stack.m_stack);if(n>0){stack.m_stack+=n;left-=n;}}
        while(left>0){var copy=item.Clone();copy.m_stack=Math.Min(left,item.m_shared.m_maxStackSize);copy.m_gridPos=EmptySlot();m_inventory.Add(copy);left-=copy.m_stack;}
        Changed(true,true); return true; }
    Vector2i EmptySlot(){ for(int y=0;y<m_height;y++)for(int x=0;x<m_width;x++)if(!m_inventory.Any(i=>i.m_gridPos.x==x&&i.m_gridPos.y==y))return new Vector2i(x,y); return new Vector2i(-1,-1); }
    public bool RemoveItem(ItemDrop.ItemData item,int amount){ if(!m_inventory.Contains(item))return false; item.m_stack-=amount; if(item.m_stack<=0)m_inventory.Remove(item); Changed(true,true); return true; }
    public void RemoveItem(string name,int amount,int itemQuality=-1){ foreach(var item in m_inventory.Where(i=>i.m_shared.m_name==name&&(itemQuality<0||i.m_quality==itemQuality)).ToList()){int n=Math.Min(amount,item.m_stack);amount-=n;item.m_stack-=n;if(item.m_stack<=0)m_inventory.Remove(item);if(amount<=0)break;} Changed(true,true); }
    public void RemoveAll(){m_inventory.Clear();Changed(true,true);}
    public void MoveItemToThis(Inventory fromInventory,ItemDrop.ItemData item){if(AddItem(item))fromInventory.RemoveItem(item,item.m_stack);}
    public void MoveAll(Inventory fromInventory){foreach(var item in fromInventory.m_inventory.ToList())MoveItemToThis(fromInventory,item);}
    public void StackAll(Inventory fromInventory){foreach(var item in fromInventory.m_inventory.ToList())if(m_inventory.Any(i=>Same(i,item)))MoveItemToThis(fromInventory,item);}
}
public class ZNetView : MonoBehaviour { public List<ItemDrop.ItemData> m_savedItems; public bool IsOwner()=>true; } // one peer owns everything in a single-player world
public class Piece : MonoBehaviour { public string m_name,m_description; public Sprite m_icon; public Requirement[] m_resources=new Requirement[0]; public long m_creator; public class Requirement{public ItemDrop m_resItem;} }
public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces=new(); }
public class CraftingStation : MonoBehaviour { public string m_name; }
public class TeleportWorld : MonoBehaviour {} public class Ship : MonoBehaviour {} public class Vagon : MonoBehaviour {}
public class Recipe : ScriptableObject { public ItemDrop m_item; public CraftingStation m_craftingStation; public Piece.Requirement[] m_resources=new Piece.Requirement[0]; }
public class ObjectDB : MonoBehaviour { public static ObjectDB instance; public List<GameObject> m_items=new(); public List<Recipe> m_recipes=new(); void Awake()=>instance=this; public GameObject GetItemPrefab(string name)=>m_items.FirstOrDefault(i=>i&&i.name==name); }
public class ZNetScene : MonoBehaviour { public static ZNetScene instance; public List<GameObject> m_prefabs=new(); void Awake()=>instance=this; public GameObject GetPrefab(string name)=>m_prefabs.FirstOrDefault(p=>p&&p.name==name); }
public class Container : MonoBehaviour {
    public enum PrivacySetting{Private,Public}
    public string m_name="Container"; public Sprite m_bkg; public int m_width=3,m_height=2; public PrivacySetting m_privacy=PrivacySetting.Public; public bool m_autoDestroyEmpty; public GameObject m_destroyedLootPrefab;
    Inventory m_inventory; ZNetView m_nview;
    void Awake(){ m_nview=GetComponent<ZNetView>(); m_inventory=new Inventory(m_name,m_bkg,m_width,m_height); m_inventory.m_onChanged=Save; Load(); }
    public Inventory GetInventory()=>m_inventory;
    public bool CheckAccess(long playerID)=>m_privacy==PrivacySetting.Public||GetComponent<Piece>().m_creator==playerID;
    /// <summary>
    /// Save copies cloned items into a plain field on ZNetView in this stub, while the game's
    /// Container serializes its inventory into the object's networked data.
    /// </summary>
    public void Save(){ if(m_nview)m_nview.m_savedItems=m_inventory.GetAllItems().Select(i=>i.Clone()).ToList(); }
    public void Load(){ if(!m_nview||m_nview.m_savedItems==null)return; m_inventory.GetAllItems().Clear(); m_inventory.GetAllItems().AddRange(m_nview.m_savedItems.Select(i=>i.Clone())); }
    public void DropAllItems(){ foreach(var item in m_inventory.GetAllItems())ItemDrop.DropItem(item,item.m_stack,transform.position); m_inventory.RemoveAll(); }
    public void OnDestroyed()=>DropAllItems();
    /// <summary>
    /// This stub ignores alt and opens the container at once, without the access and in-use checks
    /// the game makes before showing it.
    /// </summary>
    public bool Interact(Humanoid character,bool hold,bool alt){ if(hold)return false; InventoryGui.instance.Show(this); return true; }
}
public class Humanoid : MonoBehaviour {
    protected Inventory m_inventory=new("Inventory",null,8,4); public Inventory GetInventory()=>m_inventory;
    public bool DropItem(Inventory inventory,ItemDrop.ItemData item,int amount){ if(amount<=0||!inventory.RemoveItem(item,amount))return false; ItemDrop.DropItem(item,amount,transform.position); return true; }
}
/// <summary>
/// Message only writes to the console in this stub and ignores the message type, whereas the game's
/// Player.Message shows the text on screen through MessageHud.
/// </summary>
public class Player : Humanoid { public static Player m_localPlayer; public long m_playerID; public long GetPlayerID()=>m_playerID; public void Message(MessageHud.MessageType type,string msg)=>Console.WriteLine("[Message] "+msg); }
public class MessageHud : MonoBehaviour { public enum MessageType{TopLeft=1,Center=2} }
public class InventoryGrid : MonoBehaviour {
    public enum Modifier{Select,Split,Move,Drop}
    public Scrollbar m_scrollbar; public RectTransform m_gridRoot; public float m_elementSpace=70; Inventory m_inventory;
    public Inventory GetInventory()=>m_inventory; public void UpdateInventory(Inventory inventory)=>m_inventory=inventory;
}
public class InventoryGui : MonoBehaviour {
    public static InventoryGui instance; public RectTransform m_container; public Button m_takeAllButton,m_stackAllButton; public TMP_Text m_containerName; public InventoryGrid m_playerGrid,m_containerGrid; Container m_currentContainer;
    void Awake()=>instance=this;
    public static bool IsVisible()=>instance&&instance.m_currentContainer;
    public void Show(Container container){ m_currentContainer=container; m_container.gameObject.SetActive(true); m_containerName.text=Localization.instance.Localize(container.m_name); m_containerGrid.UpdateInventory(container.GetInventory()); m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory()); }
    public void CloseContainer(){ m_currentContainer=null; m_container.gameObject.SetActive(false); }
    public void OnSelectedItem(InventoryGrid grid,ItemDrop.ItemData item,Vector2i pos,InventoryGrid.Modifier mod){ if(item==null||mod!=InventoryGrid.Modifier.Move||!m_currentContainer)return; var player=Player.m_localPlayer.GetInventory(); var other=grid.GetInventory()==player?m_currentContainer.GetInventory():player; other.MoveItemToThis(grid.GetInventory(),item); }
    public void OnTakeAll(){ if(m_currentContainer)Player.m_localPlayer.GetInventory().MoveAll(m_currentContainer.GetInventory()); }
}
