// Tests that run the engine stand-in in-process share its static state: one at a time.
[CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection
{
}
