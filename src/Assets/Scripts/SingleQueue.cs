using UnityEngine;

/// <summary>
/// Holds at most one block. get() looks at it without taking it out.
/// </summary>
public class SingleQueue
{
    private GameObject block;

    public void put(GameObject block)
    {
        this.block = block;
    }

    public GameObject get()
    {
        return block;
    }

    public void clear()
    {
        block = null;
    }

    public bool isEmpty()
    {
        return block == null;
    }
}
