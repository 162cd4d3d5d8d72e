/*
 * Animates blocks in local space: move queues a target that Update slides each block toward at
 * moveSpeed units per second until it arrives, and matchAnimation plays the effect sound and
 * shrinks the given blocks to nothing over matchEffectTime. Callers can use isMoving and
 * isDoingMatchEffect to wait for either animation to end, and stopMove puts every pending block
 * straight at its target.
 */
using System.Collections.Generic;
using UnityEngine;

public class BlockAnimationHandler : MonoBehaviour
{
    public AudioSource effectAudioSource;
    public float moveSpeed;
    public float matchEffectTime;
    private Dictionary<GameObject, Vector2> moveTargets = new Dictionary<GameObject, Vector2>();
    private List<GameObject> matchBlocks = new List<GameObject>();
    private float matchEffectTimeLeft;

    void Update()
    {
        // Loops over a copy of the keys because blocks that arrive are removed from the dictionary
        // inside the loop, and removing while enumerating the dictionary itself would throw.
        foreach (GameObject block in new List<GameObject>(moveTargets.Keys))
        {
            Vector2 position = Vector2.MoveTowards(block.transform.localPosition, moveTargets[block], moveSpeed * Time.deltaTime);
            block.transform.localPosition = position;
            if (position.Equals(moveTargets[block]))
            {
                moveTargets.Remove(block);
            }
        }

        if (isDoingMatchEffect())
        {
            // The matched blocks shrink to nothing over matchEffectTime.
            float timeLeftBefore = matchEffectTimeLeft;
            matchEffectTimeLeft = System.Math.Max(matchEffectTimeLeft - Time.deltaTime, 0);
            foreach (GameObject block in matchBlocks)
            {
                // Multiplying by the ratio of time left now to time left before keeps each scale
                // proportional to the time left. With 0.3 s in all and 0.1 s frames, the scale
                // goes to 2/3, then 1/3 of its start, then 0 on the last frame.
                block.transform.localScale = block.transform.localScale * (matchEffectTimeLeft / timeLeftBefore);
            }
        }
    }

    /// <summary>
    /// Slide the block to the target over the frames that follow.
    /// </summary>
    public void move(GameObject block, Vector2 target)
    {
        // A second call for the same block replaces its earlier target.
        moveTargets[block] = target;
    }

    public bool isMoving()
    {
        return moveTargets.Count > 0;
    }

    /// <summary>
    /// Every moving block stands at its target at once.
    /// </summary>
    public void stopMove()
    {
        foreach (KeyValuePair<GameObject, Vector2> moveTarget in moveTargets)
        {
            moveTarget.Key.transform.localPosition = moveTarget.Value;
        }
        moveTargets.Clear();
    }

    public void matchAnimation(List<GameObject> blocks)
    {
        effectAudioSource.Play();
        matchBlocks = new List<GameObject>(blocks);
        matchEffectTimeLeft = matchEffectTime;
    }

    public bool isDoingMatchEffect()
    {
        return matchEffectTimeLeft > 0;
    }
}
