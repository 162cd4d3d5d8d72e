// Stand-in for SimplePool, an outside object-pool script that can't be had here: copies of a prefab are reused once
// they are despawned (inactive), and made with Instantiate when none is free.
using System.Collections.Generic;
using UnityEngine;

public static class SimplePool
{
    private static Dictionary<GameObject, List<GameObject>> pools = new Dictionary<GameObject, List<GameObject>>();

    public static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (!pools.TryGetValue(prefab, out List<GameObject> copies))
        {
            copies = pools[prefab] = new List<GameObject>();
        }
        GameObject copy = copies.Find(pooled => !pooled.activeSelf);
        if (copy == null)
        {
            copy = Object.Instantiate(prefab);
            copies.Add(copy);
        }
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        copy.SetActive(true);
        return copy;
    }

    public static void Despawn(GameObject copy)
    {
        copy.SetActive(false);
    }
}
