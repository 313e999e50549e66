// The host's part. As the loader, it creates the plugin, which binds its settings and patches the game; as the game,
// it builds one scene and drives the crafting window. Settings come from BepInEx/config under the working folder.
using McCraftReach;
using UnityEngine;

new GameObject().AddComponent<McCraftReachPlugin>();

Player.m_localPlayer = new GameObject().AddComponent<Player>();
Inventory inventory = Player.m_localPlayer.GetInventory();
inventory.AddItem("Wood", 3);
Container[] chests =
[
    Container.Place(new(5, 0, 0), "Wood", 4),
    Container.Place(new(0, 0, 20), "Wood", 6),
    Container.Place(new(-8, 0, 0), "Wood", 5, Game.instance.GetPlayerProfile().GetPlayerID() + 1),
    Container.Place(new(0, 0, -90), "Wood", 50),
];
chests[2].m_privacy = Container.PrivacySetting.Private;

Recipe workbench = new("Workbench", new() { ["Wood"] = 10 });
InventoryGui gui = new() { m_selectedRecipe = workbench };
gui.UpdateRecipeList([workbench]);
gui.UpdateRecipe();
Console.WriteLine($"Can craft {workbench.m_name} (10 Wood): {gui.m_canCraft}");
gui.DoCrafting();
Console.WriteLine($"Player: {inventory.CountItems("Wood")} Wood, {inventory.CountItems("Workbench")} Workbench");
Console.WriteLine("Chests' Wood at 5 m, 20 m, 8 m (another player's, private), 90 m: "
    + string.Join(", ", chests.Select(c => c.GetInventory().CountItems("Wood"))));
