using System.Reflection;

namespace NVSlim
{
    internal static class Brand
    {
        public const string Name = "NVSlim";
        public static string Version
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }
    }
}
