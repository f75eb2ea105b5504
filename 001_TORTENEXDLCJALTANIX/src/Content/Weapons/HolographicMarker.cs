/*
 * Two empty MonoBehaviour types with no members, usable only as markers on objects.
 */
using UnityEngine;
namespace TORTENEX.DLC.JALTANIX.Content.Weapons;
internal sealed class JaltanixHolographicMarker: MonoBehaviour {}
internal sealed class JaltanixAttachmentPresentationMarker: MonoBehaviour {}
