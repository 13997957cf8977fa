// Stand-in for the game's seeded random value type (Pigeon.Math.Random): a xorshift generator passed by ref to
// skin properties.
namespace Pigeon.Math
{
    public struct Random
    {
        uint state;

        public Random(int seed)
        {
            state = (uint)seed ^ 0x9E3779B9u;
            if (state == 0) state = 1;
        }

        public uint NextUInt()
        {
            if (state == 0) state = 1;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        // In [0, 1).
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);
    }
}
