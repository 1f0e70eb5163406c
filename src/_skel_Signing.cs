namespace NVSlim { internal class Signing {} }
