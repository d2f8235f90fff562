// Stand-in for the mathematics library's units and epoch time: plain value types that convert for real.
namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(double Value);

    public readonly record struct Kilometre(double Value)
    {
        public static Kilometre Zero => new(0);

        public static Kilometre operator +(Kilometre a, Kilometre b) => new(a.Value + b.Value);
    }

    public static class Conversion
    {
        public static Kilometre ToKilometre(Metre metros) => new(metros.Value / 1000);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    public readonly record struct MetrePerSecond(float Value);

    public readonly record struct KilometrePerHour(float Value)
    {
        public MetrePerSecond ToMetrePerSecond() => new(Value / 3.6f);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Time
{
    public readonly record struct Second(double Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Percentage
{
    public readonly record struct Percent(float Value);
}

namespace Solribex.Mathematics.Model.TimeDate
{
    using Solribex.Mathematics.Model.Dimensions.Time;

    /// <summary>A point in time, in seconds since the epoch.</summary>
    public readonly record struct SolribexEpochDateTime(double SecondsSinceEpoch)
    {
        public static SolribexEpochDateTime Epoch => new(0);
    }

    /// <summary>A span of time; TotalSeconds gives the whole span in seconds.</summary>
    public readonly record struct SolribexEpochTimeSpan(double TotalSecondsValue)
    {
        public Second TotalSeconds => new(TotalSecondsValue);
    }

    public static class MathematicsExtensions
    {
        public static SolribexEpochTimeSpan Subtract(SolribexEpochDateTime a, SolribexEpochDateTime b) => new(a.SecondsSinceEpoch - b.SecondsSinceEpoch);
    }
}
