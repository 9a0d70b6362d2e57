using RoR2;
using UnityEngine;

namespace JustDropItems;

/// <summary>
/// Marks a pickup the mod spawned.
/// </summary>
internal sealed class DroppedPickup : MonoBehaviour
{
}
