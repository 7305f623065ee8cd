/*
 * Builds a fixed square grid of booleans from leaf nodes, in the order they are given, where cell
 * [i][j] is true when leaf i holds a coordinate of at least 1 keyed by leaf j's Index. Lookups and
 * range counts clamp to the grid instead of throwing. GrowCluster uses single-row and
 * single-column counts to push a rectangle's edges outward until no edge meets the density
 * threshold. Every row and column position refers to the list passed to the constructor, so
 * callers must use that same ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>
/// Pre-computed dense boolean matrix for fast shared match lookups.
/// </summary>
public class MatchMatrix {
    private readonly bool[][] _matrix;
    private readonly int _size;

    /// <summary>
    /// Rows and columns follow list position, not the leaf Index values; indexToArrayIndex
    /// translates an Index into a position so a coordinate naming another leaf lands in that leaf's
    /// column, and if two leaves share an Index the later position wins.
    /// </summary>
    public MatchMatrix(IReadOnlyList<LeafNode> orderedLeafNodes) {
        _size = orderedLeafNodes.Count;
        var indices = orderedLeafNodes.Select(n => n.Index).ToList();
        var indexToArrayIndex = new Dictionary<int, int>();
        for (int i = 0; i < indices.Count; i++) {
            indexToArrayIndex[indices[i]] = i;
        }

        _matrix = new bool[_size][];
        for (int i = 0; i < _size; i++) {
            _matrix[i] = new bool[_size];
            foreach (var coord in orderedLeafNodes[i].Coords) {
                // Values below 1, and keys that name no leaf in the list, leave the cell false;
                // nothing mirrors [i][j] into [j][i], so the grid is only as symmetric as the
                // leaves' coordinates.
                if (coord.Value >= 1 && indexToArrayIndex.TryGetValue(coord.Key, out int arrayIdx)) {
                    _matrix[i][arrayIdx] = true;
                }
            }
        }
    }

    /// <summary>
    /// Any position outside 0.._size-1 reads as false.
    /// </summary>
    public bool IsSet(int row, int col)
        => row >= 0 && row < _size && col >= 0 && col < _size && _matrix[row][col];

    /// <summary>
    /// Count set pixels in a rectangular region
    /// </summary>
    public int CountSetInRange(int startRow, int endRow, int startCol, int endCol) {
        int count = 0;
        // After clamping, a range that lies outside the grid or has start past end skips the loops
        // and yields 0; with size 5, (-2, 10, 3, 3) becomes rows 0..4 of column 3.
        startRow = Math.Max(0, startRow);
        endRow = Math.Min(_size - 1, endRow);
        startCol = Math.Max(0, startCol);
        endCol = Math.Min(_size - 1, endCol);

        for (int r = startRow; r <= endRow; r++) {
            for (int c = startCol; c <= endCol; c++) {
                if (_matrix[r][c]) count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Iteratively grow a rectangular region while adjacent rows/columns meet the density threshold
    /// </summary>
    public (int startRow, int endRow, int startCol, int endCol) GrowCluster(
        int startRow, int endRow, int startCol, int endCol, double minDensity = 0.5) {

        // Each pass tries down, right, up, then left, growing each edge by at most one, and passes
        // repeat until one adds nothing; edges only move outward and stop at the grid bounds, so
        // the loop ends, and a new row of width 4 with 2 set cells gives 2/4 = 0.5, enough at the
        // default threshold.
        bool improved = true;
        while (improved) {
            improved = false;

            // Try expanding down
            if (endRow + 1 < _size) {
                int width = endCol - startCol + 1;
                // The width check avoids a division by zero when endCol is below startCol; in that
                // case this direction never grows.
                if (width > 0 && CountSetInRow(endRow + 1, startCol, endCol) / (double)width >= minDensity) {
                    endRow++;
                    improved = true;
                }
            }

            // Try expanding right
            if (endCol + 1 < _size) {
                int height = endRow - startRow + 1;
                if (height > 0 && CountSetInCol(endCol + 1, startRow, endRow) / (double)height >= minDensity) {
                    endCol++;
                    improved = true;
                }
            }

            // Try expanding up
            if (startRow - 1 >= 0) {
                int width = endCol - startCol + 1;
                if (width > 0 && CountSetInRow(startRow - 1, startCol, endCol) / (double)width >= minDensity) {
                    startRow--;
                    improved = true;
                }
            }

            // Try expanding left
            if (startCol - 1 >= 0) {
                int height = endRow - startRow + 1;
                if (height > 0 && CountSetInCol(startCol - 1, startRow, endRow) / (double)height >= minDensity) {
                    startCol--;
                    improved = true;
                }
            }
        }

        return (startRow, endRow, startCol, endCol);
    }

    /// <summary>
    /// The row itself is not bounds-checked; GrowCluster only passes rows it has already tested
    /// against 0 and _size.
    /// </summary>
    private int CountSetInRow(int row, int startCol, int endCol) {
        int count = 0;
        startCol = Math.Max(0, startCol);
        endCol = Math.Min(_size - 1, endCol);
        for (int c = startCol; c <= endCol; c++) {
            if (_matrix[row][c]) count++;
        }
        return count;
    }

    private int CountSetInCol(int col, int startRow, int endRow) {
        int count = 0;
        startRow = Math.Max(0, startRow);
        endRow = Math.Min(_size - 1, endRow);
        for (int r = startRow; r <= endRow; r++) {
            if (_matrix[r][col]) count++;
        }
        return count;
    }
}
