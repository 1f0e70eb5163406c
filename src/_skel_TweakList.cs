namespace NVSlim { internal class TweakList {} }
