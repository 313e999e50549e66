using HarmonyLib;
using McCraftReach;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// One class, so that the tests run one at a time over the one loaded plugin (patching twice doubles every patch)
/// and the game's static state. Each test builds its scene 1000 m from the last, with the frame clock moved on.
/// </summary>
public class ReachTests
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", McCraftReachPlugin.Guid + ".cfg");
    private static readonly Recipe Workbench = new("Workbench", new() { ["Wood"] = 10 });
    private static float _x;

    static ReachTests()
    {
        if (File.Exists(ConfigPath))
            File.Delete(ConfigPath);
        new GameObject().AddComponent<McCraftReachPlugin>();
    }

    private static Inventory Scene(int wood)
    {
        _x += 1000;
        Time.time += 1;
        Player.m_localPlayer = new GameObject().AddComponent<Player>();
        Player.m_localPlayer.transform.position = new(_x, 0, 0);
        Player.m_localPlayer.GetInventory().AddItem("Wood", wood);
        return Player.m_localPlayer.GetInventory();
    }

    private static Container Chest(float distance, int wood, long creator = 0) =>
        Container.Place(new(_x + distance, 0, 0), "Wood", wood, creator);

    private static int Wood(Container chest) => chest.GetInventory().CountItems("Wood");

    private static int InBracket(Func<int> count)
    {
        Reach.CraftingDepth++;
        try { return count(); }
        finally { Reach.CraftingDepth--; }
    }

    [Fact]
    public void LoadingWritesTheSettingsAndPatchesUnderTheGuid()
    {
        string config = File.ReadAllText(ConfigPath);
        foreach (string line in new[] { "[1 - General]", "Enabled = True", "Range = 50", "RespectPrivacy = True" })
            Assert.Contains(line, config);
        Assert.Contains(McCraftReachPlugin.Guid,
            Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))).Owners);
    }

    [Fact]
    public void TheCraftingWindowCountsNearbyStock()
    {
        Inventory player = Scene(3);
        Container chest = Chest(5, 4);
        Chest(20, 6);
        InventoryGui gui = new() { m_selectedRecipe = Workbench };
        gui.UpdateRecipeList([Workbench]);
        gui.UpdateRecipe();
        Assert.Contains(Workbench, gui.m_availableRecipes);
        Assert.True(gui.m_canCraft);

        // Outside the bracket, for a quality-2 count and for another inventory, counts are the real ones.
        Assert.Equal((3, 0, 4),
            (player.CountItems("Wood"), InBracket(() => player.CountItems("Wood", 2)), InBracket(() => Wood(chest))));
    }

    [Fact]
    public void CraftingTakesOwnStockThenTheNearestChests()
    {
        Inventory player = Scene(3);
        Container far = Chest(20, 6), near = Chest(5, 4);
        TextWriter console = Console.Out;
        StringWriter log = new();
        Console.SetOut(log);
        new InventoryGui { m_selectedRecipe = Workbench }.DoCrafting();
        Console.SetOut(console);

        Assert.Equal((0, 1), (player.CountItems("Wood"), player.CountItems("Workbench")));
        Assert.Equal((0, 3), (Wood(near), Wood(far)));
        Assert.Contains("CraftReach: pulled 7 Wood from containers.", log.ToString());
    }

    [Fact]
    public void ChestsInUseAreSkippedAndAnotherClientsChestIsClaimed()
    {
        Inventory player = Scene(3);
        Container ownInUse = Chest(2, 10), flagged = Chest(3, 10), others = Chest(4, 10);
        ownInUse.m_inUse = true;
        ZDO flaggedData = flagged.GetComponent<ZNetView>().GetZDO(), othersData = others.GetComponent<ZNetView>().GetZDO();
        flaggedData.m_owner = othersData.m_owner = ZDOMan.GetSessionID() + 1;
        flaggedData.Set(ZDOVars.s_inUse, 1);
        uint revision = othersData.DataRevision;

        // Outside crafting, a removal is the player's own.
        player.RemoveItem("Wood", 5);
        Assert.Equal((0, 10, 10, 10), (player.CountItems("Wood"), Wood(ownInUse), Wood(flagged), Wood(others)));

        new InventoryGui { m_selectedRecipe = Workbench }.DoCrafting();
        Assert.Equal((10, 10, 0), (Wood(ownInUse), Wood(flagged), Wood(others)));
        Assert.Equal(ZDOMan.GetSessionID(), othersData.m_owner);
        Assert.NotEqual(revision, othersData.DataRevision);
        Assert.Equal(othersData.DataRevision, AccessTools.FieldRefAccess<Container, uint>("m_lastRevision")(others));
    }

    [Fact]
    public void SettingsDecideWhichChestsCount()
    {
        // Range: the chest at 20 m is out of reach, so 3 + 4 of 10 can't be crafted and nothing is taken.
        Inventory player = Scene(3);
        Container near = Chest(5, 4), far = Chest(20, 6);
        InventoryGui gui = new() { m_selectedRecipe = Workbench };
        McCraftReachPlugin.Range.Value = 10;
        gui.UpdateRecipe();
        gui.DoCrafting();
        McCraftReachPlugin.Range.Value = 50;
        Assert.False(gui.m_canCraft);
        Assert.Equal((3, 4, 6), (player.CountItems("Wood"), Wood(near), Wood(far)));

        // Enabled off: nothing from containers.
        player = Scene(3);
        near = Chest(5, 10);
        McCraftReachPlugin.ModEnabled.Value = false;
        gui.UpdateRecipe();
        gui.DoCrafting();
        McCraftReachPlugin.ModEnabled.Value = true;
        Assert.False(gui.m_canCraft);
        Assert.Equal((3, 10), (player.CountItems("Wood"), Wood(near)));

        // RespectPrivacy: of the warded, another player's private and the group chest, none counts while it is on;
        // the player's own private chest does. A chest without a valid network view never counts.
        player = Scene(0);
        long me = Game.instance.GetPlayerProfile().GetPlayerID();
        Container own = Chest(2, 1, me), others = Chest(3, 10, me + 1), group = Chest(4, 100), warded = Chest(30, 1000);
        own.m_privacy = others.m_privacy = Container.PrivacySetting.Private;
        group.m_privacy = Container.PrivacySetting.Group;
        GameObject ward = new();
        ward.transform.position = warded.transform.position;
        ward.AddComponent<PrivateArea>().m_radius = 5;
        Chest(6, 10000).GetComponent<ZNetView>().m_zdo = null;
        Assert.Equal(1, InBracket(() => player.CountItems("Wood")));
        McCraftReachPlugin.RespectPrivacy.Value = false;
        Time.time += 1;
        int counted = InBracket(() => player.CountItems("Wood"));
        McCraftReachPlugin.RespectPrivacy.Value = true;
        Assert.Equal(1111, counted);
    }
}
