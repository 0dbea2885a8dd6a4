// Stands in for Android.OS.BuildVersionCodes (Mono.Android): API levels.
namespace Android.OS
{
    public enum BuildVersionCodes
    {
        N = 24,
        O = 26,
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
        UpsideDownCake = 34
    }
}
