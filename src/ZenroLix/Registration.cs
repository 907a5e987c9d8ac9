/*
 * Adds the catalog's furniture to the game once its registry is ready, then lists it in shops and
 * renders its icons. TryRegister, throttled to one try a second, builds one equippable and one
 * item definition per catalog spec, keeps the definitions by id, and then FixShopSettings edits
 * the game's registered copies. TryAddToShops only runs after registration and retries every two
 * seconds until its shops are found or attempts run out; ResetForNewScene arms it again.
 * RenderIcons is a coroutine that swaps the fallback icons for rendered sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using S1API.Items;
using S1API.Items.Storable;
using S1API.Rendering;
using S1API.Shops;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Adds furniture to the game through s1api: item definitions with an
/// equippable, shop settings taken from the game's own storage rack, shop
/// listings, and rendered shop icons.
/// </summary>
internal static class Registration
{
    /// <summary>
    /// _registered is set after one full pass even if some items failed, and _shopsDone stops shop
    /// retries until ResetForNewScene clears it.
    /// </summary>
    private static bool _registered, _shopsDone, _iconsRendered;
    private static int _shopAttempts;
    private static float _nextAttempt, _nextShopAttempt;
    /// <summary>
    /// Keyed by spec id without regard to case; TryAddToShops looks definitions up here by the same
    /// ids.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> Definitions = new(StringComparer.OrdinalIgnoreCase);

    public static bool Registered => _registered;

    public static bool TryRegister()
    {
        if (_registered) return true;
        // Runs at most once per unscaled second, so calling it every frame is cheap.
        if (Time.unscaledTime < _nextAttempt) return false;
        _nextAttempt = Time.unscaledTime + 1f;
        // Not ready until the registry singleton exists and holds "grandfatherclock"; any
        // exception also counts as not ready, and a later call retries.
        try { if (!Il2CppScheduleOne.DevUtilities.Singleton<Registry>.InstanceExists || !Registry.ItemExists("grandfatherclock")) return false; }
        catch { return false; }

        Catalog.BuildTemplates();
        int done = 0;
        foreach (ItemSpec spec in Catalog.Items)
        {
            try
            {
                S1API.Items.Equippable? eq = ItemCreator.CreateEquippableBuilder()
                    .CreateBasicEquippable(Kit.Prefix + "Equippable_" + spec.Id)
                    .WithInteraction(leftClick: true, rightClick: true).Build();

                // The price is scaled by the multiplier clamped at zero: a price of 200 with a
                // multiplier of 1.5 gives 300, and a negative multiplier gives 0.
                StorableItemDefinition? def = ItemCreator.CreateBuilder()
                    .WithBasicInfo(spec.Id, spec.Name, spec.Description, ItemCategory.Furniture)
                    .WithPricing(spec.Price * Mathf.Max(0f, Kit.PriceMultiplier()), 0.5f)
                    .WithStackLimit(spec.StackLimit)
                    .WithIcon(Models.FallbackIcon(spec.IconColor))
                    .WithEquippable(eq!)
                    .Build();
                // Only built definitions are counted and stored; a failing spec is logged and
                // skipped, so done can be lower than the catalog count.
                if (def != null) { Definitions[spec.Id] = def; done++; }
            }
            catch (Exception ex) { Kit.Log?.Error("Couldn't create '" + spec.Name + "': " + ex.Message); }
        }
        FixShopSettings();
        // Set even when no item was built, so registration is never attempted again.
        _registered = true;
        Kit.Log?.Msg($"Registered {done} item(s).");
        return true;
    }

    /// <summary>
    /// Our items need no level to buy, get the large storage rack's shop
    /// categories, and get a stored model from a plain vanilla item when
    /// their own has no footprint.
    /// </summary>
    static void FixShopSettings()
    {
        // The large storage rack's shop categories, shared with our items.
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.UI.Shop.ShopListing.CategoryInstance>? rackTabs = null;
        try
        {
            var rack = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>("largestoragerack");
            // The rack's tabs are used only when it has at least one; otherwise our items keep
            // their own categories.
            if (rack != null && rack.ShopCategories != null && rack.ShopCategories.Count > 0)
                rackTabs = rack.ShopCategories;
        }
        catch { }
        foreach (var id in Definitions.Keys)
        {
            try
            {
                // Edits the definition the registry hands back for each id we built; ids it
                // doesn't return are skipped.
                var item = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(id);
                if (item == null) continue;
                item.RequiresLevelToPurchase = false;
                if (rackTabs != null) item.ShopCategories = rackTabs;
                // A stored model with no footprint tiles is replaced by a donor's, when one is
                // found.
                if (BadStored(item.StoredItem))
                {
                    var fixedStored = StoredFallback();
                    if (fixedStored != null) item.StoredItem = fixedStored;
                }
            }
            catch { }
        }
    }

    // A stored item is unusable when it is missing or has no footprint tiles.
    private static bool BadStored(StoredItem? s)
    {
        if (s == null) return true;
        try
        {
            var tiles = s._coordinateFootprintTilePairs;
            return tiles == null || tiles.Count == 0;
        }
        catch { return true; }
    }

    private static StoredItem? _storedFallback;
    internal static StoredItem? StoredFallback()
    {
        // Only a successful search is cached; when every donor fails, each later call searches
        // again and logs the warning again.
        if (_storedFallback != null) return _storedFallback;
        // Small plain items whose stored model is known to be complete.
        foreach (string donor in new[] { "paracetamol", "flumedicine", "cuke", "energydrink", "baggie" })
        {
            try
            {
                var d = Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(donor);
                if (d != null && !BadStored(d.StoredItem)) { _storedFallback = d.StoredItem; break; }
            }
            catch { }
        }
        if (_storedFallback == null) Kit.Log?.Warning("No stored model found for storage racks; our items may not show on racks.");
        return _storedFallback;
    }

    /// <summary>
    /// Lets the next scene list the items in its shops again, with a fresh attempt count.
    /// </summary>
    public static void ResetForNewScene() { _shopsDone = false; _shopAttempts = 0; }

    public static void TryAddToShops(bool onlyWithFyb = false)
    {
        if (_shopsDone || !_registered || Definitions.Count == 0) return;
        if (Time.unscaledTime < _nextShopAttempt) return;
        _nextShopAttempt = Time.unscaledTime + 2f;
        _shopAttempts++;

        var shops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ItemSpec spec in Catalog.Items)
        {
            // Items that are never sold, or only sold with Fortify Build when
            // that is asked for, are left out.
            if (spec.NotSold) continue;
            if (onlyWithFyb && !spec.SoldWithFyb) continue;
            // A spec with no Stores of its own is sold at Kit.Stores.
            foreach (string s in spec.Stores ?? Kit.Stores) shops.Add(s);
        }
        // Nothing to sell under these filters, so no retries are needed.
        if (shops.Count == 0) { _shopsDone = true; return; }

        int found = 0;
        foreach (string shopName in shops)
        {
            Shop? shop = null;
            try { shop = ShopManager.GetShopByName(shopName); } catch { }
            if (shop == null) continue;
            found++;
            foreach (ItemSpec spec in Catalog.Items)
            {
                if (spec.NotSold) continue;
                if (onlyWithFyb && !spec.SoldWithFyb) continue;
                // An item goes only to shops on its own list, and HasItem keeps a repeated attempt
                // from adding it twice.
                if (Array.IndexOf(spec.Stores ?? Kit.Stores, shopName) < 0) continue;
                if (!Definitions.TryGetValue(spec.Id, out ItemDefinition? def)) continue;
                try { if (!shop.HasItem(spec.Id)) shop.AddItem(def!); }
                catch (Exception ex) { Kit.Log?.Warning($"Couldn't add {spec.Name} to {shopName}: {ex.Message}"); }
            }
        }
        // Done once every shop is found, or after more than 10 attempts if at least one was; past
        // 30 attempts, about a minute at two seconds apart, it gives up.
        if (found == shops.Count || (found > 0 && _shopAttempts > 10))
        {
            _shopsDone = true;
            Kit.Log?.Msg("For sale at " + string.Join(" and ", shops) + ".");
        }
        else if (_shopAttempts > 30)
        {
            _shopsDone = true;
            Kit.Log?.Warning("Couldn't find the shops, so nothing is for sale this session.");
        }
    }

    /// <summary>
    /// Renders the shop icons once the scene has settled, retrying the ones
    /// that failed twice more.
    /// </summary>
    public static IEnumerator RenderIcons()
    {
        if (_iconsRendered) yield break;
        // Waits six unscaled seconds before rendering anything.
        float wait = Time.unscaledTime + 6f;
        while (Time.unscaledTime < wait) yield return null;

        int done = 0;
        var failed = new List<ItemSpec>();
        foreach (ItemSpec spec in Catalog.Items)
        {
            if (RenderIcon(spec)) done++;
            else failed.Add(spec);
            // One render per frame spreads the work out.
            yield return null;
        }
        for (int attempt = 0; attempt < 2 && failed.Count > 0; attempt++)
        {
            wait = Time.unscaledTime + 4f;
            while (Time.unscaledTime < wait) yield return null;
            // Walking backwards lets RemoveAt drop a success without skipping the next entry.
            for (int i = failed.Count - 1; i >= 0; i--)
            {
                if (RenderIcon(failed[i])) { done++; failed.RemoveAt(i); }
                yield return null;
            }
        }
        // Marked done only if at least one icon rendered; otherwise a later run tries every item
        // again.
        _iconsRendered = done > 0;
    }

    private static bool RenderIcon(ItemSpec spec)
    {
        GameObject? temp = null;
        try
        {
            temp = spec.IconModel != null ? spec.IconModel()
                : spec.Template != null ? UnityEngine.Object.Instantiate(spec.Template) : null;
            // A spec with no model counts as handled, so it is never retried.
            if (temp == null) return true;
            temp.transform.SetParent(null, false);
            // Placed far below the scene while the icon is taken.
            temp.transform.position = new Vector3(0f, -500f, 0f);
            temp.SetActive(true);

            Sprite? sprite = IconFactory.GenerateIconSprite(temp.transform, 256, false, true, 0.8f);
            if (sprite == null) return false;
            // Keeps Unity from unloading the sprite and its texture as unused assets.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (sprite.texture != null) sprite.texture.hideFlags = HideFlags.DontUnloadUnusedAsset;

            Il2CppScheduleOne.ItemFramework.ItemDefinition? loader = Registry.GetItem<Il2CppScheduleOne.ItemFramework.ItemDefinition>(spec.Id);
            if (loader != null) loader.Icon = sprite;
            try { ShopManager.RefreshItemIcon(spec.Id); } catch { }
            return true;
        }
        catch (Exception ex)
        {
            Kit.Log?.Warning("Icon for " + spec.Name + " couldn't be rendered: " + ex.Message);
            // An exception also counts as handled; only a null sprite gets the two retries.
            return true;
        }
        finally
        {
            // The temporary model is destroyed on every path, including early returns.
            if (temp != null) UnityEngine.Object.Destroy(temp);
        }
    }
}
