namespace NVSlim { internal class InstallForm {} }
