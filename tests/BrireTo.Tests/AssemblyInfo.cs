// Several tests share process-wide state (DialogService handlers, Ioc.Default, Lang), so test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
