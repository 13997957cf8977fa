// The plug-in, Harmony, the engine loop and the game's registries are static, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
