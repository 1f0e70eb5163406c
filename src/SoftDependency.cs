/*
 * One optional link between driver parts: leaving out To while From is installed costs Effect.
 */
namespace NVSlim
{
    internal sealed class SoftDependency
    {
        public string From;
        public string To;
        public string Effect;
    }
}
