/*
 * Orders components for destruction. Unity refuses to destroy a component that another one on the
 * same object requires, so every dependent has to go first.
 */
using System;
using System.Collections.Generic;

namespace NorveLin.Enemies.Whispral
{
    public static class StripOrder
    {
        /// <summary>
        /// The components, each one preceded by those that require it (and by theirs in turn); the rest keep
        /// their order. A component required in a loop is placed as soon as the loop comes back to it.
        /// </summary>
        public static List<T> DependentsFirst<T>(IReadOnlyList<T> components, Func<T, T, bool> requires)
        {
            var ordered = new List<T>(components.Count);
            var placed = new bool[components.Count];
            for (int i = 0; i < components.Count; i++) Place(i);
            return ordered;

            void Place(int i)
            {
                if (placed[i]) return;
                // Marked before its dependents are placed, which is what ends a loop.
                placed[i] = true;
                for (int j = 0; j < components.Count; j++)
                    if (j != i && requires(components[j], components[i])) Place(j);
                ordered.Add(components[i]);
            }
        }
    }
}
