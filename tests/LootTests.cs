/*
 * Checks the item-drop module. Drops of the same item and quality within a short radius merge up
 * to the maximum stack, and drops owned by another client are claimed before any change. Resting
 * bodies sleep, while far drops lose their particles and floating. Each test places drops, runs
 * 2.6 s for merging or 0.6 s for the physics checks, then reads stacks and states.
 */
using HarmonyLib;
using OptiHouse.Modules;
using UnityEngine;
using Xunit;

namespace OptiHouse.Tests;

public class LootTests : PluginTest
{
    /// <summary>
    /// Writes the private ownership flag, so a test can make a drop look owned by another client.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDO, bool> Owned = AccessTools.FieldRefAccess<ZDO, bool>("m_owned");

    /// <summary>
    /// Every drop gets a network view and a maximum stack of 50, so merge results depend only on
    /// the name, stack, quality and position passed in.
    /// </summary>
    private static ItemDrop Loot(string name, int stack, Vector3 position, int quality = 1)
    {
        ItemDrop drop = Place<ItemDrop>(name, position, go => go.AddComponent<ZNetView>());
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        drop.m_itemData.m_stack = stack;
        drop.m_itemData.m_quality = quality;
        return drop;
    }

    [Fact]
    public void Stacking_TwoStacksWithinRadiusMerge_EmptiedOneDestroyed()
    {
        PlacePlayer(Vector3.zero);
        // The counter is static, so the test checks the increase rather than a fixed total.
        int merged = ItemDropOptimizer.MergedDropsCount;
        ItemDrop first = Loot("$item_wood", 10, Vector3.zero);
        ItemDrop second = Loot("$item_wood", 15, new Vector3(2f, 0f, 0f));

        RunFor(2.6f);

        Assert.Equal(25, first.m_itemData.m_stack);
        // Unity's == reports a destroyed object as null, so this shows the emptied drop was
        // removed.
        Assert.True(second == null);
        Assert.Equal(merged + 1, ItemDropOptimizer.MergedDropsCount);
    }

    [Fact]
    public void Stacking_StopsAtMaxStack_LeavingTheRest()
    {
        PlacePlayer(Vector3.zero);
        ItemDrop first = Loot("$item_stone", 30, Vector3.zero);
        ItemDrop second = Loot("$item_stone", 35, new Vector3(1f, 0f, 0f));

        RunFor(2.6f);

        // 30 + 35 is 65, so the first drop fills to 50 and the other keeps the remaining 15.
        Assert.Equal(50, first.m_itemData.m_stack);
        Assert.Equal(15, second.m_itemData.m_stack);
    }

    [Fact]
    public void Stacking_DropsOwnedByAnotherClientAreClaimedBeforeTheirStacksChange()
    {
        PlacePlayer(Vector3.zero);
        ItemDrop receiver = Loot("$item_wood", 10, Vector3.zero);
        Loot("$item_wood", 15, new Vector3(1f, 0f, 0f));
        ItemDrop full = Loot("$item_stone", 30, new Vector3(20f, 0f, 0f));
        ItemDrop donor = Loot("$item_stone", 35, new Vector3(21f, 0f, 0f));
        // The receiver and the donor start out owned by another client; the stacks below show that
        // both were claimed and then changed.
        Owned(receiver.GetComponent<ZNetView>().GetZDO()) = false;
        Owned(donor.GetComponent<ZNetView>().GetZDO()) = false;

        RunFor(2.6f);

        Assert.Equal(25, receiver.m_itemData.m_stack);
        Assert.Equal(50, full.m_itemData.m_stack);
        Assert.Equal(15, donor.m_itemData.m_stack);
    }

    [Fact]
    public void Stacking_OtherItemsQualitiesOrDistancesDoNotMerge()
    {
        PlacePlayer(Vector3.zero);
        ItemDrop[] drops =
        {
            Loot("$item_wood", 10, Vector3.zero), Loot("$item_resin", 10, new Vector3(1f, 0f, 0f)),
            Loot("$item_axe", 1, new Vector3(20f, 0f, 0f)), Loot("$item_axe", 1, new Vector3(21f, 0f, 0f), quality: 2),
            Loot("$item_flint", 10, new Vector3(40f, 0f, 0f)), Loot("$item_flint", 10, new Vector3(45f, 0f, 0f)),
        };

        RunFor(2.6f);

        // Different names, different qualities and a 5 m gap each keep drops apart, so none is
        // destroyed and the flint 5 m away keeps its 10. The first test shows that 2 m is close
        // enough to merge.
        Assert.All(drops, drop => Assert.False(drop == null));
        Assert.Equal(10, drops[5].m_itemData.m_stack);
    }

    [Fact]
    public void PhysicsAndVfx_RestingBodiesSleep_FarParticlesPausedAndFloatingOff_BackNear()
    {
        Player player = PlacePlayer(Vector3.zero);
        Rigidbody resting = Loot("$item_wood", 1, Vector3.zero).gameObject.AddComponent<Rigidbody>();
        Rigidbody rolling = Loot("$item_stone", 1, new Vector3(0f, 0f, 5f)).gameObject.AddComponent<Rigidbody>();
        // The second body is given a velocity so that it must stay awake; only the resting body
        // counts as sleeping.
        rolling.velocity = new Vector3(1f, 0f, 0f);
        ItemDrop far = Loot("$item_coins", 1, new Vector3(30f, 0f, 0f));
        ParticleSystem glint = PlayingParticles(far.gameObject);
        Floating floating = far.gameObject.AddComponent<Floating>();

        RunFor(0.6f);
        Assert.True(resting.IsSleeping());
        Assert.False(rolling.IsSleeping());
        Assert.Equal(1, ItemDropOptimizer.SleepingItemsCount);
        Assert.True(glint.isPaused);
        Assert.False(floating.enabled);

        // The far drop is now 5 m away, close enough to restore its particles and floating.
        player.transform.position = new Vector3(25f, 0f, 0f);
        RunFor(0.6f);
        Assert.True(glint.isPlaying);
        Assert.True(floating.enabled);
    }
}
