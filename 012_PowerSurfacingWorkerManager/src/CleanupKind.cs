/*
 * Three cleanup kinds with fixed values 0 to 2: local job, local scene, shared job.
 */
namespace PowerSurfacing.WorkerManager;

internal enum CleanupKind
{
    LocalJob = 0,
    LocalScene = 1,
    SharedJob = 2
}
