/*
 * Immutable records for a performance report: timed samples of CPU, memory, garbage-collection
 * counts, threads and UI delay, plus session, version and platform metadata.
 */
namespace VelriLia.Services;
public sealed record PerformanceSample(double Second,double? Cpu,double? MemoryMb,double ManagedMb,double AllocatedMb,int Gen0,int Gen1,int Gen2,
    int Threads,long Queue,double UiMs,bool UiPending,double SamplerDelayMs,int[] Active);
public sealed record PerformanceReport(string Id,string Session,string Version,string Platform,string Os,int Cores,
    double Duration,PerformanceSample[] Samples,PerformanceTiming[] Timings,PerformanceEvent[] Events);
