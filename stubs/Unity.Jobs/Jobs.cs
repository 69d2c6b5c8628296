// Stand-in for Unity.Jobs: jobs run at once on the calling thread; a handle is already complete.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static void Run<T>(this T job) where T : struct, IJob => job.Execute();

        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob
        {
            job.Execute();
            return default;
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T job, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            // innerloopBatchCount and dependsOn are ignored here.
            for (var i = 0; i < arrayLength; i++) job.Execute(i);
            return default;
        }
    }
}
