// Stand-in for RemObjects Elements RTL, which no registry serves here: only the members
// that DEXiEval calls, handing on to System.
namespace RemObjects.Elements.RTL
{
  public static class String
  {
    public static string Format(string aFormat, params object[] aArgs) => string.Format(aFormat, aArgs);

    public static bool IsNullOrEmpty(string aValue) => string.IsNullOrEmpty(aValue);
  }

  public static class Path
  {
    public static string GetFullPath(string aPath) => System.IO.Path.GetFullPath(aPath);
  }

  public static class Environment
  {
    public static string LineBreak => System.Environment.NewLine;
  }
}
