/*
 * Solves a 4x4 sliding board by iterative deepening: Search walks depth first and cuts off a line
 * once the moves made plus the Manhattan distance pass the bound, and the bound rises by one until
 * a line solves the board or the bound passes maxMoves. Moves are made and undone in place on one
 * slot array and one path list, so path always holds the current line of play.
 */
using System;
using System.Collections.Generic;

namespace Fifteen.Tests
{
    /// <summary>Finds the shortest slides that solve a board (iterative deepening A*).</summary>
    static class Solver
    {
        /// <summary>tile[i] is the slot of tile i. Returns the slots to slide in turn, or null past maxMoves.</summary>
        public static List<int> Solve(int[] tile, int empty, int maxMoves)
        {
            int[] slot = (int[])tile.Clone();
            List<int> path = new List<int>();
            int Distance()
            {
                int sum = 0;
                // Tile 15 is left out, so the sum is 0 only when tiles 0 to 14 each sit in their
                // own slot; for example, tile 5 in slot 6 adds 1.
                for (int i = 0; i < 15; i++) sum += Math.Abs(slot[i] % 4 - i % 4) + Math.Abs(slot[i] / 4 - i / 4);
                return sum;
            }
            bool Search(int moves, int bound, int last)
            {
                int h = Distance();
                if (h == 0) return true;
                if (moves + h > bound) return false;
                foreach (int next in new[] { empty - 1, empty + 1, empty - 4, empty + 4 })
                {
                    // Skips slots off the board, a step straight back to the previous gap, and
                    // steps that wrap across a row edge, such as gap 4 to slot 3.
                    if (next < 0 || next > 15 || next == last || next / 4 != empty / 4 && next % 4 != empty % 4) continue;
                    int i = Array.IndexOf(slot, next), gap = empty;
                    slot[i] = empty; empty = next; path.Add(next);
                    if (Search(moves + 1, bound, gap)) return true;
                    path.RemoveAt(path.Count - 1); empty = gap; slot[i] = next;
                }
                return false;
            }
            for (int bound = Distance(); bound <= maxMoves; bound++)
                if (Search(0, bound, -1)) return path;
            return null;
        }
    }
}
