// The GL stand-in, the language table and the mod's Harmony patches are process-wide, so game
// sessions must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
