using System;
using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Island8;

/// <summary>
/// Server-side keeper that returns a dropped Kraken fragment to land and caps its speed.
/// </summary>
internal sealed class LuminousKrakenFragment : MonoBehaviour
{
    internal LuminousKrakenLoot Batch;
    internal bool HasHome;
    internal Vector3 Home;
    private Item item;
    private float scan;

    /// <summary>
    /// True only while the fragment's batch exists and is not complete.
    /// </summary>
    internal bool Pending => Batch && !Batch.Complete;

    private void Start() => item = GetComponent<Item>();

    private void FixedUpdate()
    {
        if (!item || !item.IsServerInitialized || item.IsDestroying || item.SyncedHolder || item.IsInInventory || item.AttachedRod) return;
        LuminousPack pack = LuminousPack.Instance;
        if (pack == null || !pack.CurrentScene || Time.unscaledTime < scan) return;
        scan = Time.unscaledTime + .25f;
        RaycastHit hit = default;
        // A new home is recorded only on island ground that is flat enough and 0.5 above water.
        bool found = pack.OnIsland(transform.position) && Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.down, out hit, 8f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)
            && hit.normal.y > .65f && hit.point.y > WaterManager.WaterHeight + .5f;
        if (found) { Home = hit.point; HasHome = true; }
        if (!HasHome)
        {
            Vector3 arena = pack.Position("AbyssPlatform");
            try { Home = LuminousKrakenGeometry.Ground(transform.position, arena, GameInfo.LevelLayer); }
            catch (InvalidOperationException) { Home = LuminousKrakenGeometry.Ground(arena + LuminousKrakenGeometry.Offset(0), arena, GameInfo.LevelLayer); }
            HasHome = true;
        }
        Rigidbody body = item.Rig;
        if (!body) return;
        // Below its home, off the island square, or falling at the water with no land below counts
        // as lost.
        bool replace = body.position.y < Home.y - .4f || Mathf.Abs(body.position.x - pack.Island.position.x) > 310f || Mathf.Abs(body.position.z - pack.Island.position.z) > 310f
            || !found && body.linearVelocity.y < 0f && body.position.y < WaterManager.WaterHeight + 1f;
        if (replace)
        {
            item.RigidbodySync.StartSimulateLocal();
            body.position = Home + Vector3.up * 1.2f; body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        }
        else if (body.linearVelocity.sqrMagnitude > 16f) body.linearVelocity = body.linearVelocity.normalized * 4f;
    }
}
