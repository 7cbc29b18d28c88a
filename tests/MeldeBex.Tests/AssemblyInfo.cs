// The tests share process-wide settings (OBVOTOR, the Windows stand-in's state folder, the
// console's output), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
