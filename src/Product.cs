/*
 * Names a product with two numeric IDs; ToString returns Name for display.
 */
namespace NVSlim
{
    internal sealed class Product
    {
        public string Name;
        public int Pfid, Psid;

        public override string ToString()
        {
            return Name;
        }
    }
}
