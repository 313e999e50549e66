// Stand-in for the game: only what the plugin and the host call, doing plainly what the
// plugin says the game does. The crafting window reads and consumes the local player's inventory alone.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack;
        public int m_quality = 1;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = [];

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(string name, int stack) =>
        m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_name = name }, m_stack = stack });

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(it => Matches(it, name, quality)).Sum(it => it.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // amount itself stays as given: the plugin's postfix reads it.
        int left = amount;
        foreach (ItemDrop.ItemData it in m_inventory.Where(it => Matches(it, name, itemQuality)).ToList())
        {
            int take = Math.Min(it.m_stack, left);
            it.m_stack -= take;
            left -= take;
            if (it.m_stack == 0)
                m_inventory.Remove(it);
        }
    }

    private static bool Matches(ItemDrop.ItemData it, string name, int quality) =>
        it.m_shared.m_name == name && (quality <= 0 || it.m_quality == quality);
}

/// <summary>The stand-in's own recipe: a product and the items it takes.</summary>
public class Recipe(string name, Dictionary<string, int> resources)
{
    public string m_name = name;
    public Dictionary<string, int> m_resources = resources;
}

/// <summary>The crafting window.</summary>
public class InventoryGui
{
    public readonly List<Recipe> m_availableRecipes = [];
    public Recipe m_selectedRecipe;
    public bool m_canCraft;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        m_availableRecipes.AddRange(recipes.Where(HaveRequirements));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe() => m_canCraft = m_selectedRecipe != null && HaveRequirements(m_selectedRecipe);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting()
    {
        if (m_selectedRecipe == null || !HaveRequirements(m_selectedRecipe))
            return;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        foreach ((string name, int amount) in m_selectedRecipe.m_resources)
            inventory.RemoveItem(name, amount, -1, true);
        inventory.AddItem(m_selectedRecipe.m_name, 1);
    }

    private static bool HaveRequirements(Recipe recipe) =>
        recipe.m_resources.All(r => Player.m_localPlayer.GetInventory().CountItems(r.Key) >= r.Value);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new();

    public static bool m_localPlayerExists => m_localPlayer != null;

    public Inventory GetInventory() => m_inventory;
}

public class PlayerProfile
{
    public long m_playerID = Random.Shared.NextInt64(1, long.MaxValue);

    public long GetPlayerID() => m_playerID;
}

public class Game
{
    private readonly PlayerProfile m_playerProfile = new();

    public static Game instance { get; } = new();

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() => m_creator;
}

/// <summary>A ward: inside its radius, only players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = [];
    public float m_radius = 32f;
    public bool m_playerPermitted;

    private void Awake() => m_allAreas.Add(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !m_allAreas.Any(a => !a.m_playerPermitted
            && (a.transform.position - point).sqrMagnitude <= (a.m_radius + radius) * (a.m_radius + radius));
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = [];
    public long m_uid;
    public long m_owner;
    public uint DataRevision;

    public int GetInt(int hash, int defaultValue = 0) => m_ints.GetValueOrDefault(hash, defaultValue);

    public void Set(int hash, int value) => m_ints[hash] = value;
}

public static class ZDOVars
{
    public static readonly int s_inUse = "inUse".GetHashCode();
}

public class ZDOMan
{
    private readonly Dictionary<long, ZDO> m_objects = [];

    public static ZDOMan instance { get; } = new();

    /// <summary>
    /// Always 1 here, whereas the game's session ID differs between sessions. Every object that
    /// CreateNewZDO makes therefore starts out owned by this client.
    /// </summary>
    public static long GetSessionID() => 1;

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new() { m_uid = m_objects.Count + 1, m_owner = GetSessionID() };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Sends the object's data to the peer anew, so its revision moves on.</summary>
    public void ForceSendZDO(long peerID, long id) => m_objects[id].DataRevision++;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO();

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo.m_owner == ZDOMan.GetSessionID();

    public void ClaimOwnership() => m_zdo.m_owner = ZDOMan.GetSessionID();
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    private readonly Inventory m_inventory = new();
    private ZNetView m_nview;
    private Piece m_piece;
    private uint m_lastRevision;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    /// <summary>The game's part of building a chest.</summary>
    public static Container Place(Vector3 position, string item, int stack, long creator = 0)
    {
        GameObject chest = new() { layer = LayerMask.NameToLayer("piece") };
        chest.transform.position = position;
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Piece>().m_creator = creator;
        chest.AddComponent<Collider>();
        Container container = chest.AddComponent<Container>();
        container.m_inventory.AddItem(item, stack);
        return container;
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    /// <summary>Loads the object's data and records its revision. The inventory lives on the container here, so
    /// there is nothing else to read back.</summary>
    private void Load() => m_lastRevision = m_nview.GetZDO().DataRevision;
}
