namespace TORTENEX.DLC.JALTANIX.Content;

/// <summary>
/// Reads and writes a field by name, as obj.Read&lt;T&gt;("_field"), handing on to WeaponPack.
/// </summary>
internal static class JaltanixFields
{
    internal static T Read<T>(this object instance, string name) => Weapons.WeaponPack.Read<T>(instance, name);
    internal static void Write(this object instance, string name, object value) => Weapons.WeaponPack.Write(instance, name, value);
}
