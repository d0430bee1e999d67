// The start: dotnet run --project example -- [--cycles N] BLOCK NAME=value ... [BLOCK2 ...]
namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return new Host(System.Console.Out).Run(args);
        }
    }
}
