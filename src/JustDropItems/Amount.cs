/*
 * Integer helpers that decide how many copies one action moves. They cap the amount by the movable
 * count and the per-action limit, pick a step size from the modifier flags, and find the next
 * amount when stepping up or down, stopping at kind borders.
 */
using System;
using RoR2;
using UnityEngine;
namespace JustDropItems
{
   internal static class Amount
    {
        public static int Max(int movable, int maxPerAction) => Math.Min(movable, maxPerAction);

        public static int StepSize(int max, bool fast, bool percent, int wheelStep, int fastStep, int percentStep)
        {
            if (fast) return fastStep;
            if (percent) return Math.Max(1, (int)Math.Round(max * percentStep / 100f));
            return wheelStep;
        }

        /// <summary>
        /// Returns the nearest border crossed on the way to the target, if any, else the target.
        /// For example, amount 3, max 10, dir 1, step 5 and borders {4, 8} give target 8; both
        /// borders lie in (3, 8], so the result is 4.
        /// </summary>
        public static int Next(int amount, int max, int dir, int step, int[] borders, out bool stoppedAtBorder)
        {
            stoppedAtBorder = false;
            int current = Math.Min(amount, max);
            int target = Clamp(current + dir * step, 1, max);
            if (current == 0 && dir < 0) target = 1;
            int best = target;
            foreach (int border in borders)
            {
                if (dir > 0 && !(current < border && border <= target)) continue;
                if (dir <= 0 && !(target <= border && border < current)) continue;
                if (!stoppedAtBorder || (dir > 0 ? border < best : border > best)) best = border;
                stoppedAtBorder = true;
            }
            return best;
        }

        public static int ClampRequest(int requested, int movable, int maxPerAction)
            => Clamp(requested, 1, Math.Min(movable, maxPerAction));

        private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
