// Stand-in for the game (assembly_valheim): the networked object layer, reduced to one peer that
// keeps each object's data in memory.
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static ZDOID None => default;

    public long UserID { get; }

    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object other) => other is ZDOID id && id == this;

    public override int GetHashCode() => (int)ID ^ UserID.GetHashCode();
}

public static class ZDOVars
{
    public static readonly int s_ownerZDOUserId = "ownerZDOUserId".GetHashCode();
    public static readonly int s_ownerZDOId = "ownerZDOId".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    /// <summary>
    /// Ownership is a plain flag that starts true here, unlike the game's ZDO, which holds an owner
    /// peer id compared with the local session.
    /// </summary>
    internal bool m_owned = true;

    public void Set(int hash, long value) => m_longs[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() => m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo.m_owned;

    public void ClaimOwnership() => m_zdo.m_owned = true;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private void Awake() => instance = this;

    public void Destroy(GameObject go) => Object.Destroy(go);
}
