/*
 * Component holding a value and the row and column that initialize sets.
 */
using UnityEngine;

public class Block : MonoBehaviour
{
    public int value;
    public int row;
    public int col;

    public void initialize(int row, int col)
    {
        this.row = row;
        this.col = col;
    }
}
