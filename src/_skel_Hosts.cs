namespace NVSlim { internal class Hosts {} }
