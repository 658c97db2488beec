/*
 * Groups a candidate's flags, squared distance and count into one value.
 */
namespace AutoLootDistribution
{
    internal struct Candidate
    {
        public bool valid;
        public bool hasBody;
        public float sqrDistance;
        public int count;
    }
}
