/*
 * Checks the building-piece optimizers in a running scene: roof checks on WearNTear that run later
 * for healthy pieces than for damaged ones, colliders taken from floating decorative beams, detail
 * trim hidden by distance, piece shadows switched off with a hysteresis band, and furniture under
 * a roof hidden from far away. Each test places pieces and a player, lets time pass with RunFor,
 * then reads renderer, collider or field state. Equipping the hammer has to restore hidden
 * colliders and renderers at once, before any further time passes.
 */
using HarmonyLib;
using OptiHouse.Configuration;
using OptiHouse.Modules;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace OptiHouse.Tests;

public class StructureTests : PluginTest
{
    /// <summary>
    /// m_haveRoof is private; it turns true only after the piece's cover check has run under the
    /// roof collider.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTear, bool> HaveRoof = AccessTools.FieldRefAccess<WearNTear, bool>("m_haveRoof");

    private static WearNTear[] PiecesUnderRoof()
    {
        // One 20 by 20 roof at a height of 5 covers both walls placed below it.
        AddCollider(new GameObject("roof"), new Vector3(0f, 5f, 0f), new Vector3(20f, 0.2f, 20f));
        WearNTear healthy = Place<WearNTear>("wood_wall", Vector3.zero);
        WearNTear damaged = Place<WearNTear>("wood_wall", new Vector3(2f, 0f, 0f));
        // Lowering health marks this wall as damaged, which lets its roof check skip the throttle.
        damaged.m_health = 50f;
        return new[] { healthy, damaged };
    }

    [Fact]
    public void WearNTear_HealthyPieceWaitsForInterval_DamagedPieceDoesNot()
    {
        WearNTear[] pieces = PiecesUnderRoof();

        // After 2 s the damaged wall has been checked but the healthy one has not, so the healthy
        // wall is still waiting for its interval.
        RunFor(2f);
        Assert.False(HaveRoof(pieces[0]));
        Assert.True(HaveRoof(pieces[1]));

        // By 10.5 s in total the healthy wall has been checked too.
        RunFor(8.5f);
        Assert.True(HaveRoof(pieces[0]));
    }

    [Fact]
    public void WearNTear_IntervalIsNeverBelowFourSeconds()
    {
        // Set below the floor: the wall is still unchecked at 3.5 s and checked by 4.5 s, so 1 s
        // acts as at least 4 s.
        ModConfig.WearNTearThrottleInterval.Value = 1f;
        WearNTear healthy = PiecesUnderRoof()[0];

        RunFor(3.5f);
        Assert.False(HaveRoof(healthy));

        RunFor(1f);
        Assert.True(HaveRoof(healthy));
    }

    [Fact]
    public void DecorativeColliders_HighBeamLosesCollisionUntilBuildToolEquipped_WalkableAndSupportedKeepIt()
    {
        Player player = PlacePlayer(Vector3.zero);
        Place<Heightmap>("terrain", Vector3.zero);
        // This beam floats 10 m above the terrain with nothing under it, so it is the only one
        // expected to lose its collider.
        Collider beam = Place<Piece>("wood_beam", new Vector3(0f, 10f, 0f), go => AddCollider(go, new Vector3(0f, 10f, 0f), new Vector3(2f, 0.2f, 0.2f))).GetComponent<Collider>();
        Collider ladder = Place<Piece>("wood_beam_ladder", new Vector3(4f, 10f, 0f), go => AddCollider(go, new Vector3(4f, 10f, 0f), Vector3.one)).GetComponent<Collider>();
        // The Chair component marks the seat as something to use, so it keeps collision.
        Collider seat = Place<Piece>("wood_beam", new Vector3(8f, 10f, 0f), go => { AddCollider(go, new Vector3(8f, 10f, 0f), Vector3.one); go.AddComponent<Chair>(); }).GetComponent<Collider>();
        // The floor at a height of 8, under the last beam, counts as support for it.
        AddCollider(new GameObject("floor"), new Vector3(12f, 8f, 0f), new Vector3(4f, 0.2f, 4f));
        Collider supported = Place<Piece>("wood_beam", new Vector3(12f, 10f, 0f), go => AddCollider(go, new Vector3(12f, 10f, 0f), new Vector3(2f, 0.2f, 0.2f))).GetComponent<Collider>();

        RunFor(0.2f);
        Assert.False(beam.enabled);
        Assert.True(ladder.enabled);
        Assert.True(seat.enabled);
        Assert.True(supported.enabled);

        player.EquipItem(Hammer());
        // Collision returns as soon as the hammer is equipped, before any further update runs.
        Assert.True(beam.enabled);
        RunFor(0.2f);
        Assert.True(beam.enabled);

        // Equipping null takes the build tool away; the next update turns the beam's collider off
        // again.
        player.EquipItem(null);
        RunFor(0.2f);
        Assert.False(beam.enabled);
    }

    [Fact]
    public void DetailPieces_TrimHiddenFar_ShownNearAndWhileBuilding()
    {
        Player player = PlacePlayer(Vector3.zero);
        Renderer trim = Place<Piece>("wood_trim", new Vector3(40f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();

        RunFor(0.2f);
        // The trim starts 40 m away and is hidden.
        Assert.False(trim.enabled);

        player.transform.position = new Vector3(12f, 0f, 0f);
        RunFor(0.2f);
        // At 28 m it is still hidden, and at 20 m it shows, so the cut-off lies between those two
        // distances.
        Assert.False(trim.enabled);

        player.transform.position = new Vector3(20f, 0f, 0f);
        RunFor(0.2f);
        Assert.True(trim.enabled);

        player.transform.position = Vector3.zero;
        RunFor(0.2f);
        player.EquipItem(Hammer());
        // Back at 40 m, equipping the hammer shows the trim at once, and it stays shown while the
        // hammer is held.
        Assert.True(trim.enabled);
        RunFor(0.2f);
        Assert.True(trim.enabled);
    }

    [Fact]
    public void PieceShadows_SmallPieceOffFarAndBackInsideBand_WallsAndLargeCustomPiecesNeverTracked()
    {
        Player player = PlacePlayer(Vector3.zero);
        MeshRenderer pole = Place<Piece>("wood_pole", new Vector3(20f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();
        MeshRenderer unshadowed = Place<Piece>("wood_pole", new Vector3(20f, 0f, 1f), go => go.AddComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off).GetComponent<MeshRenderer>();

        RunFor(0.2f);
        // At 20 m the pole's shadow is off; at 14 m it stays off, and only at 12 m does it come
        // back on, so the distance that turns shadows on is shorter than the one that turns them
        // off.
        Assert.Equal(ShadowCastingMode.Off, pole.shadowCastingMode);

        player.transform.position = new Vector3(6f, 0f, 0f);
        RunFor(0.2f);
        Assert.Equal(ShadowCastingMode.Off, pole.shadowCastingMode);

        player.transform.position = new Vector3(8f, 0f, 0f);
        RunFor(0.2f);
        Assert.Equal(ShadowCastingMode.On, pole.shadowCastingMode);
        // A renderer whose shadows were already off keeps Off, so its own mode is restored rather
        // than forced On.
        Assert.Equal(ShadowCastingMode.Off, unshadowed.shadowCastingMode);

        player.transform.position = new Vector3(-20f, 0f, 0f);
        RunFor(0.2f);
        ModConfig.EnablePieceShadowCulling.Value = false;
        RunFor(0.1f);
        // Turning the option off restores shadows even while the player is far away.
        Assert.Equal(ShadowCastingMode.On, pole.shadowCastingMode);
        Assert.Equal(ShadowCastingMode.Off, unshadowed.shadowCastingMode);

        int tracked = PieceShadowCuller.TrackedPieceCount;
        Place<Piece>("wood_wall", Vector3.zero, go => go.AddComponent<MeshRenderer>());
        // The wall and the 4 m tall statue leave the tracked count unchanged, while a 1 m vase
        // adds one.
        Place<Piece>("custom_statue", Vector3.zero, go => go.AddComponent<MeshRenderer>().bounds = new Bounds(Vector3.zero, new Vector3(1f, 4f, 1f)));
        Assert.Equal(tracked, PieceShadowCuller.TrackedPieceCount);
        Place<Piece>("custom_vase", Vector3.zero, go => go.AddComponent<MeshRenderer>().bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 1f)));
        Assert.Equal(tracked + 1, PieceShadowCuller.TrackedPieceCount);
    }

    [Fact]
    public void Interior_EnclosedFurnitureHiddenFarWhileOutdoors_ShownNear_NothingHiddenInShelterWithoutSmartMode()
    {
        Player player = PlacePlayer(Vector3.zero);
        AddCollider(new GameObject("roof"), new Vector3(30f, 5f, 0f), new Vector3(4f, 0.2f, 4f));
        Renderer chair = Place<Piece>("piece_chair", new Vector3(30f, 0f, 0f), go => go.AddComponent<MeshRenderer>()).GetComponent<MeshRenderer>();
        Renderer outdoorTable = Place<Piece>("piece_table", new Vector3(-30f, 0f, 0f), go => { go.AddComponent<MeshRenderer>(); AddCollider(go, new Vector3(-30f, 0.8f, 0f), new Vector3(2f, 0.1f, 1f)); }).GetComponent<MeshRenderer>();
        // The roofed chair is hidden right when it is placed, before any update runs; the open-air
        // table stays visible.
        Assert.False(chair.enabled);
        Assert.True(outdoorTable.enabled);

        player.transform.position = new Vector3(20f, 0f, 0f);
        RunFor(0.1f);
        // At 10 m the roofed chair shows again.
        Assert.True(chair.enabled);

        ModConfig.EnableSmartInteriorCulling.Value = false;
        AddCollider(new GameObject("shelter"), new Vector3(0f, 5f, 0f), new Vector3(4f, 0.2f, 4f));
        player.transform.position = Vector3.zero;
        RunFor(0.1f);
        // With smart mode off and the player under a shelter, the chair stays shown; turning it on
        // hides the chair on the next update.
        Assert.True(chair.enabled);

        ModConfig.EnableSmartInteriorCulling.Value = true;
        RunFor(0.1f);
        Assert.False(chair.enabled);
    }

    [Fact]
    public void Interior_StandsNewVisualFollowsItsPiecesState()
    {
        PlacePlayer(Vector3.zero);
        AddCollider(new GameObject("roof"), new Vector3(30f, 5f, 0f), new Vector3(4f, 0.2f, 4f));
        ItemStand stand = Place<Piece>("piece_itemstand", new Vector3(30f, 0f, 0f), go => { go.AddComponent<MeshRenderer>(); go.AddComponent<ItemStand>(); }).GetComponent<ItemStand>();
        GameObject trophy = new GameObject("TrophyBoar");
        // The template is inactive, so only the copy AttachItem makes appears in the scene.
        trophy.SetActive(false);
        trophy.AddComponent<MeshRenderer>();

        stand.AttachItem(trophy);

        Renderer visual = stand.transform.Find("TrophyBoar(Clone)").GetComponent<MeshRenderer>();
        // The new trophy copy, a child of a hidden stand, is hidden at once without waiting for an
        // update.
        Assert.False(visual.enabled);
    }
}
