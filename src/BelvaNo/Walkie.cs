using System.Collections.Generic;
using UnityEngine;

namespace BelvaNo;

// Marks the megaphone's GameObject as the walkie-talkie variant and keeps a list of them.
internal sealed class Walkie : MonoBehaviour
{
    internal static readonly List<Megaphone> All = new();

    internal Megaphone Item;

    /// <summary>
    /// Awake, so a template under an inactive parent never joins All.
    /// </summary>
    void Awake() => All.Add(Item = GetComponent<Megaphone>());
    void OnDestroy() => All.Remove(Item);
}
