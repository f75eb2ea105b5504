/*
 * Three weapon records are built once as static read-only instances holding stats and asset paths;
 * the private constructor and get-only properties keep each record fixed after creation, and Kind
 * always reports ContentKind.Weapon for the IContentDefinition contract.
 */
namespace TORTENEX.DLC.JALTANIX.Content.Weapons
{
    public sealed class WeaponDefinition : IContentDefinition
    {
        /// <summary>
        /// Spread is written as a product, so here it is 2 × 3.6 = 7.2, against 0.3 for the magnum
        /// and 1.1 for the AK.
        /// </summary>
        public static readonly WeaponDefinition Barracuda = new WeaponDefinition("jaltanix.barracuda12", "Barracuda-12", 240, "Items/Purchasable/Shotgun", "Barracuda12Visual", "ShotgunAnimated/Shotgun", "ShotgunAnimated/Rig/Gun/Barrels/BarrelAttachments/DefaultBarrel/FirePoint", 9, 8, 0.12222222f, 2f * 3.6f, 3.2f, 1.2f, true);
        public static readonly WeaponDefinition Magnum = new WeaponDefinition("jaltanix.heavymagnum", "Heavy Magnum", 241, "Items/Purchasable/Pistol", "HeavyMagnumVisual", "Usp/Pistol", "Usp/Rig/Gun/Attachments/BarrelAttachments/DefaultBarrel/FirePoint", 700, 6, 1.25f, 2f * 0.15f, 3.4f, 2.5f, false);
        /// <summary>
        /// The interval is 60/650 ≈ 0.0923, so 650 intervals fit in 60.
        /// </summary>
        public static readonly WeaponDefinition AK = new WeaponDefinition("jaltanix.ak", "AK", 242, "Items/Purchasable/Assault Rifle", "AKVisual", "AssaultRifleAnimated/AssaultRifle", "AssaultRifleAnimated/Rig/Gun/Attachments/BarrelAttachments/DefaultBarrel/FirePoint", 100, 30, 60f / 650f, 2f * 0.55f, 2.75f, 1f, true);

        public string Id { get; }
        public ContentKind Kind { get { return ContentKind.Weapon; } }
        public string DisplayName { get; }
        /// <summary>
        /// Each of the three records uses a distinct byte, 240 to 242.
        /// </summary>
        public byte ItemId { get; }
        public string BaseResource { get; }
        public string VisualAsset { get; }
        public string VisibleRenderer { get; }
        public string MuzzleAnchor { get; }
        public int Damage { get; }
        public int Magazine { get; }
        public float ShotInterval { get; }
        public float Spread { get; }
        public float ReloadSeconds { get; }
        public float RecoilMultiplier { get; }
        public bool Automatic { get; }

        /// <summary>
        /// Arguments are positional and not validated; reload comes just before recoil and both are
        /// floats, so swapping them still compiles but silently changes the stats.
        /// </summary>
        private WeaponDefinition(string id, string name, byte itemId, string resource, string visualAsset, string visibleRenderer, string muzzleAnchor, int damage, int magazine, float interval, float spread, float reload, float recoil, bool automatic)
        {
            Id = id; DisplayName = name; ItemId = itemId; BaseResource = resource; VisualAsset = visualAsset; VisibleRenderer = visibleRenderer; MuzzleAnchor = muzzleAnchor;
            Damage = damage; Magazine = magazine; ShotInterval = interval; Spread = spread; ReloadSeconds = reload; RecoilMultiplier = recoil; Automatic = automatic;
        }
    }
}
