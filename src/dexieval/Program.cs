/*
 * Passes the arguments and ".NET" to DEXiEval.Run, returning 0 once Run returns.
 */
namespace DEXiEval;

internal class Program
{
    public static int Main(string[] args)
    {
        DEXiEval.Run(args, ".NET");
        return 0;
    }
}
