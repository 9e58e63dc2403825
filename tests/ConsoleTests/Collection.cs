/*
 * Runs the assembly's tests one at a time and defines the "demo host" collection.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleTests
{
    [CollectionDefinition("demo host")]
    public class DemoHostCollection
    {
    }
}
