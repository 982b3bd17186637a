// Stand-in for the game (assembly_valheim): terrain, the center message, and the game's helpers.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    public bool GetGroundHeight(Vector3 p, out float height) => Heightmap.GetHeight(p, out height);
}

/// <summary>
/// A flat square of terrain at its own height, centred on its position.
/// </summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public float m_width = 64f;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = s_heightmaps.FirstOrDefault(h => h.Contains(worldPos));
        height = heightmap != null ? heightmap.transform.position.y : 0f;
        return heightmap != null;
    }

    /// <summary>
    /// Adds the heightmaps whose square comes within radius of the point.
    /// </summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        heightmaps.AddRange(s_heightmaps.Where(h => Utils.DistanceXZ(point, h.transform.position) <= radius + h.m_width * 0.5f));
    }

    public bool CheckTerrainModIsContained(TerrainModifier modifier) => Contains(modifier.transform.position);

    private bool Contains(Vector3 p)
    {
        Vector3 center = transform.position;
        float half = m_width * 0.5f;
        return p.x >= center.x - half && p.x <= center.x + half && p.z >= center.z - half && p.z <= center.z + half;
    }
}

public class TerrainModifier : MonoBehaviour
{
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public bool m_playerModifiction;

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);
}

public static class TerrainComp
{
    /// <summary>
    /// Folds the player modifiers that the heightmap holds into it, so they are gone at once, and
    /// answers whether there were any.
    /// </summary>
    public static bool UpgradeTerrain(Heightmap heightmap)
    {
        TerrainModifier[] folded = TerrainModifier.GetAllInstances().Where(m => m.m_playerModifiction && heightmap.CheckTerrainModIsContained(m)).ToArray();
        foreach (TerrainModifier modifier in folded)
        {
            TerrainModifier.GetAllInstances().Remove(modifier);
            Object.Destroy(modifier.gameObject);
        }
        return folded.Length > 0;
    }
}

/// <summary>
/// Keeps every message it has shown.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }

    public static MessageHud instance;

    public readonly List<string> m_shownMessages = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmount = false, bool replace = false) => m_shownMessages.Add(text);
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst }

    public static Camera GetMainCamera() => Camera.main;

    public static float DistanceXZ(Vector3 v0, Vector3 v1) => Vector3.Distance(new Vector3(v0.x, 0f, v0.z), new Vector3(v1.x, 0f, v1.z));

    /// <summary>
    /// The first descendant with the name, searched depth first.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType)
    {
        foreach (Transform child in aParent.GetComponentsInChildren<Transform>(true).Skip(1))
        {
            if (child.gameObject.name == aName)
            {
                return child;
            }
        }
        return null;
    }
}
