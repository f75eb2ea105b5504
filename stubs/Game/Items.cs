// Stand-in for the game's items, baits and projectiles (Assembly-CSharp).
using UnityEngine;
using UnityEngine.Localization;

public class Player : MonoBehaviour { }

public class WeaponInfo { }

public class BaitInfo
{
    public LocalizedString NameLocalized => new LocalizedString();
    public string Description => "";
}

public class ProjectileManager : MonoBehaviour
{
    public int Added;
    public bool LastNinth;
    public void AddProjectile(Player player, WeaponInfo info, bool local, Vector3 position, Vector3 direction, uint tick, uint id, bool hit, bool ninth) { Added++; LastNinth = ninth; }
    public void AddProjectiles(Player player, WeaponInfo info, bool local, Vector3 position, Vector3[] directions, uint tick, uint id, bool hit, bool ninth) { Added += directions.Length; LastNinth = ninth; }
}
