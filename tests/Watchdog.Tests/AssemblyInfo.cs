// Tests share /opt paths, named mutexes and pipes, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
