namespace NVSlim { internal class Installer {} }
