namespace MeldeBex.Console
{
    /// <summary>
    /// Start of the console program: runs the commands given on the command line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args) => MeldeBexConsoleRunner.Run(args);
    }
}
