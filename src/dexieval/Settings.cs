/*
 * Holds general options as properties that read and write private fields directly, with no checks,
 * so any value set is kept as given; the field initializers fix the defaults.
 */
using DexiLibrary;

namespace DEXiEval
{
  // *** GeneralSettings ***
  public class GeneralSettings
  {
    public bool Help
    {
      get { return help; }
      set { help = value; }
    }

    public bool Verbose
    {
      get { return verbose; }
      set { verbose = value; }
    }

    public bool License
    {
      get { return license; }
      set { license = value; }
    }

    public bool Save
    {
      get { return save; }
      set { save = value; }
    }

    public bool Keep
    {
      get { return keep; }
      set { keep = value; }
    }

    public EvaluationType EvalType
    {
      get { return evalType; }
      set { evalType = value; }
    }

    public OffEvaluationType OffEvalType
    {
      get { return offEvalType; }
      set { offEvalType = value; }
    }

    /// <summary>
    /// Nullable, so null stays distinguishable from an explicit false.
    /// </summary>
    public bool? UndefExpand
    {
      get { return undefExpand; }
      set { undefExpand = value; }
    }

    public bool? EmptyExpand
    {
      get { return emptyExpand; }
      set { emptyExpand = value; }
    }

    // === Private Members ===
    private bool help = false;
    private bool verbose = false;
    private bool license = false;
    private bool save = false;
    private bool keep = false;
    /// <summary>
    /// default(EvaluationType) gives the type's default value rather than naming a choice.
    /// </summary>
    private EvaluationType evalType = default(EvaluationType);
    private OffEvaluationType offEvalType = OffEvaluationType.None;
    /// <summary>
    /// Both expand flags start as null, so neither counts as set until assigned.
    /// </summary>
    private bool? undefExpand = null;
    private bool? emptyExpand = null;
  }
}
