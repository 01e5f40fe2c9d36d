// The engine reads Codex's home from the process-wide CODEX_HOME, which tests set for their own homes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
