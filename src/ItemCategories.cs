/*
 * Sorts inventory items into withdrawal categories, filters them by category and folded search
 * text, ranks them by material tier, and picks an icon for each category. Classification checks
 * the item type first, then substrings of the prefab name, then ingredient sets built from
 * ObjectDB recipes and build pieces. Results are cached per prefab name and type. The ingredient
 * sets and that cache are both rebuilt whenever ObjectDB.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
namespace AllaRio.CopperGolem {
internal static class ItemCategories {
    static ObjectDB ingredientDb;
    /// <summary>
    /// The entry at index i is the preferred icon source for the category whose integer value is i;
    /// a category past the end of the array gets no preferred prefab.
    /// </summary>
    static readonly string[] IconPrefabs={"piece_chest_wood","ArrowFire","MaceSilver","Bow","ShieldWood","HelmetIron","Cultivator","CookedMeat","Bronze","CapeLox","Wishbone","Demister","Wood","Stone","Iron","DeerHide","GreydwarfEye","SurtlingCore","GemstoneRed","Carrot","Honey","TrophyDeer","Coins"};
    /// <summary>
    /// Keys are the prefab name, or the shared name if there is no drop prefab, plus "#" and the
    /// numeric item type; prefab Wood with type value 1 gives "Wood#1".
    /// </summary>
    static readonly Dictionary<string,WithdrawCategory> CategoryCache=new Dictionary<string,WithdrawCategory>();
    /// <summary>
    /// These sets hold shared name tokens taken from recipe and piece resources, not prefab names,
    /// and Classify matches them against m_shared.m_name.
    /// </summary>
    static readonly HashSet<string> Cooking=new HashSet<string>(), Mead=new HashSet<string>(), Engineering=new HashSet<string>();
    /// <summary>
    /// Tries the preferred prefab's item icon first, then its Piece icon, since entries such as the
    /// chest are build pieces. Failing both, it uses the icon of the first ObjectDB item classified
    /// into the category, and returns null when nothing matches or ObjectDB is not loaded.
    /// </summary>
    internal static Sprite Icon(WithdrawCategory category){
        if(!ObjectDB.instance) return null;
        int index=(int)category; string prefab=index>=0&&index<IconPrefabs.Length?IconPrefabs[index]:"";
        if(!string.IsNullOrEmpty(prefab)){
            var gameObject=ObjectDB.instance.GetItemPrefab(prefab)??(ZNetScene.instance?ZNetScene.instance.GetPrefab(prefab):null);
            var item=gameObject?gameObject.GetComponent<ItemDrop>():null;
            if(item&&item.m_itemData.GetIcon()) return item.m_itemData.GetIcon();
            var piece=gameObject?gameObject.GetComponent<Piece>():null;
            if(piece&&piece.m_icon) return piece.m_icon;
        }
        foreach(var candidate in ObjectDB.instance.m_items){ var item=candidate?candidate.GetComponent<ItemDrop>():null; if(item&&Classify(item.m_itemData)==category&&item.m_itemData.GetIcon())return item.m_itemData.GetIcon();}
        return null;
    }
    /// <summary>
    /// Visible accepts any category for All and any item for a blank filter; otherwise the folded
    /// query must appear in the localized name, the raw name token or the prefab name. Order
    /// returns the index of the first listed token found in the name, so YggdrasilWood gets 0 from
    /// "wood" rather than 11, and names with no token get 100 and sort last.
    /// </summary>
    internal static string LocalName(ItemDrop.ItemData item){return Localization.instance==null?item.m_shared.m_name:Localization.instance.Localize(item.m_shared.m_name);}    internal static bool Visible(ItemDrop.ItemData item,WithdrawCategory category,string filter){if(category!=WithdrawCategory.All && Classify(item)!=category)return false;if(string.IsNullOrWhiteSpace(filter))return true;string query=Fold(filter);return Fold(LocalName(item)).Contains(query)||Fold(English(item.m_shared.m_name)).Contains(query)||Fold(item.m_dropPrefab?item.m_dropPrefab.name:"").Contains(query);}    internal static int Order(ItemDrop.ItemData item){ string name=(item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name).ToLowerInvariant(); string[] order={"wood","stone","flint","deer","troll","bronze","copper","tin","iron","silver","blackmetal","yggdrasil","carapace","flametal","ashwood","grausten","northpine"}; for(int i=0;i<order.Length;i++)if(name.Contains(order[i]))return i;return 100;}
    /// <summary>
    /// The cached result depends only on the key, so items sharing a prefab name and type get the
    /// same category regardless of their other fields.
    /// </summary>
    internal static WithdrawCategory Classify(ItemDrop.ItemData item){
        var type=item.m_shared.m_itemType;
        string key=(item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name)+"#"+((int)type).ToString();
        WithdrawCategory cached;
        if(CategoryCache.TryGetValue(key,out cached))return cached;
        var result=ClassifyUncached(item,type);
        CategoryCache[key]=result;
        return result;
    }
    static WithdrawCategory ClassifyUncached(ItemDrop.ItemData item,ItemDrop.ItemData.ItemType type){
        // Item type is checked first, so ammo, gear, tools and weapons never reach the name rules
        // below.
        if(type==ItemDrop.ItemData.ItemType.Ammo)return WithdrawCategory.Arrows;if(type==ItemDrop.ItemData.ItemType.Bow)return WithdrawCategory.Bows;if(type==ItemDrop.ItemData.ItemType.Shield)return WithdrawCategory.Shields;if(type==ItemDrop.ItemData.ItemType.Helmet||type==ItemDrop.ItemData.ItemType.Chest||type==ItemDrop.ItemData.ItemType.Legs)return WithdrawCategory.Armor;if(type==ItemDrop.ItemData.ItemType.Shoulder)return WithdrawCategory.Capes;if(type==ItemDrop.ItemData.ItemType.Tool)return WithdrawCategory.Tools;if(type==ItemDrop.ItemData.ItemType.Utility)return WithdrawCategory.Utility;if(type==ItemDrop.ItemData.ItemType.OneHandedWeapon||type==ItemDrop.ItemData.ItemType.TwoHandedWeapon||type==ItemDrop.ItemData.ItemType.Torch)return WithdrawCategory.Weapons;
        // The rule order decides overlaps: Bloodstone hits the gem tokens before "stone";
        // SurtlingCore contains "ore" but is kept out of Metals by the "core" exclusion. Wood is
        // tested before Metals, so any name containing "wood" is Wood. Anything left over is Food
        // if it has food values, Monster if it is a material, otherwise Misc.
        string name=(item.m_dropPrefab?item.m_dropPrefab.name:item.m_shared.m_name).ToLowerInvariant(); if(name.Contains("trophy"))return WithdrawCategory.Trophies; if(Any(name,"wood","bark","roundlog","elderbark","yggdrasil","ashwood","northpine"))return WithdrawCategory.Wood; if(!Any(name,"core","chitin")&&Any(name,"ore","scrapiron","metal","bronze","copper","tin","iron","silver","flametal"))return WithdrawCategory.Metals; if(Any(name,"gem","jade","bloodstone","sulfurstone","iolite"))return WithdrawCategory.Gems; if(Any(name,"stone","flint","obsidian","marble","grausten"))return WithdrawCategory.Minerals; if(Any(name,"hide","leather","pelt","scalehide"))return WithdrawCategory.Hides; if(EngineeringIngredient(item))return WithdrawCategory.Engineering; if(MeadIngredient(item))return WithdrawCategory.MeadIngredients; if(CookingIngredient(item))return WithdrawCategory.FoodIngredients; if(item.m_shared.m_food>0f||item.m_shared.m_foodStamina>0f)return WithdrawCategory.Food; if(type==ItemDrop.ItemData.ItemType.Material)return WithdrawCategory.Monster;return WithdrawCategory.Misc;
    }
    static bool CookingIngredient(ItemDrop.ItemData item){EnsureIngredientSets();return Cooking.Contains(item.m_shared.m_name);}
    static bool MeadIngredient(ItemDrop.ItemData item){EnsureIngredientSets();return Mead.Contains(item.m_shared.m_name);}
    static bool EngineeringIngredient(ItemDrop.ItemData item){EnsureIngredientSets();return Engineering.Contains(item.m_shared.m_name);}
    /// <summary>
    /// It rebuilds only when ObjectDB.instance differs from the one last used, and it clears
    /// CategoryCache because cached results depend on these sets. Recipes count as cooking when the
    /// station name contains cook, food, prep or cauldron, and as mead when the output or recipe
    /// name contains "mead". Engineering takes the resources of build pieces that carry a
    /// CraftingStation, TeleportWorld, Ship or Vagon component.
    /// </summary>
    static void EnsureIngredientSets(){ if(!ObjectDB.instance||ingredientDb==ObjectDB.instance)return; ingredientDb=ObjectDB.instance; Cooking.Clear();Mead.Clear();Engineering.Clear();CategoryCache.Clear(); foreach(var recipe in ObjectDB.instance.m_recipes){ if(!recipe)continue; bool cook=recipe.m_craftingStation&&Any(recipe.m_craftingStation.m_name.ToLowerInvariant(),"cook","food","prep","cauldron"); bool mead=(recipe.m_item&&recipe.m_item.m_itemData.m_shared.m_name.ToLowerInvariant().Contains("mead"))||(recipe.name??"").ToLowerInvariant().Contains("mead"); if(!cook&&!mead)continue; foreach(var cost in recipe.m_resources)if(cost.m_resItem){string name=cost.m_resItem.m_itemData.m_shared.m_name;if(cook)Cooking.Add(name);if(mead)Mead.Add(name);} } foreach(var prefab in ObjectDB.instance.m_items){var item=prefab?prefab.GetComponent<ItemDrop>():null;PieceTable pieces=item?item.m_itemData.m_shared.m_buildPieces:null;if(!pieces)continue;foreach(var p in pieces.m_pieces){var piece=p?p.GetComponent<Piece>():null;if(!piece||!(p.GetComponent<CraftingStation>()||p.GetComponent<TeleportWorld>()||p.GetComponent<Ship>()||p.GetComponent<Vagon>()))continue;foreach(var cost in piece.m_resources)if(cost.m_resItem)Engineering.Add(cost.m_resItem.m_itemData.m_shared.m_name);}}}
    /// <summary>
    /// Fold decomposes text to FormD, drops the combining accent marks and lowercases it, so "Épée"
    /// and "epee" compare equal; empty or null text becomes "".
    /// </summary>
    static string English(string key){return key;} static string Fold(string text){if(string.IsNullOrEmpty(text))return ""; var builder=new StringBuilder(); string form=text.Normalize(NormalizationForm.FormD); for(int i=0;i<form.Length;i++){char c=form[i]; if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark)builder.Append(char.ToLowerInvariant(c));} return builder.ToString();}
    /// <summary>
    /// The substring test is case-sensitive, so callers lowercase the value before passing it in.
    /// </summary>
    static bool Any(string value,params string[] tokens){foreach(var token in tokens)if(value.Contains(token))return true;return false;}
}
}
