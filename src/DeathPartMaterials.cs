using System.Runtime.CompilerServices;
using UnityEngine;

namespace MikuGlider
{
    // Preserves the child's existing renderer and mesh while supplying the packaged
    // draining material. Binding is weakly keyed to this live renderer, so disposal,
    // part recreation or death-material replacement can neither resurrect nor
    // overwrite unrelated renderer state.
    internal static class DeathPartMaterials
    {
        sealed class Binding
        {
            internal Material[] Original;
            internal Material[] Applied;
        }
        static readonly ConditionalWeakTable<Renderer, Binding> Bindings = new ConditionalWeakTable<Renderer, Binding>();

        internal static void Apply(Renderer renderer, Material[] materials)
        {
            Material[] current = renderer.sharedMaterials;
            if (Matches(current, materials)) return;
            // The binding is created once, so Original keeps the materials from before the first
            // Apply while Applied tracks the latest array.
            Bindings.GetValue(renderer, delegate { return new Binding { Original = current }; }).Applied = materials;
            renderer.sharedMaterials = materials;
        }

        internal static void Release(Renderer renderer)
        {
            Binding binding;
            if (!Bindings.TryGetValue(renderer, out binding)) return;
            // Removed first so the original is restored at most once. If something else has
            // replaced the materials since, they are left in place.
            Bindings.Remove(renderer);
            if (Matches(renderer.sharedMaterials, binding.Applied)) renderer.sharedMaterials = binding.Original;
        }

        static bool Matches(Material[] current, Material[] expected)
        {
            // Compares material references one by one. Arrays of different length never match.
            if (current.Length != expected.Length) return false;
            for (int i = 0; i < current.Length; i++) if (current[i] != expected[i]) return false;
            return true;
        }
    }
}
