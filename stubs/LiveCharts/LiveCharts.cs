// Stand-in for the LiveCharts 0.9 mapper API (package LiveCharts), which no registry here serves.
// It holds only the members that LivePlottingViewModel calls.
using System;
using System.Collections.Generic;

namespace LiveCharts.Configurations
{
    /// <summary>
    /// Builds the mappers that turn a point of type T into chart coordinates
    /// </summary>
    public static class Mappers
    {
        public static CartesianMapper<T> Xy<T>() => new CartesianMapper<T>();
    }

    /// <summary>
    /// Keeps the functions that give the X and the Y value of a point
    /// </summary>
    public class CartesianMapper<T>
    {
        public Func<T, double> XFunc { get; private set; }
        public Func<T, double> YFunc { get; private set; }

        public CartesianMapper<T> X(Func<T, double> predicate)
        {
            XFunc = predicate;
            return this;
        }

        public CartesianMapper<T> Y(Func<T, double> predicate)
        {
            YFunc = predicate;
            return this;
        }
    }
}

namespace LiveCharts
{
    /// <summary>
    /// Holds the configuration (mapper) of each point type
    /// </summary>
    public static class Charting
    {
        private static readonly Dictionary<Type, object> Configurations = new Dictionary<Type, object>();

        public static void For<T>(object config)
        {
            Configurations[typeof(T)] = config;
        }
    }
}
