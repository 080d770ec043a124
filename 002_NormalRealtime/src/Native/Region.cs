/*
 * Holds one region name, passed to the matcher as a preferred region.
 */
namespace Normal.Realtime.Native
{
    public struct Region
    {
        public readonly string name;

        public Region(string name) {
            this.name = name;
        }
    }
}
