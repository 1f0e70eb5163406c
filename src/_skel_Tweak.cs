namespace NVSlim { internal class Tweak {} }
