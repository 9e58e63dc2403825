namespace BeldeLix.Console.Solution
{
    /// <summary>The solution module: its assembly holds the scripts that the configurator uploads.</summary>
    public class ModuleSolution
    {
    }
}
