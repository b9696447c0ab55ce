using UnityEngine;

namespace MapTracker
{
    /// <summary>Record of a removed portal entry.</summary>
    public sealed class PortalDeletion { public string id; public string type; public Vector3 position; }
}
