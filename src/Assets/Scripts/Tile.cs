/*
 * Component holding the row and column that initialize sets.
 */
using UnityEngine;

public class Tile : MonoBehaviour
{
    public int row;
    public int column;

    public void initialize(int row, int col)
    {
        this.row = row;
        this.column = col;
    }
}
