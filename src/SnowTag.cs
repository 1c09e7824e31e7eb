using UnityEngine;

namespace Quariza.ContentTools;

// Marker component; carries no state.
internal sealed class SnowTag : MonoBehaviour
{
}
