/// <summary>
/// Shapes of the data StatisticCollector records with an event; their public fields are what the
/// JSON line holds.
/// </summary>
public static class AStatistics
{
    public static class StatisticsData
    {
        public readonly struct Value<T>
        {
            public readonly T value;

            public Value(T value) => this.value = value;
        }

        public readonly struct KeyValue<TKey, TValue>
        {
            public readonly TKey key;
            public readonly TValue value;

            public KeyValue(TKey key, TValue value)
            {
                this.key = key;
                this.value = value;
            }
        }

        public readonly struct KeyValue<TKey, TValue, TExtra>
        {
            public readonly TKey key;
            public readonly TValue value;
            public readonly TExtra extra;

            public KeyValue(TKey key, TValue value, TExtra extra)
            {
                this.key = key;
                this.value = value;
                this.extra = extra;
            }
        }
    }
}
