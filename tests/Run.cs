using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Drives blocks through the example's host, as the start command does.</summary>
    public static class Run
    {
        public static string[] Host(params string[] args)
        {
            var output = new StringWriter();
            new Example.Host(output).Run(args);
            return output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
        }

        /// <summary>The printed values of one output, in the order they changed.</summary>
        public static string[] Values(string[] lines, string output)
        {
            return lines.Where(l => l.Contains("." + output + " = ")).Select(l => l.Substring(l.IndexOf(" = ") + 3)).ToArray();
        }

        /// <summary>The last printed value of one output.</summary>
        public static string Last(string[] lines, string output)
        {
            return Values(lines, output).LastOrDefault();
        }

        /// <summary>The lines of block n (1-based) of a run.</summary>
        public static string[] Of(string[] lines, int n)
        {
            return lines.Where(l => l.Contains(": #" + n + " ")).ToArray();
        }

        /// <summary>The last printed value of one output of block n.</summary>
        public static string Last(string[] lines, int block, string output)
        {
            return Last(Of(lines, block), output);
        }
    }
}
