// The device, caster and hub tests share static hubs and time-sensitive serial exchanges: run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
