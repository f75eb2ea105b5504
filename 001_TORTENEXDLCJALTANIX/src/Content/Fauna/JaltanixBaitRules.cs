using UnityEngine;

namespace TORTENEX.DLC.JALTANIX.Content.Fauna;

/// <summary>Play-economy rules for the additive Rustwater lures.</summary>
internal static class JaltanixBaitRules
{
	/// <summary>The established Feathered / Scarlet bait set can survive many casts.</summary>
	internal static bool Reusable(byte id) => id==228||id==229 || id==214||id==215 || id==140||id==142 || id==141 || id==174||id==175;

	/// <summary>Percent chance of losing the pack after a successful hook.</summary>
	internal static float LostChance(byte id) => Reusable(id)?35f:100f;

	/// <summary>Rustwater single-bait price.</summary>
	internal static int RustPrice(byte id)=>id==230||id==235?120000:id==229?12500:id==228?6500:0;
	/// <summary>Rustwater catch timing range.</summary>
	internal static Vector2 RustCatchTime(byte id)=>id==229?new Vector2(3,6):id==228?new Vector2(4.5f,8):new Vector2(6,11);

	/// <summary>Presents the low-value possible loss without changing its mechanics.</summary>
	internal static string Describe(byte id,string description,bool russian)
		=> Reusable(id)?description+(russian?" После успешной ловли: 65% — приманка сохраняется, 35% — расходуется один заряд.":" After a successful catch: 65% chance to keep the bait, 35% chance to consume one charge."):description;
}
